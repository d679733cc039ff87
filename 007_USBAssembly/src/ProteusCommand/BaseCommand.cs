using System.Collections.Generic;
using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// A command: a 64-byte packet whose byte 0 is the command number, optionally followed by
    /// PacketData sent in data packets. The device's reply echoes the number in byte 0 and has
    /// the status in byte 1 (0 = success).
    /// </summary>
    public class BaseCommand
    {
        public const int PACKETSIZE = 64;

        protected readonly byte[] Packet = new byte[PACKETSIZE];

        /// <summary>
        /// The command a data packet belongs to; null for a command of its own.
        /// </summary>
        protected BaseCommand Parent;

        private readonly List<byte[]> _commandPages = new List<byte[]>();
        private readonly List<byte[]> _responsePages = new List<byte[]>();

        /// <summary>
        /// A command that is its number alone, such as ResetDevice, RestoreSettings and
        /// PrepareForSkuChange.
        /// </summary>
        public BaseCommand(CommandEnum command)
        {
            Packet[0] = (byte)command;
            RetryFailedDataPackets = true;
        }

        public byte CommandNum
        {
            get { return Packet[0]; }
        }

        public byte[] CommandPacket
        {
            get { return (byte[])Packet.Clone(); }
        }

        /// <summary>
        /// Data sent after the command's reply, in data packets; null when there is none.
        /// </summary>
        public byte[] PacketData { get; protected set; }

        public bool SendAsRawData { get; protected set; }

        public bool RetryFailedDataPackets { get; protected set; }

        public bool Encrypted { get; protected set; }

        public bool SupportsTimeoutRecoveryCommand { get; protected set; }

        /// <summary>
        /// When set, the data packets sent and the replies to them are kept in CommandPages and
        /// ResponsePages.
        /// </summary>
        public bool SavePages { get; set; }

        public IList<byte[]> CommandPages
        {
            get { return _commandPages; }
        }

        public IList<byte[]> ResponsePages
        {
            get { return _responsePages; }
        }

        /// <summary>
        /// The reply that answered the command.
        /// </summary>
        public byte[] Response { get; private set; }

        public bool Resp_Success { get; private set; }

        public void AddCommandPage(byte[] page)
        {
            _commandPages.Add((byte[])page.Clone());
        }

        public void AddResponsePage(byte[] page)
        {
            _responsePages.Add((byte[])page.Clone());
        }

        public virtual ResponseParseResults ParseResponse(byte[] response)
        {
            if (response[0] == 0)
            {
                return ResponseParseResults.READ_ERROR;
            }
            if (response[0] != CommandNum)
            {
                return ResponseParseResults.RESPONSE_UNEXPECTED;
            }
            Response = (byte[])response.Clone();
            Resp_Success = response[1] == 0;
            if (Resp_Success && Parent != null)
            {
                Parent.ParseDataResponse(Response);
            }
            return ResponseParseResults.RESPONSE_OK;
        }

        /// <summary>
        /// Takes a successful reply to one of this command's data packets.
        /// </summary>
        protected virtual void ParseDataResponse(byte[] response)
        {
        }

        protected void SetUInt32(int offset, uint value)
        {
            byte[] bytes = new byte[4];
            ByteArray.FromUInt32(value, ref bytes);
            bytes.CopyTo(Packet, offset);
        }
    }
}
