using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Asks for the device's facts. Reply: 2-5 serial number (0xFFFFFFFF = never set), 6-9
    /// programmed level (signed, negative = unknown), 10 DeviceFlags, then NUL-padded ASCII:
    /// 12-27 part number, 28-39 bootloader, 40-51 firmware and 52-63 calibration versions.
    /// </summary>
    public class Cmd_GetInfo : BaseCommand
    {
        public Cmd_GetInfo()
            : base(CommandEnum.GetInfo)
        {
        }

        public uint SerialNumber
        {
            get { return ByteArray.ToUInt32(Response, 2); }
        }

        public int ProgrammedLevel
        {
            get { return (int)ByteArray.ToUInt32(Response, 6); }
        }

        public DeviceFlags Flags
        {
            get { return (DeviceFlags)Response[10]; }
        }

        public string PartNumber
        {
            get { return Text(12, 16); }
        }

        public string BootloaderVersion
        {
            get { return Text(28, 12); }
        }

        public string FirmwareVersion
        {
            get { return Text(40, 12); }
        }

        public string CalibrationVersion
        {
            get { return Text(52, 12); }
        }

        private string Text(int offset, int length)
        {
            return ByteArray.ToString(ByteArray.ToByteArray(Response, offset, length));
        }
    }

    /// <summary>
    /// Sets (value true) or clears the device's flags in a mask: byte 1 the mask, 2 the value.
    /// </summary>
    public class Cmd_SetFlag : BaseCommand
    {
        public Cmd_SetFlag(DeviceFlags flags, bool value)
            : base(CommandEnum.SetFlag)
        {
            Packet[1] = (byte)flags;
            Packet[2] = (byte)(value ? 1 : 0);
        }
    }
}
