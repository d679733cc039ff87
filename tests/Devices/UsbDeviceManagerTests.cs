/*
 * Tests the USB device manager, built through MEF as the programs build it. The FTDI driver here
 * reads its device list from a temporary file named by an environment variable, so writing lines
 * to that file stands in for plugging and unplugging. The callbacks passed to GetStream record
 * each call in a shared list. The tests poll that list with Wait.Until, because the manager
 * reports from its own threads. A last test checks DeviceGraveyard on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Common.Interfaces;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using FTD2XX_NET;
using NonWindowsCommon;
using Xunit;

namespace Tests.Devices
{
    static class Wait
    {
        /// <summary>
        /// Checks the condition before each 20 ms sleep, so a condition already true returns at
        /// once. Only sleeps count toward the limit, so time spent inside the condition adds to the
        /// real wait.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 6000)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// Carries only the device details, which the reattach callback compares against the returning
    /// device.
    /// </summary>
    class TestProtocol : IProtocol
    {
        public IDeviceDetails Details { get; set; }
    }

    public class UsbDeviceManagerTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so no device is present until Plug writes one.
        /// </summary>
        readonly string DeviceFile = Path.GetTempFileName();
        /// <summary>
        /// The lock is taken because the callbacks add entries on the manager's threads while the
        /// test reads them.
        /// </summary>
        readonly List<Tuple<string, object>> Calls = new List<Tuple<string, object>>();
        readonly IDeviceManager Manager;

        public UsbDeviceManagerTests()
        {
            // Set before the container is composed, so the driver sees the file from the first
            // scan.
            Environment.SetEnvironmentVariable(FTDI.DeviceFileVariable, DeviceFile);
            // As the programs get it: the MEF export, importing their ILog.
            var container = new CompositionContainer(new SelectiveDirectoryCatalogBuilder(AppDomain.CurrentDomain.BaseDirectory, "DevicesCommunication*.dll", new string[0]).BuildCatalog());
            var batch = new CompositionBatch();
            // Supplies the shared ILog that the manager imports. Its output goes to a StringWriter
            // that is thrown away.
            batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, new TextLog(new StringWriter())));
            container.Compose(batch);
            Manager = container.GetExportedValue<IDeviceManager>();
        }

        public void Dispose()
        {
            // Stopping the manager ends its device threads before the file and the variable are
            // removed, so the next test starts clean.
            Manager.Stop();
            Environment.SetEnvironmentVariable(FTDI.DeviceFileVariable, null);
            File.Delete(DeviceFile);
        }

        void Plug(params string[] devices)
        {
            // Rewrites the whole list, so Plug() with no arguments unplugs every device. Lines
            // read as id, serial number, a number and description.
            File.WriteAllLines(DeviceFile, devices);
        }

        void Record(string call, object with)
        {
            lock (Calls) Calls.Add(Tuple.Create(call, with));
        }

        List<object> Called(string call)
        {
            lock (Calls) return Calls.Where(c => c.Item1 == call).Select(c => c.Item2).ToList();
        }

        T WaitFor<T>(string call, int count = 1)
        {
            Assert.True(Wait.Until(() => Called(call).Count >= count), call + " was not called");
            // Returns the argument of the count-th recorded call of that name, in the order the
            // calls were recorded.
            return (T)Called(call)[count - 1];
        }

        bool Start()
        {
            // The four callbacks handle connect, reinstate, disconnect and reattach. Disconnect
            // returns the protocol to keep. Reattach records null when the details differ, so a
            // later Assert.Same fails for a mismatch.
            return Manager.GetStream(
                dev => Record("connect", dev),
                protocol => Record("reinstate", protocol),
                dev =>
                {
                    var protocol = new TestProtocol { Details = dev.Observer.Details };
                    Record("disconnect", protocol);
                    return protocol;
                },
                (protocol, dev) => Record("reattach", protocol.Details.IsSameDevice(dev.Observer.Details) ? protocol : null));
        }

        [Fact]
        public void DeviceConnectsWithAWorkingStreamAndAQuickReturnGetsItsProtocolBack()
        {
            Plug("0403:6001 FT01 1 Probe");
            Assert.True(Start());
            var dev = WaitFor<DeviceContainer>("connect");
            var arrived = new ManualResetEventSlim();
            dev.Observer.DataAvailable += arrived.Set;
            Assert.True(dev.Configurator.Open());
            dev.Data.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.True(arrived.Wait(5000));
            var got = new byte[10];
            Assert.Equal(3, dev.Data.Read(got, 0, 10));
            Assert.Equal(new byte[] { 1, 2, 3 }, got.Take(3));

            // Unplugging is expected to close the device and freeze the protocol kept at
            // disconnect.
            Plug();
            var protocol = WaitFor<TestProtocol>("disconnect");
            Assert.False(dev.Configurator.IsOpen);
            Assert.True(Manager.IsFrozen(protocol));

            // Plugged back in, the same protocol is reinstated and reattached, and connect is not
            // called a second time.
            Plug("0403:6001 FT01 1 Probe");
            Assert.Same(protocol, WaitFor<TestProtocol>("reinstate"));
            Assert.Same(protocol, WaitFor<TestProtocol>("reattach"));
            Assert.False(Manager.IsFrozen(protocol));
            Assert.Single(Called("connect"));
        }

        [Fact]
        public void DevicesWithAnUnsupportedIdOrABlankDescriptionAreNotConnected()
        {
            // The devices have a foreign id, a blank description and a supported entry, in that
            // order. Only GOOD should connect.
            Plug("1234:5678 OTHER 1 Foreign", "0403:6001 BLANK 2", "0403:6001 GOOD 3 Probe");
            Assert.True(Start());
            Assert.Equal("GOOD", WaitFor<DeviceContainer>("connect").Observer.Details.SerialNumber);
            // Gives the manager time to connect the other two if it ever would.
            Thread.Sleep(2500);
            Assert.Single(Called("connect"));
        }

        [Fact]
        public void RemoveDeviceDisconnectsItAndStopClosesOpenDevices()
        {
            Plug("0403:6001 A 1 Probe A", "0403:6001 B 2 Probe B");
            Assert.True(Start());
            WaitFor<DeviceContainer>("connect", 2);
            // Connect order is not fixed, so each device is found by its serial number.
            var a = Called("connect").Cast<DeviceContainer>().Single(d => d.Observer.Details.SerialNumber == "A");
            var b = Called("connect").Cast<DeviceContainer>().Single(d => d.Observer.Details.SerialNumber == "B");
            Assert.True(a.Configurator.Open() && b.Configurator.Open());

            Manager.RemoveDevice(a.Observer.Details);
            Assert.Equal("A", WaitFor<TestProtocol>("disconnect").Details.SerialNumber);
            Assert.False(a.Configurator.IsOpen);

            Assert.True(Manager.Stop());
            Assert.False(b.Configurator.IsOpen);

            // Started again, the manager finds the devices again.
            Assert.True(Start());
            // The file still lists B, so a restarted manager connects it a second time.
            Assert.True(Wait.Until(() => Called("connect").Cast<DeviceContainer>().Count(d => d.Observer.Details.SerialNumber == "B") == 2));
        }

        [Fact]
        public void GetStreamFailsWhenTheDriverCannotCountDevices()
        {
            // With no device file named, the driver cannot count devices and GetStream reports
            // failure.
            Environment.SetEnvironmentVariable(FTDI.DeviceFileVariable, null);
            Assert.False(Start());
        }
    }

    public class DeviceGraveyardTests
    {
        [Fact]
        public void TickDropsAProtocolWhoseDeviceDidNotComeBackInTime()
        {
            // With 1 as the first argument, a Tick right away keeps the protocol, and a Tick after
            // 1.1 s drops it.
            var graveyard = new DeviceGraveyard(1, (p, d) => { }, new TextLog(new StringWriter()));
            var protocol = new TestProtocol();
            graveyard.Track(protocol);
            graveyard.Tick();
            Assert.True(graveyard.Contains(protocol));
            Thread.Sleep(1100);
            graveyard.Tick();
            Assert.False(graveyard.Contains(protocol));
        }
    }
}
