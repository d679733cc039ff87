using System.Drawing;
using System.Windows.Forms;

namespace FusionClient.Forms
{
    /// <summary>
    /// Shows the result of an update, and what went wrong when it did not finish.
    /// </summary>
    public class FinishedForm : BaseForm
    {
        private readonly TextBox textResults;
        private readonly Label labelError;

        public FinishedForm()
        {
            Text = "Update Finished";
            ClientSize = new Size(480, 320);
            // Fills the client area and scrolls, so long results stay readable.
            textResults = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Controls.Add(textResults);
            // Starts empty and hidden. Only SetErrorDescription shows it.
            labelError = AddMessage("");
            labelError.ForeColor = Color.Red;
            labelError.Visible = false;
            // Enter closes the form with OK.
            AcceptButton = AddButton("OK", DialogResult.OK);
        }

        public string ResultsString
        {
            get { return textResults.Text; }
            set { textResults.Text = value; }
        }

        public void SetErrorDescription(string description)
        {
            labelError.Text = description;
            // Once shown, it stays visible, even for an empty description.
            labelError.Visible = true;
        }
    }
}
