using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Common.Interfaces;
using Edge.Common.Events.GeneralEvent;
using EdgeDeviceLibrary.Communicator;
using Newtonsoft.Json;
using NonWindowsCommon;
using PrivoVik;

namespace EdgeDeviceLibrary
{
    /// <summary>
    /// The updater's one connection: the device (through the communicator), the update server's
    /// channels, the update targets, and progress for the windows.
    /// </summary>
    public class DeviceConnector
    {
        private static DeviceConnector instance;

        public delegate void ProgressReportEventHandler(object sender, ProgressReportEventArgs e);

        public class ProgressReportEventArgs : EventArgs
        {
            public string task;
            public string status;
            public int percentComplete;
        }

        /// <summary>
        /// Packet progress of the current step, with its task and status.
        /// </summary>
        public event ProgressReportEventHandler ProgressReportEvent;

        /// <summary>
        /// Progress of the file being written to the device, named in task.
        /// </summary>
        public event ProgressReportEventHandler OverallProgressReportEvent;

        public DeviceCommunicator communicator;

        private readonly ILog Logger;
        private readonly IHandshaking Handshaking;
        private readonly CompositionContainer Container;
        private string task;
        private string status;
        private string token;

        public IUpdate Update { get; private set; }
        public IDataService DataService { get; private set; }
        public long FirmwareIDTarget { get; set; }
        public long CalibrationIDTarget { get; set; }

        public string FirmwareIDTargetPath
        {
            get { return communicator.GetUpdateFileName(FirmwareIDTarget); }
        }

        public string CalibrationIDTargetPath
        {
            get { return communicator.GetUpdateFileName(CalibrationIDTarget); }
        }

        /// <summary>
        /// The session token from the server's handshake, asked for on first use.
        /// </summary>
        public string Token
        {
            get { return token ?? (token = Handshaking.NewToken(Environment.OSVersion.Platform.ToString())); }
        }

        private DeviceConnector(ILog log)
        {
            Logger = log;
            // The channels are composed from PrivoVik.dll beside the program, with its log.
            Container = new CompositionContainer(new SelectiveDirectoryCatalogBuilder(AppDomain.CurrentDomain.BaseDirectory, "PrivoVik.dll", new string[0]).BuildCatalog());
            var batch = new CompositionBatch();
            batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, log));
            Container.Compose(batch);
            Handshaking = Container.GetExportedValue<IHandshaking>();
            Update = Container.GetExportedValue<IUpdate>();
            DataService = Container.GetExportedValue<IDataService>();
            communicator = new DeviceCommunicator(this);
            GeneralEvent.GeneralEventRaised += OnGeneralEvent;
        }

        public static DeviceConnector Instance()
        {
            return instance;
        }

        /// <summary>
        /// Makes the connector on the first USB device; the one before it is closed.
        /// </summary>
        public static DeviceConnector Open(ILog log)
        {
            // The windows wait for the server's answers on their own thread, and Mono's HTTP
            // client would complete them on a WinForms synchronization context there: none is
            // installed.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            if (instance != null)
                instance.Close();
            instance = new DeviceConnector(log);
            instance.communicator.Open();
            return instance;
        }

        public bool IsDeviceConnected()
        {
            return communicator.IsConnected();
        }

        /// <summary>
        /// Closes the device and the server's channels.
        /// </summary>
        public void Close()
        {
            GeneralEvent.GeneralEventRaised -= OnGeneralEvent;
            Container.Dispose();
            communicator.Close();
        }

        /// <summary>
        /// Writes the message to the program's log and to the update server's.
        /// </summary>
        public void Log(string message)
        {
            Logger.Diag("FusionClient", message);
            Update.Log(JsonConvert.SerializeObject(new { Serial = communicator.GetSerialNumber().ToString(), Message = message }));
        }

        public void ResetProgressBar()
        {
            Report(null, null, 0);
        }

        public void SetUpdateComplete()
        {
            communicator.UpdateSucceeded = true;
        }

        public void SetUpdateCancelled()
        {
            communicator.UpdateSucceeded = false;
        }

        /// <summary>
        /// Starts a step: its task and status go with every progress report until the next one.
        /// </summary>
        internal void Report(string task, string status, int percentComplete)
        {
            this.task = task;
            this.status = status;
            Raise(ProgressReportEvent, percentComplete);
        }

        /// <summary>
        /// USBCommunicator's progress: packets done, then the total (0 when not known).
        /// </summary>
        private void OnGeneralEvent(object sender, GeneralEventArgs e)
        {
            uint total = (uint)e.EventData[1];
            if (total == 0)
                return;
            int percent = (int)(100 * (uint)e.EventData[0] / total);
            Raise(ProgressReportEvent, percent);
            Raise(OverallProgressReportEvent, percent);
        }

        private void Raise(ProgressReportEventHandler handler, int percentComplete)
        {
            if (handler != null)
                handler(this, new ProgressReportEventArgs { task = task, status = status, percentComplete = percentComplete });
        }
    }
}
