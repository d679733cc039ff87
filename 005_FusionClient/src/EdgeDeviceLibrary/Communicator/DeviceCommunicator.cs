using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using PrivoVik;
using PrivoVik.Models;
using ProteusCommand;
using USBAssembly;

namespace EdgeDeviceLibrary.Communicator
{
    /// <summary>
    /// The device's facts and actions, through USBCommunicator and the command set, and the update
    /// server's answers about it, through the connector's channels.
    /// </summary>
    public class DeviceCommunicator
    {
        private const int CommandTimeout = 10000;

        private readonly DeviceConnector Connector;
        private readonly USBCommunicator Usb = new USBCommunicator();
        private readonly Dictionary<long, string> UpdateFiles = new Dictionary<long, string>();
        private string Serial;
        private Cmd_GetInfo Info;
        private string InstallationId;

        /// <summary>
        /// The outcome of the update offered: true when it completed, false when cancelled, null
        /// when it was not run.
        /// </summary>
        internal bool? UpdateSucceeded;

        internal DeviceCommunicator(DeviceConnector connector)
        {
            Connector = connector;
        }

        /// <summary>
        /// Opens the first device listed.
        /// </summary>
        internal void Open()
        {
            if (Usb.EnumDevices() == 0)
                throw new UsbException("No device is connected. Connect your device and start again.");
            Serial = Usb.Devices[0].SerialNumber;
            if (!Usb.OpenUSBDeviceBySerialNumber(Serial))
                throw new UsbException("The device " + Serial + " could not be opened. Connect it again and start again.");
            GetPartNumber(true);
        }

        internal bool IsConnected()
        {
            Usb.EnumDevices();
            return Usb.Devices.Any(d => d.SerialNumber == Serial);
        }

        internal void Close()
        {
            if (Serial != null)
                Usb.CloseUSBDevice(Serial, CommandTimeout);
            Serial = null;
            Usb.Dispose();
        }

        #region Device facts

        /// <summary>
        /// The part number from the device's info, read again first when refresh is set.
        /// </summary>
        public string GetPartNumber(bool refresh)
        {
            if (refresh || Info == null)
                Info = ReadInfo();
            return Info.PartNumber;
        }

        /// <summary>
        /// Negative when the level is not known.
        /// </summary>
        public int GetProgrammedToLevel()
        {
            return Info.ProgrammedLevel;
        }

        public string GetBootloaderVersionString()
        {
            return Info.BootloaderVersion;
        }

        /// <summary>
        /// Throws InvalidDataException when the device holds no firmware version.
        /// </summary>
        public string GetFirmwareVersionString()
        {
            return Version(Info.FirmwareVersion, "firmware");
        }

        public string GetCalibrationVersionString()
        {
            return Version(Info.CalibrationVersion, "calibration");
        }

        /// <summary>
        /// UInt32.MaxValue when the serial number was never written.
        /// </summary>
        public uint GetSerialNumber()
        {
            return Info.SerialNumber;
        }

        public bool DeviceCanBeUpdated()
        {
            return IsSet(DeviceFlags.CanBeUpdated);
        }

        public bool IsMakeStockWriterSet()
        {
            return IsSet(DeviceFlags.MakeStockWriter);
        }

        public bool IsForceUpdateSet()
        {
            return IsSet(DeviceFlags.ForceUpdate);
        }

        public bool HasSkuChanged()
        {
            return IsSet(DeviceFlags.SkuChanged);
        }

        public bool IsFileFormatEncryptedS19
        {
            get { return IsSet(DeviceFlags.FileFormatEncryptedS19); }
        }

        public bool IsResetNecessary
        {
            get { return IsSet(DeviceFlags.ResetNecessary); }
        }

        public bool IsUnplugResetNecessary
        {
            get { return IsSet(DeviceFlags.UnplugResetNecessary); }
        }

        #endregion Device facts
        #region Device actions

        public void PrepareForSkuChange()
        {
            Issue(new BaseCommand(CommandEnum.PrepareForSkuChange));
        }

        public bool RestoreSettings()
        {
            return Issue(new BaseCommand(CommandEnum.RestoreSettings));
        }

        public bool SetProgrammingInterruptedFlag()
        {
            return Issue(new Cmd_SetFlag(DeviceFlags.ProgrammingInterrupted, true));
        }

        public void ClearMakeStockWriter()
        {
            Issue(new Cmd_SetFlag(DeviceFlags.MakeStockWriter, false));
        }

        /// <summary>
        /// Writes an encrypted S19 file, whose own records say where it goes.
        /// </summary>
        public void SendEncryptedS19File(ref MemoryStream ms)
        {
            Write(MiniAppCommands.FlashArea.S19, 0u, ms, "Writing update");
        }

        /// <summary>
        /// Writes the file to the flash area whose byte is type (FlashArea.Firmware or Calibration)
        /// from address; the calibration area is erased first. False when the device refused it.
        /// </summary>
        public bool SendEncryptedBinFile(ref MemoryStream ms, uint address, byte type)
        {
            var area = (MiniAppCommands.FlashArea)type;
            if (area == MiniAppCommands.FlashArea.Calibration)
            {
                Connector.Report("Clearing calibration", "Please wait...", 0);
                if (!Issue(new MiniAppCommands.Cmd_MA_EraseFlash(area)))
                    return false;
            }
            return Write(area, address, ms, "Writing " + area.ToString().ToLower());
        }

        /// <summary>
        /// Resets the device and waits up to timeoutMilliseconds for it to answer again.
        /// </summary>
        public bool ResetDevice(int timeoutMilliseconds)
        {
            return Issue(new BaseCommand(CommandEnum.ResetDevice), timeoutMilliseconds);
        }

        /// <summary>
        /// Waits until the device is listed again and reopens it; null waits without end.
        /// </summary>
        public bool WaitForDeviceReconnect(int? timeoutMilliseconds)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (!IsConnected())
            {
                if (timeoutMilliseconds.HasValue && waited.ElapsedMilliseconds > timeoutMilliseconds.Value)
                    return false;
                Thread.Sleep(500);
            }
            return Usb.OpenUSBDeviceBySerialNumber(Serial);
        }

        #endregion Device actions
        #region Update server

        /// <summary>
        /// Asks the server for this device's firmware and calibration targets: their IDs, or null
        /// when the device is current.
        /// </summary>
        public long[] GetUpdateFirmwareAndCalibrationIDs(string serial, string firmwareVersion, string calibrationVersion)
        {
            string query = JsonConvert.SerializeObject(new { Serial = serial, FirmwareVersion = firmwareVersion, CalibrationVersion = calibrationVersion, PartNumber = GetPartNumber(false) });
            var installation = Connector.Update.CheckForUpdates(Connector.Token, query);
            if (installation.Items.Count == 0)
                return null;
            InstallationId = installation.InstallationId;
            // The server names the firmware target first, then the calibration target.
            var ids = installation.Items.Cast<NamedUpdateItem>().Select(item => long.Parse(item.Identifier)).ToArray();
            for (int i = 0; i < ids.Length; i++)
                UpdateFiles[ids[i]] = installation.Items[i].Metadata;
            return ids;
        }

        /// <summary>
        /// The server's file name of an update target.
        /// </summary>
        public string GetUpdateFileName(long id)
        {
            return UpdateFiles[id];
        }

        public string GetFirmwareDescription(long id)
        {
            return Describe("Firmware", id);
        }

        public string GetCalibrationDescription(long id)
        {
            return Describe("Calibration", id);
        }

        /// <summary>
        /// Tells the server how the update offered ended (completed, cancelled, or not run).
        /// </summary>
        public void UpdateComplete()
        {
            if (InstallationId == null)
                return;
            string outcome = UpdateSucceeded == null ? "Declined" : UpdateSucceeded.Value ? "Completed" : "Cancelled";
            Connector.Update.InstallationReceipt(InstallationId, UpdateSucceeded == true, outcome, Connector.Token);
            InstallationId = null;
        }

        #endregion Update server

        private string Describe(string kind, long id)
        {
            return DataChannel.ExtractResult(Connector.DataService.Query(Connector.Token, JsonConvert.SerializeObject(new Dictionary<string, long> { { kind, id } })));
        }

        private Cmd_GetInfo ReadInfo()
        {
            var info = new Cmd_GetInfo();
            Issue(info);
            return info;
        }

        private bool IsSet(DeviceFlags flag)
        {
            return (ReadInfo().Flags & flag) != 0;
        }

        private bool Issue(BaseCommand command, int readTimeout = CommandTimeout)
        {
            Usb.IssueCommand(Serial, command, CommandTimeout, readTimeout);
            return command.Resp_Success;
        }

        private bool Write(MiniAppCommands.FlashArea area, uint address, MemoryStream ms, string status)
        {
            Connector.Report(area.ToString(), status, 0);
            return Issue(new MiniAppCommands.Cmd_MA_WriteFlash(area, address, ms.ToArray(), true));
        }

        private static string Version(string version, string what)
        {
            if (version.Length == 0)
                throw new InvalidDataException("The device holds no " + what + " version");
            return version;
        }
    }
}
