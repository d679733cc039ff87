/*
 * Opens and drives one FTDI USB device through the FTD2XX driver object and serves it as the
 * stream, device details and configurator that the device layer uses. Open opens the device by
 * serial number and ties received-character events to RxEvent; a background notifier thread then
 * waits on that event and raises the observer's DataAvailable each time it fires. Read and Write
 * call the driver directly and may only be used after a successful Open. Dispose closes the device
 * and wakes the notifier so it sees the device closed and ends. Every driver failure goes through
 * Failed, which reports it to Feedback and returns the exception that the caller throws.
 */
namespace Devices.Communication.PC.Devices.USB
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using global::Common.Interfaces;
    using FTD2XX_NET;
    using global::Devices.Common;
    using global::Devices.Common.Interfaces.Devices;

    /// <summary>
    /// An FTDI USB device as a stream, with its details and its configurator. Read gives the bytes
    /// that the device has received, without waiting. While the device is open, a thread raises the
    /// observer's DataAvailable whenever bytes arrive. Failures go to Feedback.
    /// </summary>
    class FtdiDeviceStream : Stream, IDeviceDetails, IDeviceConfigurator
    {
        // The IDs (VID in the upper 16 bits, PID in the lower) of the devices spoken to.
        private static readonly uint[] SupportedIDs = { 0x04036001 };
        private readonly FtdiDeviceObserver Observer;
        private readonly FTDI Ftdi;
        private readonly ILog Log;
        private readonly AutoResetEvent RxEvent = new AutoResetEvent(false);
        private Thread Notifier;
        private volatile bool LoggingReads, LoggingWrites;

        public FTDI.FT_DEVICE_INFO_NODE FtdiNode { get; private set; }

        public IDeviceFeedbackReceiver Feedback { get; set; }

        public FtdiDeviceStream(FtdiDeviceObserver observer, FTDI ftdi, FTDI.FT_DEVICE_INFO_NODE node, ILog log)
        {
            Observer = observer;
            Ftdi = ftdi;
            FtdiNode = node;
            Log = log;
        }

        /// <summary>
        /// Splits a packed ID: for 0x04036001, shifting right by 16 gives the VID 0x0403, and
        /// masking with 0xFFFF (GetPID) gives the PID 0x6001.
        /// </summary>
        public static uint GetVID(uint id) { return id >> 16; }

        public static uint GetPID(uint id) { return id & 0xFFFF; }

        /// <summary>
        /// VID, PID and serial number: what tells one device from another across scans.
        /// </summary>
        public static string MakeIDString(FTDI.FT_DEVICE_INFO_NODE node)
        {
            // X4 pads each half to four hex digits, so ID 0x04036001 with serial "A1" gives
            // "0403:6001:A1"; the USB location is not part of it.
            return string.Format("{0:X4}:{1:X4}:{2}", GetVID(node.ID), GetPID(node.ID), node.SerialNumber);
        }

        public string PrettyName { get { return FtdiNode.Description; } }
        public string SerialNumber { get { return FtdiNode.SerialNumber; } }
        public string Location { get { return FtdiNode.LocId.ToString(); } }
        public string DeviceID { get { return MakeIDString(FtdiNode); } }

        public bool IsSameDevice(IDeviceDetails other)
        {
            // Two details match when VID, PID and serial match, even if the device now sits at
            // another location; null never matches.
            return other != null && other.DeviceID == DeviceID;
        }

        public bool SupportedVIDPID()
        {
            return SupportedIDs.Contains(FtdiNode.ID);
        }

        public bool IsOpen { get { return Ftdi.IsOpen; } }

        public bool Open()
        {
            // An already open device returns true without starting a second notifier thread.
            if (Ftdi.IsOpen) return true;
            // If either opening the device or registering the event fails, the device is closed
            // again, the failure is reported, and false is returned.
            if (Ftdi.OpenBySerialNumber(FtdiNode.SerialNumber) != FTDI.FT_STATUS.FT_OK
                || Ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, RxEvent) != FTDI.FT_STATUS.FT_OK)
            {
                Ftdi.Close();
                Failed(FailTypes.OpenFailed);
                return false;
            }
            // The thread ends when Close has closed the device and set the event.
            Notifier = new Thread(() => { while (RxEvent.WaitOne() && Ftdi.IsOpen) Observer.RaiseDataAvailable(); })
                { IsBackground = true, Name = "FtdiDeviceNotifier" };
            Notifier.Start();
            return true;
        }

        public void ToggleThroughputLogging(bool enableReadLogging, bool enableWriteLogging)
        {
            LoggingReads = enableReadLogging;
            LoggingWrites = enableWriteLogging;
        }

        public bool CanChangeBaudRate { get { return true; } }

        public bool SetBaud(UInt32 baudRate)
        {
            return Ftdi.SetBaudRate(baudRate) == FTDI.FT_STATUS.FT_OK;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            uint available = 0, read = 0;
            // The driver fills a buffer from index 0, so bytes land in a scratch array and are
            // then copied to offset. With count 64 and 10 bytes available, at most 10 are read;
            // with none available, nothing is read and 0 is returned at once.
            byte[] data = new byte[count];
            if (Ftdi.GetRxBytesAvailable(ref available) != FTDI.FT_STATUS.FT_OK
                || (available > 0 && Ftdi.Read(data, Math.Min(available, (uint)count), ref read) != FTDI.FT_STATUS.FT_OK))
                throw Failed(FailTypes.ReadFailed);
            Array.Copy(data, 0, buffer, offset, read);
            LogRaw(true, buffer, offset, (int)read);
            return (int)read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            uint written = 0;
            // A partial write, where written is less than count, counts as a failure just like a
            // driver error.
            if (Ftdi.Write(buffer.Skip(offset).Take(count).ToArray(), count, ref written) != FTDI.FT_STATUS.FT_OK || written != count)
                throw Failed(FailTypes.WriteFailed);
            LogRaw(false, buffer, offset, count);
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            // Set must follow Close: the woken notifier checks IsOpen, finds it false and exits.
            // Join is skipped on the notifier thread itself, which would otherwise wait on itself
            // forever.
            if (disposing && Ftdi.IsOpen)
            {
                Ftdi.Close();
                RxEvent.Set();
                if (Notifier != Thread.CurrentThread) Notifier.Join();
            }
            base.Dispose(disposing);
        }

        private IOException Failed(FailTypes failType)
        {
            if (Feedback != null) Feedback.LogFailure(this, this, failType);
            return new IOException(failType + " on FTDI device " + DeviceID);
        }

        private void LogRaw(bool isRead, byte[] buffer, int offset, int count)
        {
            // Empty transfers and directions with logging off are skipped; a transfer of at most
            // RawLogSmallSize (16) bytes is logged twice, under its Small category and its general
            // one.
            if (count <= 0 || !(isRead ? LoggingReads : LoggingWrites)) return;
            string msg = (isRead ? "Rx(" : "Tx(") + count + "): " + BitConverter.ToString(buffer, offset, count);
            if (count <= DeviceLoggingDiagnosticCategories.RawLogSmallSize)
                Log.Diag(isRead ? DeviceLoggingDiagnosticCategories.RawReadSmall : DeviceLoggingDiagnosticCategories.RawWriteSmall, msg);
            Log.Diag(isRead ? DeviceLoggingDiagnosticCategories.RawRead : DeviceLoggingDiagnosticCategories.RawWrite, msg);
        }
    }
}
