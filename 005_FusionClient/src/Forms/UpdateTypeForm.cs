/*
 * Reads the connected device's identity into the status strip, then decides once, shortly after
 * construction, whether to run an update. The constructor pulls model, programmed level,
 * bootloader, firmware, calibration and serial number from the DeviceConnector singleton's
 * communicator. It also fetches the target firmware and calibration IDs and the device's update
 * flag, and starts timer2. On its one tick, timer2 copies the targets onto the connector and calls
 * PerformEasy, either directly when the make-stock-writer or force-update flag is set or after the
 * user agrees. It then reports completion to the device, or closes with no update.
 */
using System;
using System.Windows.Forms;
using EdgeDeviceLibrary;

namespace FusionClient.Forms
{
    public partial class UpdateTypeForm : BaseForm
    {
        /// <summary>
        /// Shared instance built by Instance(); later calls reuse it, so the constructor's device
        /// reads run only once per instance.
        /// </summary>
        private static UpdateTypeForm updateTypeForm;
        /// <summary>
        /// timer2_Tick offers an update only when this is true and firmID_calID is not null.
        /// </summary>
        private Boolean canUpdate = true;
        /// <summary>
        /// Index 0 is the firmware target ID and index 1 the calibration target ID; timer2_Tick
        /// copies both onto the connector. Null means no update is offered.
        /// </summary>
        private long[] firmID_calID = null;

        private UpdateTypeForm()
        {
            InitializeComponent();
            timer1.Interval = 100;
            timer1.Enabled = false;
            var dc = DeviceConnector.Instance();
            toolStripStatusLabelModel.Text = "Model: " + dc.communicator.GetPartNumber(false);
            var level = DeviceConnector.Instance().communicator.GetProgrammedToLevel();
            // A negative level is shown as "Lvl: -".
            if(level < 0)
                toolStripProgrammedLevel.Text = "Lvl: -";
            else
                toolStripProgrammedLevel.Text = "Lvl: " + level;
            toolStripStatusLabelBootloader.Text = "BL: " + dc.communicator.GetBootloaderVersionString();
            string fwv, calv;
            // If reading either version throws InvalidDataException, both become empty strings,
            // and those empty strings are what the ID lookup below receives.
            try
            {
                fwv = dc.communicator.GetFirmwareVersionString();
                calv = dc.communicator.GetCalibrationVersionString();
            }
            catch (System.IO.InvalidDataException)
            {
                fwv = string.Empty;
                calv = string.Empty;
            }
            toolStripStatusLabelFirmware.Text = "Firmware: " + fwv;
            toolStripStatusLabelCalibration.Text = "Calibration: " + calv;
            var serial = dc.communicator.GetSerialNumber();
            // UInt32.MaxValue is shown as "Not Set", but its decimal text, "4294967295", is still
            // what the lookup below is given.
            if (serial == UInt32.MaxValue)
            {
                toolStripStatusLabel1.Text = "Serial Number: Not Set";
            }
            else
            {
                toolStripStatusLabel1.Text = "Serial Number: " + serial;
            }
            firmID_calID = dc.communicator.GetUpdateFirmwareAndCalibrationIDs(serial.ToString(), fwv, calv);
            if (firmID_calID != null)
            {
                // This throw escapes the constructor, so Instance() passes the exception on and
                // leaves updateTypeForm null; the next Instance() call builds the form again.
                if (firmID_calID[0] == 0 || firmID_calID[1] == 0)
                    throw new Exception("Current firmware and calibration id's are zero for this device - " + dc.communicator.GetPartNumber(false));
            }
            canUpdate = dc.communicator.DeviceCanBeUpdated();
            // Runs the update decision 500 ms later from the message loop instead of inside the
            // constructor.
            timer2.Interval = 500;
            timer2.Enabled = true;
        }

        public static UpdateTypeForm Instance()
        {
            if (updateTypeForm == null)
            {
                updateTypeForm = new UpdateTypeForm();
            }

            return updateTypeForm;
        }

        private void buttonAdvanced_Click(object sender, EventArgs e)
        {
            var firmware = new AdvancedFirmwareUpdateForm();
            var firmwareResult = firmware.ShowDialog(this);
            if (firmwareResult == DialogResult.Cancel)
            {
                return;
            }

            var cal = new AdvancedCalibrationUpdateForm();
            var calResult = cal.ShowDialog(this);
            if (calResult == DialogResult.Cancel)
            {
                return;
            }

            var updateProcess = new DoUpdateForm();
            updateProcess.ShowDialog(this);

            var result = new FinishedForm();
            result.ResultsString = updateProcess.ResultString;

            if (updateProcess.ResultString.IndexOf("Cancel") != -1)
                result.SetErrorDescription(updateProcess.ResultString);

            result.ShowDialog(this);

            DialogResult = DialogResult.Abort;
            Close();
        }

        /// <summary>
        /// Runs DoUpdateForm modally, then shows FinishedForm with its ResultString; a result
        /// containing "Cancel" is also set as the error description. This form is not closed here.
        /// </summary>
        private void PerformEasy()
        {
            var updateProcess = new DoUpdateForm();
            updateProcess.ShowDialog(this);

            var result = new FinishedForm();

            result.ResultsString = updateProcess.ResultString;
            if (updateProcess.ResultString.IndexOf("Cancel") != -1)
                result.SetErrorDescription(updateProcess.ResultString);

            result.ShowDialog(this);
        }

        private void buttonEasy_Click(object sender, EventArgs e)
        {
            // The update runs only if the user answers Yes.
            if(MessageBox.Show("Updating can take 30 minutes or more on a high-speed internet connection,\nduring which you can't cancel or shutdown your computer.\n\nAre you sure you want to update now?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
                PerformEasy();
        }

        private void buttonUnlockUpgrades_Click(object sender, EventArgs e)
        {
            new UnlockUpgradesForm().ShowDialog(this);
        }

        private void UpdateForm_Load(object sender, EventArgs e)
        {
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (this.Visible && DeviceConnector.Instance().IsDeviceConnected() == false)
                this.Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Closes the device connection before ending this form with Abort.
            EdgeDeviceLibrary.DeviceConnector.Instance().Close();
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            // Disabled first so the handler runs once; the modal dialogs below keep pumping
            // messages, and an enabled timer would tick again every 500 ms.
            timer2.Enabled = false;
            var dc = DeviceConnector.Instance();
            if (firmID_calID != null && canUpdate)
            {
                dc.FirmwareIDTarget = firmID_calID[0];
                dc.CalibrationIDTarget = firmID_calID[1];
                // Either flag skips the confirmation prompt.
                if (dc.communicator.IsMakeStockWriterSet() || dc.communicator.IsForceUpdateSet())
                {
                    PerformEasy();
                }
                else
                {
                    if (MessageBox.Show("Updates are available for this device. This process can take a while. During the download from our computers you will be able to cancel, but once the update starts sending files to your device you will have to allow it to complete. That part of the process can take 30 minutes or more. Would you like to update now?", "Update Now?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        PerformEasy();
                    }
                    else
                    {
                        // Declining ends with Abort, and UpdateComplete is never called.
                        DialogResult = DialogResult.Abort;
                        Close();
                    }
                }
            }
            else
            {
                // With no targets or no update allowed, the form ends with OK and returns before
                // the completion steps.
                MessageBox.Show("No updates currently available for your device. Press OK button to close Fusion then disconnect your device...", "No Updates");
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Both update paths reach here after PerformEasy. DoEvents lets the label repaint
            // before UpdateComplete is called.
            labelStatus.Text = "Please Wait...";
            Application.DoEvents();
            dc.communicator.UpdateComplete();
            MessageBox.Show("THE NEXT TIME YOU CONNECT YOUR DEVICE TO YOUR VEHICLE PLEASE ALLOW UP TO 2 MINUTES FOR THE DEVICE TO COME UP.\r\n\r\nPress the OK button to close Fusion then disconnect your device.");
            // Sets OK without an explicit Close call, unlike the other branches.
            DialogResult = DialogResult.OK;
        }
    }
}
