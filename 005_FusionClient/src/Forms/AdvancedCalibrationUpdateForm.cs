namespace FusionClient.Forms
{
    /// <summary>
    /// Asks whether the calibration found for the device should be written.
    /// </summary>
    public class AdvancedCalibrationUpdateForm : BaseForm
    {
        public AdvancedCalibrationUpdateForm()
        {
            AskToContinue("Calibration Update", "Calibration " + EdgeDeviceLibrary.DeviceConnector.Instance().CalibrationIDTarget + " will be written to your device.", "Update Calibration");
        }
    }
}
