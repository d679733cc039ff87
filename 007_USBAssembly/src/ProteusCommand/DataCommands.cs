namespace ProteusCommand
{
    /// <summary>
    /// One slice of a command's PacketData: byte 1 the command's number, 2 the plain length,
    /// 3 flags (bit 0 last packet, bit 1 encrypted), 4-7 the packet number, 8-11 the CRC-32 of
    /// the plain slice, data from 12 (padded and encrypted when encrypted). The reply's status
    /// is 0 when the device took the packet; see ParseDataResponse of the command.
    /// </summary>
    public class Cmd_PacketData : BaseCommand
    {
        /// <summary>
        /// Plain bytes per packet; a multiple of 8, so the padded slice fits too.
        /// </summary>
        public const byte MAXPACKETSIZE = 48;

        public Cmd_PacketData(BaseCommand parent, bool encrypted, byte commandNum, byte length, uint packetCounter, uint crc, byte[] data, bool lastPacket)
            : base(CommandEnum.PacketData)
        {
            Parent = parent;
            Encrypted = encrypted;
            Packet[1] = commandNum;
            Packet[2] = length;
            Packet[3] = (byte)((lastPacket ? 1 : 0) | (encrypted ? 2 : 0));
            SetUInt32(4, packetCounter);
            SetUInt32(8, crc);
            data.CopyTo(Packet, 12);
        }
    }

    /// <summary>
    /// One slice of a command's PacketData without number or CRC: byte 1 the command's number,
    /// 2 the length of the data as sent, 3 flags (bit 1 encrypted), data from 4.
    /// </summary>
    public class Cmd_RawData : BaseCommand
    {
        public const byte MAXPACKETSIZE = 56;

        public Cmd_RawData(BaseCommand parent, bool encrypted, byte[] data)
            : base(CommandEnum.RawData)
        {
            Parent = parent;
            Encrypted = encrypted;
            Packet[1] = parent.CommandNum;
            Packet[2] = (byte)data.Length;
            Packet[3] = (byte)(encrypted ? 2 : 0);
            data.CopyTo(Packet, 4);
        }
    }

    /// <summary>
    /// Ends the data transfer of the command numbered in byte 1 (byte 2: 1 when it was
    /// encrypted); status 0 when one was under way.
    /// </summary>
    public class Cmd_AbortCommand : BaseCommand
    {
        public Cmd_AbortCommand(bool encrypted, byte commandNum)
            : base(CommandEnum.AbortCommand)
        {
            Encrypted = encrypted;
            Packet[1] = commandNum;
            Packet[2] = (byte)(encrypted ? 1 : 0);
        }
    }
}
