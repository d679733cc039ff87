using System.Drawing;
using System.Windows.Forms;

namespace FusionClient.Forms
{
    /// <summary>
    /// Asks the user to unplug the device and plug it back in.
    /// </summary>
    public class DisplayUnplugReplugMessageForm : BaseForm
    {
        private readonly Label labelAttempt;

        public DisplayUnplugReplugMessageForm()
        {
            Text = "Reconnect Your Device";
            ClientSize = new Size(360, 120);
            ControlBox = false;
            labelAttempt = AddMessage("");
            AddMessage("Please unplug your device from the computer, then plug it back in.");
        }

        public void SetAttempt(int attempt)
        {
            labelAttempt.Text = "Attempt " + (attempt + 1);
        }
    }
}
