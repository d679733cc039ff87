// Stand-in for FTDI's managed driver wrapper (FTD2XX_NET), which no package registry serves: only
// the members that 002 calls, written from those calls. The "driver" is a plain text file named by
// the environment variable FTD2XX_DEVICE_FILE, one plugged-in device a line:
//     VID:PID SERIAL LOCATION DESCRIPTION
// VID and PID in hex, LOCATION a decimal number, DESCRIPTION the rest of the line; blank lines and
// lines starting with # are skipped. A line without a description stands for a device that is still
// enumerating (type unknown). Editing the file plugs and unplugs devices. With the variable unset
// the driver is missing and cannot count devices; a named file that does not exist lists none.
// An opened device loops the bytes written to it back to its reads.
namespace FTD2XX_NET
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public class FTDI
    {
        public const string DeviceFileVariable = "FTD2XX_DEVICE_FILE";

        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR, FT_OTHER_ERROR }

        public enum FT_DEVICE { FT_DEVICE_232R, FT_DEVICE_UNKNOWN }

        public static class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 1;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        private readonly List<byte> Received = new List<byte>();
        private EventWaitHandle RxEvent;

        public bool IsOpen { get; private set; }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            FT_STATUS status;
            var devices = ReadDeviceFile(out status);
            devcount = (uint)(devices?.Count ?? 0);
            return status;
        }

        /// <summary>
        /// Fills devicelist from its start with as many devices as it holds.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            FT_STATUS status;
            var devices = ReadDeviceFile(out status);
            for (int i = 0; devices != null && i < devices.Count && i < devicelist.Length; i++)
                devicelist[i] = devices[i];
            return status;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            FT_STATUS status;
            var devices = ReadDeviceFile(out status);
            if (status != FT_STATUS.FT_OK) return status;
            if (!devices.Any(d => d.SerialNumber == serialnumber)) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            IsOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            IsOpen = false;
            lock (Received) Received.Clear();
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Sets eventhandle whenever bytes arrive (eventmask FT_EVENT_RXCHAR).
        /// </summary>
        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            RxEvent = (eventmask & FT_EVENTS.FT_EVENT_RXCHAR) != 0 ? eventhandle : null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// The device loops the bytes back: they arrive for Read at once.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Received) Received.AddRange(dataBuffer.Take(numBytesToWrite));
            numBytesWritten = (uint)numBytesToWrite;
            RxEvent?.Set();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Received) RxQueue = (uint)Received.Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives up to numBytesToRead of the bytes that have arrived, from the start of dataBuffer.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (Received)
            {
                int n = Math.Min((int)numBytesToRead, Received.Count);
                Received.CopyTo(0, dataBuffer, 0, n);
                Received.RemoveRange(0, n);
                numBytesRead = (uint)n;
            }
            return FT_STATUS.FT_OK;
        }

        private static List<FT_DEVICE_INFO_NODE> ReadDeviceFile(out FT_STATUS status)
        {
            string path = Environment.GetEnvironmentVariable(DeviceFileVariable);
            status = FT_STATUS.FT_OK;
            if (string.IsNullOrEmpty(path))
            {
                status = FT_STATUS.FT_OTHER_ERROR;
                return null;
            }
            var devices = new List<FT_DEVICE_INFO_NODE>();
            try
            {
                if (!File.Exists(path)) return devices;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                    string[] vidPid = f.Length >= 3 ? f[0].Split(':') : null;
                    uint vid, pid, loc;
                    if (f.Length < 3 || f[0].StartsWith("#") || vidPid.Length != 2
                        || !uint.TryParse(vidPid[0], NumberStyles.HexNumber, null, out vid)
                        || !uint.TryParse(vidPid[1], NumberStyles.HexNumber, null, out pid)
                        || !uint.TryParse(f[2], out loc))
                        continue;
                    string description = f.Length > 3 ? f[3].Trim() : "";
                    devices.Add(new FT_DEVICE_INFO_NODE
                    {
                        Type = description.Length > 0 ? FT_DEVICE.FT_DEVICE_232R : FT_DEVICE.FT_DEVICE_UNKNOWN,
                        ID = (vid << 16) | pid,
                        LocId = loc,
                        SerialNumber = f[1],
                        Description = description
                    });
                }
            }
            catch (IOException)
            {
                // The file is being rewritten: this scan fails, the next one reads it.
                status = FT_STATUS.FT_IO_ERROR;
                return null;
            }
            return devices;
        }
    }
}
