using System;
using System.IO;
using System.Linq;
using ProteusCommand;
using USBAssembly;

namespace Tests.Usb
{
    /// <summary>
    /// A temp copy of the SLS USB stand-in's device file with the given key=value lines in place
    /// of its own, which the stand-in uses while this lives, and a USBCommunicator that has the
    /// device open by serial number.
    /// </summary>
    public sealed class StandInDevice : IDisposable
    {
        public const string Serial = "SLS000001";
        public readonly USBCommunicator Usb = new USBCommunicator();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "slsusb-" + Guid.NewGuid().ToString("N"));

        public StandInDevice(params string[] settings)
        {
            Directory.CreateDirectory(_folder);
            var keys = settings.Select(s => s.Substring(0, s.IndexOf('=') + 1)).ToArray();
            var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.txt"));
            File.WriteAllLines(DeviceFile, lines.Where(l => !keys.Any(l.StartsWith)).Concat(settings));
            Environment.SetEnvironmentVariable("SLSUSB_DEVICE", DeviceFile);
            Usb.OpenUSBDeviceBySerialNumber(Serial);
        }

        public string DeviceFile
        {
            get { return Path.Combine(_folder, "device.txt"); }
        }

        public string AreaFile(string area)
        {
            return Path.Combine(_folder, "device." + area + ".bin");
        }

        public string Setting(string key)
        {
            return File.ReadAllLines(DeviceFile).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        public int Issue(BaseCommand cmd, double timeoutMillisecondsRead = 5000)
        {
            return Usb.IssueCommand(Serial, cmd, 5000, timeoutMillisecondsRead);
        }

        public void Dispose()
        {
            try
            {
                Usb.CloseUSBDevice(Serial, 1000);
            }
            catch (Exception)
            {
                // a test closed it already
            }
            Usb.Dispose();
            Environment.SetEnvironmentVariable("SLSUSB_DEVICE", null);
            Directory.Delete(_folder, true);
        }
    }
}
