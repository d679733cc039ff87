namespace Devices.Communication.PC.Devices.USB
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading;
    using global::Common;
    using global::Common.Interfaces;
    using FTD2XX_NET;
    using global::Devices.Common;
    using global::Devices.Common.Devices;
    using global::Devices.Common.Interfaces.Devices;
    using global::Devices.Communication.Devices;
    using Protocol = global::Devices.Common.Interfaces.Protocol.IProtocol;


    [Export(typeof(IDeviceManager))]
    public class USBDeviceManager : IDeviceManager, IDisposable, IDeviceFeedbackReceiver
    {
        private const bool CheckSerialNumber = true;
        private IBlockingSignaller RefreshEvent; // used to temporarily send the thread back to sleep, as though it ran a USB scan, because a client called Stop().
        private const int PollMilliseconds = 1000; // this defines the polling period ("RefreshTime") for the worker thread that scans for new & removed FTDI devices.
        private Thread workerThread;
        private volatile bool Stopping;
        private volatile bool LazyRefresh;
        private ILog log;
        private readonly object lastKnownLock = new object();
        private FTDI ftdi;
        private List<DeviceContainer> lastKnownIDevices; // the thread will write new values in this at will.
        public List<FTDI.FT_DEVICE_INFO_NODE> newestDeviceNodes; // used by the client to build the DeviceList ("SelectDevice") window.
        private NewDeviceDetectorWPF WpfDetector; // this raises the PlugIn/PlugOut events.
        private Action<DeviceContainer> ConnectCallback; // NOTE: these operate on general DeviceStreams
        private Action<DeviceContainer> DisconnectCallback;

        private DeviceGraveyard Graveyard;

        public RunningStates RunningState { get; private set; }

        public ILog Log
        {
            get { return log; }
            set { log = value; }
        }
        [ImportingConstructor]
        public USBDeviceManager(ILog log)
        {
            Log = log;
            LazyRefresh = false;
            RefreshEvent = DILocator.Instance.New<IBlockingSignaller>();
            RunningState = RunningStates.NotRunning;
            ftdi = new FTDI();
            lastKnownIDevices = new List<DeviceContainer>();
        }

        //
        // Start up the thread that looks for device plug in and plug out events.
        public bool Start()
        {
            if (this.RunningState == RunningStates.Active) return false;
            // A Stop before this one ended its worker; the new one runs until the next Stop. It
            // counts as Active from here, so a second Start() starts no other thread.
            Stopping = false;
            RunningState = RunningStates.Active;
            LazyRefresh = true;
            workerThread = new Thread(DetectDevicesThreadProc);
            // The thread uses STA because NewDeviceDetectorWPF is created on it.
            workerThread.SetApartmentState(ApartmentState.STA);
            workerThread.Name = "DeviceDiscovery";
            workerThread.Start();
            return true;
        }
        //
        // Stops reporting on new device plugins.
        public bool Stop()
        {
            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"DeviceManager.Stop");
            if(RunningState == RunningStates.NotRunning)
                return false;

            double seconds = LogExecutionTime.For(
                () =>
                {
                    Stopping = true;
                    RefreshEvent.Signal();

                    // If the thread executing Stop() is that worker thread, the user holding a Graveyard.Revive() object in a USING block probably released it by exiting from that thread.
                    // The above statement must have ordered the thread to exit, if so then it will have called Dispose before we did, so we don't have to join that thread, we're done.
                    // But, if the thread executing Stop() is *not* the device worker thread, we *must* wait for it to complete.
                    if (Thread.CurrentThread != workerThread)
                    {
                        while (!workerThread.Join(100))
                        {
                            Thread.Yield();
                        }
                    }
                }).TotalSeconds;

            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Device thread join() took {0:F6} seconds", seconds);

            // The graveyard is disposed once the worker, which calls Graveyard.Tick, is stopped.
            Graveyard.Dispose();

            // Refind and close all PDAQ devices we were watching.
            lock (lastKnownLock)
            {
                foreach (DeviceContainer cont in lastKnownIDevices)
                {
                    // Only containers whose configurator reports open are closed here. The list is
                    // cleared either way.
                    if (cont.Configurator.IsOpen)
                    {
                        IDeviceDetails details = cont.Observer.Details;
                        string devString = details == null ? "Anonymous device" : string.Format("Device {0} (IDString={1})", details.PrettyName, details.DeviceID);
                        Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"{0} close took {1:F6} seconds", devString, LogExecutionTime.For(cont.Data.Close).TotalSeconds);
                    }
                }

                lastKnownIDevices.Clear();
            }

            return true;
        }
        public void ScheduleDeviceScan()
        {
            RefreshEvent.Signal();
        }
        public void RemoveDevice(IDeviceDetails byDetails)
        {
	        DeviceContainer cont = null;
            lock (lastKnownLock)
            {
                // Devices are matched by serial number alone. The first match is removed.
                cont = lastKnownIDevices.Where(i => i.Observer.Details.SerialNumber == byDetails.SerialNumber).FirstOrDefault();
                if(cont != null)
                {
                    cont.Data.Close();
                    lastKnownIDevices.Remove( cont );
                }
            }
            
	        if(cont != null)
	        {
	        	// The disconnect callback runs after the lock is released, in the same way as in
	        	// DetectRemovedConnections.
	        	DisconnectCallback( cont );
	        }
        }
        public void LogFailure(System.IO.Stream stream, IDeviceDetails device, FailTypes failType)
        {
            Log.Warn("DeviceManager: {0} for device {1} (IDString={2})", failType.ToString(), device.PrettyName, device.DeviceID);
        }
        /// <summary>
        /// Prints the symmetric difference of two lists of FT_DEVICE_INFO_NODE objects, along with their common intersection, to the log using Chatty log level.
        /// </summary>
        /// <param name="newDeviceList">The new list of FTDI devices. Items in this list that are absent from "common" are new items.</param>
        /// <param name="common">The list of FT_DEVICE_INFO_NODEs that exists in both the old lastKnownIDevices and the newly returned newDeviceList. THIS LIST WILL BE MODIFIED!</param>
        /// <param name="idString">The function transforms an FT_DEVICE_INFO_NODE to a unique string. Defaults to MakeIDString.</param>
        private void LogDeviceChanges(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList, List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> idString)
        {
            Action<FTDI.FT_DEVICE_INFO_NODE> logNode = (FTDI.FT_DEVICE_INFO_NODE n) => Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Device: {0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}",
                n.Description, FtdiDeviceStream.GetVID(n.ID), FtdiDeviceStream.GetPID(n.ID), n.LocId, n.SerialNumber, idString(n));

            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"DeviceManager] Device changes detected." + Environment.NewLine);
            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"LastKnownIDevices:" + Environment.NewLine + "==========");
            // This reads lastKnownIDevices without taking lastKnownLock.
            var oldDeviceList = lastKnownIDevices.Select(r => AsFtdi(r).FtdiNode).ToList();
            oldDeviceList.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            foreach(var node in oldDeviceList)
            {
                logNode(node);
            }
            
            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"NewDeviceList:" + Environment.NewLine + "==========");
            newDeviceList.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            newDeviceList.ForEach(logNode);

            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Intersection of the two lists (devices that neither connected nor disconnected):" + Environment.NewLine + "==========");
            common.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            common.ForEach(logNode);
        }
        private void ReconcileFTDIDeviceChanges(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList)
        {
            List<FTDI.FT_DEVICE_INFO_NODE> common = null;
            Func<FTDI.FT_DEVICE_INFO_NODE, string> idString = FtdiDeviceStream.MakeIDString;
            lock (lastKnownLock)
            {
                // Any node of unknown type or with a blank description forces another full scan on
                // the next wake-up, because such nodes are usually reported while a device is
                // still enumerating.
                if (/**if newDeviceList contains a FT_DEVICE_UNKNOWN, check for that prior to description checks**/ newDeviceList.Any(node => node.Type == FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN || !HasDescription(node)))
                {
                    LazyRefresh = true;
                }

                // Matching is by the unique ID string from MakeIDString, not by reference, because
                // every scan returns fresh node objects.
                common = newDeviceList.Where(d => lastKnownIDevices.Any(dev => idString(AsFtdi(dev).FtdiNode) == idString(d))).ToList();
            }

            // Removals are handled before arrivals, so a device that dropped and came back under
            // the same ID is closed and tracked by the graveyard before its new session can be
            // resurrected from it.
            DetectRemovedConnections(common, idString);
            DetectNewConnections(newDeviceList, common, idString);
        }

        /// <summary>
        /// Whether the node has a description; a blank one is usually reported while a device is
        /// still enumerating.
        /// </summary>
        private static bool HasDescription(FTDI.FT_DEVICE_INFO_NODE node)
        {
            return !string.IsNullOrWhiteSpace(node.Description);
        }
        /// <summary>
        /// Inspects the current lastKnownIDevices list for members that are not in "common", disconnects them, and removes them from lastKnownList.
        /// Finally, the callback to disseminate newly-disconnected devices to the clientele will be called for each of them.
        /// </summary>
        /// <param name="common">The intersection of the old list of FTDI devices with a freshly-returned list of FTDI devices. Common objects are unchanged and need not be altered.</param>
        private void DetectRemovedConnections(List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> idString)
        {
            List<DeviceContainer> removedDevices = new List<DeviceContainer>();
            // Detect device disconnections:
            lock (lastKnownLock)
            {
                string report = "";
                // This walks backwards so that RemoveAt(i) never shifts an entry that has not been
                // visited yet.
                for (int i = lastKnownIDevices.Count - 1; i >= 0; --i)
                {
                    FTDI.FT_DEVICE_INFO_NODE node = AsFtdi(lastKnownIDevices[i]).FtdiNode;
                    if (!common.Any(n => idString(n) == idString(node)))
                    {
                        report += string.Format("{0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}{6}",
                            node.Description, FtdiDeviceStream.GetVID(node.ID), FtdiDeviceStream.GetPID(node.ID), node.LocId, node.SerialNumber, idString(node), Environment.NewLine);
                        // The stream is closed under the lock but disposed later, outside it,
                        // together with the disconnect callback, so client code never runs while
                        // lastKnownLock is held.
                        lastKnownIDevices[i].Data.Close();
                        removedDevices.Add(lastKnownIDevices[i]);
                        lastKnownIDevices.RemoveAt(i);
                    }
                }
                if (report.Length > 0)
                {
                    Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Disconnected:" + Environment.NewLine + report);
                }
            }
            foreach (DeviceContainer cont in removedDevices)
            {
                cont.Data.Dispose();
                DisconnectCallback(cont);
            }
            removedDevices.Clear();
        }
        private void DetectNewConnections(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList, List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> idString)
        {
            string report = "";
            List<DeviceContainer> connectedDevices = new List<DeviceContainer>();
            lock (lastKnownLock)
            {
                foreach (FTDI.FT_DEVICE_INFO_NODE node in newDeviceList)
                {
                    // New nodes with a blank description or an ID of 0 are skipped. The
                    // unknown-node check in ReconcileFTDIDeviceChanges then makes sure they are
                    // looked at again on a later scan.
                    if (!common.Any(n => idString(n) == idString(node)) && HasDescription(node) && node.ID != 0)
                    {
                        report += string.Format("{0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}{6}",
                            node.Description, FtdiDeviceStream.GetVID(node.ID), FtdiDeviceStream.GetPID(node.ID), node.LocId, node.SerialNumber, idString(node), Environment.NewLine);
                        // At this point we don't know a lot of things (is it a Dart? A SPAM? A ...), but we can communicate with the port.
                        var observer = new FtdiDeviceObserver();
                        // Each device gets its own FTDI instance, so that opening or closing it
                        // does not disturb the shared instance used for enumeration.
                        var stream = new FtdiDeviceStream(observer, new FTDI(), node, Log) { Feedback = this };

                        if (stream.SupportedVIDPID() == false)
                        {
                            // ID packs the VID in the upper 16 bits and the PID in the lower 16
                            // bits, for example 0x04036001 gives 0x0403:0x6001.
                            Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Unsupported VIDPID: {0}:{1}", FtdiDeviceStream.GetVID(node.ID), FtdiDeviceStream.GetPID(node.ID));
                            // An unsupported device is never added to lastKnownIDevices, so it
                            // appears new again on every poll and is logged each time.
                            continue;
                        }

                        observer.Details = stream;
                        // The observer and the data stream point at the same FtdiDeviceStream.
                        // AsFtdi depends on Data being a SeekBufferingStream that wraps it.
                        var dc = new DeviceContainer(new SeekBufferingStream(stream, 16384), observer, stream);
                        connectedDevices.Add(dc);
                        lastKnownIDevices.Add(dc);
                    }
                }
            }

            // Outside of the lock, hand the newly connected devices to the clients.
            foreach( DeviceContainer dc in connectedDevices )
            {
                ConnectCallback(dc);
            }

            if (report.Length > 0)
            {
                Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Connected:" + Environment.NewLine + report);
            }
        }
        private List<FTDI.FT_DEVICE_INFO_NODE> RefreshFtdiDevices()
        {
            //
            // USB Devices list needs refreshing each time through the loop.
            uint numDevs = 0;
            if (ftdi.GetNumberOfDevices(ref numDevs) == FTDI.FT_STATUS.FT_OK)
            {
                List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList = null;
                if (numDevs > 0)
                {
                    // The array has one extra slot, and any slots the driver leaves null are
                    // filtered out below.
                    FTDI.FT_DEVICE_INFO_NODE[] devArray = new FTDI.FT_DEVICE_INFO_NODE[numDevs + 1];
                    if (ftdi.GetDeviceList(devArray) == FTDI.FT_STATUS.FT_OK)
                    {
                        newDeviceList = devArray.Where(n => n != null).ToList();
                    }
                }
                else
                {
                    newDeviceList = new List<FTDI.FT_DEVICE_INFO_NODE>();
                }
                // This returns null if GetDeviceList fails, which makes the caller skip
                // reconciliation for this cycle.
                return newDeviceList;
            }
            // A null result means the driver could not be queried at all, which is different from
            // an empty list meaning no devices are present.
            return null;
        }
        private void DetectDevicesThreadProc()
        {
            WpfDetector = new NewDeviceDetectorWPF(this, Log);
            // Start() has already made RunningState Active, before this thread ran.
            RunningState = RunningStates.Active;
            while (!Stopping)
            {
                bool bTimedOut = RefreshEvent.WaitForSignal(PollMilliseconds);
                // The signal is reset straight away, so a Signal() that arrives during the scan
                // that follows starts another wake-up instead of being lost.
                RefreshEvent.Reset();

                if (Stopping) break;

                // Graveyard.Tick runs on every wake-up, not only on scans, so dropped sessions age
                // and expire even when no device changes happen.
                Graveyard.Tick();

                if (bTimedOut || LazyRefresh)
                {
                    if (LazyRefresh)
                    {
                        Log.Diag(DeviceLoggingDiagnosticCategories.Connections,"Lazy Device Refresh beginning");
                    }
                    LazyRefresh = false;

                    var newDeviceList = RefreshFtdiDevices();
                    if (newDeviceList != null)
                    {
                        try
                        {
                            ReconcileFTDIDeviceChanges(newDeviceList);
                        }
                        catch (Exception e)
                        {
                            Log.ExceptionReport(e);
                        }
                        // newestDeviceNodes is only replaced after a successful enumeration, even
                        // when reconciliation threw.
                        newestDeviceNodes = newDeviceList;
                    }
                }
            }

            WpfDetector.Dispose();
            RunningState = RunningStates.NotRunning;
        }
        private FtdiDeviceStream AsFtdi(DeviceContainer dc)
        {
            var buffered = dc.Data as SeekBufferingStream;
            if (buffered != null)
                return (FtdiDeviceStream)buffered.PipedStream;

            return null;
        }

        #region IDisposable
        public void Dispose()
        {
            Stop();
        }
        #endregion IDisposable

        public bool GetStream(
            Action<DeviceContainer> connectCallback, 
            Action<Protocol> reinstateCallback, 
            Func<DeviceContainer, Protocol> disconnectCallback,
            Action<Protocol, DeviceContainer> reattachCallback)
        {
            // GetStream refuses to start when the FTDI driver cannot yet report a device count.
            if (RefreshFtdiDevices() == null) return false; // check Ok to perform low-level USB FTDI ops (too early EnableFD = -2 (FT_OTHER_ERROR?))

            // A connecting device is first offered to the graveyard. If it matches a session that
            // dropped recently, the old protocol is reinstated instead of being reported as a new
            // connection.
            this.ConnectCallback     = dev => { var protocol = Graveyard.Resurrect(dev.Data, dev.Observer, dev.Configurator); if( protocol != null ) reinstateCallback(protocol); else connectCallback( dev ); };
            // The protocol returned by the client for a disconnected device is kept in the
            // graveyard, so a quick reconnect can bring it back.
            this.DisconnectCallback  = dev => Graveyard.Track( disconnectCallback(dev) );

            // A new graveyard is created on every call; the previous one, and the sessions it
            // tracked, are disposed.
            if (this.Graveyard != null)
                this.Graveyard.Dispose();
            this.Graveyard = new DeviceGraveyard(45, reattachCallback, Log);

            if(RunningState == RunningStates.Active)
                return true;

            return this.Start();
        }
        public bool IsFrozen(Protocol proto)
        {
            return Graveyard.Contains(proto);
        }
        public void PromptToConnect(DeviceClasses which)
        {
            this.ScheduleDeviceScan();
        }
    }
}
