using Edge.Common.Math;

namespace ProteusCommand
{
    public static class MiniAppCommands
    {
        /// <summary>
        /// The flash areas; the values are the area bytes the updater passes.
        /// </summary>
        public enum FlashArea : byte
        {
            Calibration = 0x43,
            Firmware = 0x46,
            FPGA = 0x50,
            S19 = 0x53,
        }

        /// <summary>
        /// Writes data to a flash area from an address: byte 1 the area, 2-5 the address, 6-9
        /// the length, 10-13 the CRC-32 of the data, 14 1 when encrypted; the device erases the
        /// area from the address up. The data follows in Cmd_PacketData packets; the reply to the
        /// one that completes it carries in 2-5 the CRC-32 of what the device then holds from
        /// the address, and 1 in byte 6.
        /// </summary>
        public class Cmd_MA_WriteFlash : BaseCommand
        {
            public Cmd_MA_WriteFlash(FlashArea area, uint address, byte[] data, bool encrypted)
                : base(CommandEnum.WriteFlash)
            {
                FlashAreaToWrite = area;
                PacketData = data;
                Encrypted = encrypted;
                OverallChecksum = ByteArray.CRC32(data);
                Packet[1] = (byte)area;
                SetUInt32(2, address);
                SetUInt32(6, Length);
                SetUInt32(10, OverallChecksum);
                Packet[14] = (byte)(encrypted ? 1 : 0);
            }

            public FlashArea FlashAreaToWrite { get; private set; }

            public uint Length
            {
                get { return (uint)PacketData.Length; }
            }

            /// <summary>
            /// The CRC-32 of the data.
            /// </summary>
            public uint OverallChecksum { get; private set; }

            /// <summary>
            /// The CRC-32 the device reported for what it holds once the write completed.
            /// </summary>
            public uint ActualOverallChecksum { get; private set; }

            protected override void ParseDataResponse(byte[] response)
            {
                if (response[6] == 1)
                {
                    ActualOverallChecksum = ByteArray.ToUInt32(response, 2);
                }
            }
        }

        /// <summary>
        /// Erases a flash area: byte 1 the area.
        /// </summary>
        public class Cmd_MA_EraseFlash : BaseCommand
        {
            public Cmd_MA_EraseFlash(FlashArea area)
                : base(CommandEnum.EraseFlash)
            {
                Packet[1] = (byte)area;
            }
        }
    }
}
