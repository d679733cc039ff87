namespace USBAssembly
{
    /// <summary>
    /// A connected device as EnumDevices lists it.
    /// </summary>
    public class USBDeviceEnum
    {
        public USBDeviceEnum(string serialNumber, string description)
        {
            SerialNumber = serialNumber;
            Description = description;
        }

        public string SerialNumber { get; private set; }

        public string Description { get; private set; }
    }
}
