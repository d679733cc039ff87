using System.Windows.Forms;

namespace FusionClient.Forms
{
    /// <summary>
    /// Common base of the updater's windows: fixed dialogs centred on their owner.
    /// </summary>
    public class BaseForm : Form
    {
        public BaseForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        /// <summary>
        /// Adds a label with text at the top of the form, as wide as the form.
        /// </summary>
        protected Label AddMessage(string text)
        {
            var label = new Label { Text = text, Dock = DockStyle.Top, Height = 60, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Makes the form a question with accept and cancel buttons.
        /// </summary>
        protected void AskToContinue(string title, string question, string acceptText)
        {
            Text = title;
            ClientSize = new System.Drawing.Size(360, 120);
            CancelButton = AddButton("Cancel", DialogResult.Cancel);
            AcceptButton = AddButton(acceptText, DialogResult.OK);
            AddMessage(question);
        }

        /// <summary>
        /// Adds a button at the bottom of the form that closes it with result.
        /// </summary>
        protected Button AddButton(string text, DialogResult result)
        {
            var button = new Button { Text = text, DialogResult = result, Dock = DockStyle.Bottom };
            Controls.Add(button);
            return button;
        }
    }
}
