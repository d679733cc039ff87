using System.ServiceModel;
using System.Windows.Forms;
using EdgeDeviceLibrary;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace FusionClient.Forms
{
    /// <summary>
    /// Unlocks features on the device: purchases the upgrades named (comma-separated) through
    /// the update server.
    /// </summary>
    public class UnlockUpgradesForm : BaseForm
    {
        private readonly TextBox textProducts = new TextBox { Dock = DockStyle.Top };

        public UnlockUpgradesForm()
        {
            AskToContinue("Unlock Upgrades", "Enter the upgrades to unlock, separated by commas:", "Unlock");
            Controls.Add(textProducts);
            // With no DialogResult, the button does not close the form. Only a successful Unlock
            // does, by setting OK.
            AcceptButton.DialogResult = DialogResult.None;
            ((Button)AcceptButton).Click += (sender, e) => Unlock();
        }

        private void Unlock()
        {
            var connector = DeviceConnector.Instance();
            try
            {
                // The typed text goes as one ProductId, commas included. Nothing splits it here.
                connector.DataService.SetupPurchase(new StoreRequestPackage { Serial = connector.communicator.GetSerialNumber().ToString(), ProductId = textProducts.Text });
                MessageBox.Show(this, "The upgrades are unlocked.", Text);
                DialogResult = DialogResult.OK;
            }
            catch (FaultException<UpdateFault> fault)
            {
                // Only UpdateFault is caught, and the form stays open for another try. Other
                // exceptions propagate.
                MessageBox.Show(this, "The upgrades were not unlocked: " + fault.Reason, Text);
            }
        }
    }
}
