namespace DevicesExample
{
    using System;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Text;
    using Common;
    using Common.Interfaces;
    using Devices.Common.Devices;
    using Devices.Common.Interfaces.Devices;
    using Devices.Common.Interfaces.Protocol;
    using Devices.Communication.PC.Devices.Serial;
    using NonWindowsCommon;

    /// <summary>
    /// Opens a serial device on the pty named on the command line and exchanges bytes with the
    /// other end: it sends a greeting and each line typed, and prints what arrives. Meanwhile the
    /// USB device manager runs over the FTDI stand-in: devices that connect are opened and sent
    /// "ping" (they loop it back); disconnects, reinstated protocols and reattaches are printed.
    /// An empty line or the end of input ends the example.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono DevicesExample.exe /dev/pts/N");
                return 2;
            }
            ILog log = new TextLog(Console.Out);

            DeviceContainer serial = SerialPortDevice.Create(args[0], 4096, false, e => Console.WriteLine("serial error: " + e.Message), log);
            serial.Observer.DataAvailable += () => Print("serial", serial.Data);
            if (!serial.Configurator.Open()) return 1;
            Send(serial.Data, "hello from DevicesExample\n");

            IDeviceManager manager = ComposeManager(log);
            bool started = manager.GetStream(
                dev => { Console.WriteLine("connected: " + Name(dev)); Ping(dev); },
                protocol => Console.WriteLine("reinstated the protocol of " + protocol.Details.PrettyName),
                dev => { Console.WriteLine("disconnected: " + Name(dev)); return new ExampleProtocol(dev.Observer.Details); },
                (protocol, dev) => { Console.WriteLine("reattached: " + Name(dev)); Ping(dev); });
            if (!started)
                Console.WriteLine("The FTDI driver cannot count devices: set FTD2XX_DEVICE_FILE (see README).");

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                Send(serial.Data, line + "\n");

            manager.Stop();
            serial.Data.Close();
            return 0;
        }

        /// <summary>
        /// The device manager as the programs get it: a MEF export that imports their ILog.
        /// </summary>
        static IDeviceManager ComposeManager(ILog log)
        {
            var catalog = new SelectiveDirectoryCatalogBuilder(AppDomain.CurrentDomain.BaseDirectory, "DevicesCommunication*.dll", new string[0]).BuildCatalog();
            var container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, log));
            container.Compose(batch);
            return container.GetExportedValue<IDeviceManager>();
        }

        static void Ping(DeviceContainer dev)
        {
            dev.Observer.DataAvailable += () => Print("usb " + dev.Observer.Details.SerialNumber, dev.Data);
            if (dev.Configurator.Open())
                Send(dev.Data, "ping");
        }

        static void Send(Stream data, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            data.Write(bytes, 0, bytes.Length);
            Console.WriteLine("-> {0} bytes", bytes.Length);
        }

        static void Print(string from, Stream data)
        {
            byte[] bytes = new byte[4096];
            int n = data.Read(bytes, 0, bytes.Length);
            if (n > 0)
                Console.WriteLine("{0} <- {1} bytes: {2}", from, n, Encoding.ASCII.GetString(bytes, 0, n).TrimEnd('\n'));
        }

        static string Name(DeviceContainer dev)
        {
            return dev.Observer.Details.PrettyName + " (" + dev.Observer.Details.DeviceID + ")";
        }

        /// <summary>
        /// The protocol kept for a dropped device: it only knows its device.
        /// </summary>
        class ExampleProtocol : IProtocol
        {
            public ExampleProtocol(IDeviceDetails details)
            {
                Details = details;
            }

            public IDeviceDetails Details { get; private set; }
        }
    }
}
