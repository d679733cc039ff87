namespace Devices.Communication.PC.Devices.USB
{
    using System;
    using System.IO;
    using global::Common.Interfaces;
    using global::Devices.Common;
    using global::Devices.Common.Interfaces.Devices;

    /// <summary>
    /// Asks the manager for a device scan when the system's devices change. Under Mono there are
    /// no WPF device-change messages: a change is a device node appearing in or leaving /dev.
    /// </summary>
    class NewDeviceDetectorWPF : IDisposable
    {
        private readonly FileSystemWatcher Watcher = new FileSystemWatcher("/dev");

        public NewDeviceDetectorWPF(IDeviceManager manager, ILog log)
        {
            FileSystemEventHandler changed = (sender, e) =>
            {
                log.Diag(DeviceLoggingDiagnosticCategories.Connections, "System device change: {0} {1}", e.ChangeType, e.FullPath);
                manager.ScheduleDeviceScan();
            };
            Watcher.Created += changed;
            Watcher.Deleted += changed;
            Watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            Watcher.Dispose();
        }
    }
}
