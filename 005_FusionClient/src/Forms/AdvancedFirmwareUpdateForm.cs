namespace FusionClient.Forms
{
    /// <summary>
    /// Asks whether the firmware found for the device should be written.
    /// </summary>
    public class AdvancedFirmwareUpdateForm : BaseForm
    {
        public AdvancedFirmwareUpdateForm()
        {
            AskToContinue("Firmware Update", "Firmware " + EdgeDeviceLibrary.DeviceConnector.Instance().FirmwareIDTarget + " will be written to your device.", "Update Firmware");
        }
    }
}
