using System.Drawing;

namespace FusionClient.Forms
{
    /// <summary>
    /// Shown over the update window while the device resets.
    /// </summary>
    public class DisplayMessageOverlayForm : BaseForm
    {
        public DisplayMessageOverlayForm()
        {
            Text = "Please Wait";
            ClientSize = new Size(360, 80);
            ControlBox = false;
            AddMessage("Resetting your device, please wait...");
        }
    }
}
