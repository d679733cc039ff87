/*
 * Runs SerialPortDevice over a pseudo-terminal pair made by socat, so a real serial path exists
 * without hardware. The device opens one end and the test drives the other through a SerialPort.
 * The tests check bytes moving both ways, with and without a dedicated thread, raw-traffic logging
 * counted by category tags in a StringWriter, and opening and closing again. Each test disposes
 * its PtyPair, which kills socat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using Devices.Common;
using Devices.Common.Devices;
using Devices.Communication.Devices;
using Devices.Communication.PC.Devices.Serial;
using Xunit;

namespace Tests.Devices
{
    /// <summary>
    /// A socat pty pair: the device under test opens Near, the test is the far end.
    /// </summary>
    sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// With -d -d, socat reports each pty it creates as "PTY is &lt;path&gt;" on stderr, which
        /// the constructor parses. raw and echo=0 pass bytes unchanged and do not echo them back.
        /// </summary>
        readonly Process Socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") { UseShellExecute = false, RedirectStandardError = true });
        public readonly string Near, Far;

        public PtyPair()
        {
            var names = new List<string>();
            // Reads stderr lines until two paths have matched, skipping socat's other messages.
            while (names.Count < 2)
            {
                Match m = Regex.Match(Socat.StandardError.ReadLine(), "PTY is (\\S+)");
                if (m.Success) names.Add(m.Groups[1].Value);
            }
            Near = names[0];
            Far = names[1];
        }

        public SerialPort OpenFar()
        {
            // The ReadTimeout makes a stalled Read throw instead of hanging the test.
            var far = new SerialPort(Far, 115200) { ReadTimeout = 5000 };
            far.Open();
            return far;
        }

        public void Dispose()
        {
            // Waiting for the exit makes sure socat and its ptys are gone before the next test
            // starts.
            Socat.Kill();
            Socat.WaitForExit();
            Socat.Dispose();
        }
    }

    public class SerialDeviceTests
    {
        readonly StringWriter LogText = new StringWriter();

        DeviceContainer Create(PtyPair pty, bool dedicatedThread)
        {
            // 64 is the starting buffer size that the first test overflows. Errors passed to the
            // handler are ignored.
            return SerialPortDevice.Create(pty.Near, 64, dedicatedThread, e => { }, new TextLog(LogText));
        }

        static byte[] Bytes(int count, int first = 0)
        {
            // For example, Bytes(3, 7) is {7, 8, 9}. Values past 255 wrap when cast to byte.
            return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
        }

        static byte[] ReceiveAtDevice(DeviceContainer dev, SerialPort far, byte[] sent)
        {
            far.Write(sent, 0, sent.Length);
            Assert.True(Wait.Until(() => dev.Data.Length >= sent.Length));
            var got = new byte[sent.Length + 10];
            // The read buffer is 10 bytes larger than expected, so any extra or repeated bytes
            // would make the result longer and fail the comparison.
            return got.Take(dev.Data.Read(got, 0, got.Length)).ToArray();
        }

        static byte[] ReceiveAtFar(SerialPort far, int count)
        {
            var got = new byte[count];
            // Read may return fewer bytes than asked for, so the loop adds each chunk until count
            // is reached.
            for (int n = 0; n < count; n += far.Read(got, n, count - n)) { }
            return got;
        }

        [Theory, InlineData(false), InlineData(true)]
        public void BytesCrossThePtyBothWays(bool dedicatedThread)
        {
            using (var pty = new PtyPair())
            using (var far = pty.OpenFar())
            {
                DeviceContainer dev = Create(pty, dedicatedThread);
                int raised = 0;
                dev.Observer.DataAvailable += () => raised++;
                Assert.True(dev.Configurator.Open());

                // More than the 64-byte buffer: it grows, and the bytes come back in order, once.
                Assert.Equal(Bytes(200), ReceiveAtDevice(dev, far, Bytes(200)));
                // A second read returning 0 shows that no byte is delivered twice.
                Assert.Equal(0, dev.Data.Read(new byte[10], 0, 10));
                Assert.True(raised > 0);

                dev.Data.Write(Bytes(3, 7), 0, 3);
                Assert.Equal(Bytes(3, 7), ReceiveAtFar(far, 3));
                dev.Data.Close();
            }
        }

        int Lines(string category)
        {
            // Counts occurrences of "[category]" in the log text. Regex.Escape keeps the brackets
            // literal.
            return Regex.Matches(LogText.ToString(), Regex.Escape("[" + category + "]")).Count;
        }

        [Fact]
        public void RawTrafficIsLoggedOnlyWhileToggledOnAndShortTransfersAlsoUnderSmall()
        {
            using (var pty = new PtyPair())
            using (var far = pty.OpenFar())
            {
                DeviceContainer dev = Create(pty, false);
                dev.Configurator.Open();
                ReceiveAtDevice(dev, far, Bytes(4));
                // Logging is off by default, so reading 4 bytes writes no RawRead line.
                Assert.Equal(0, Lines(DeviceLoggingDiagnosticCategories.RawRead));

                // Judging by the counts that follow, the first argument turns on read logging and
                // the second turns on write logging. The 4-byte read gives one RawRead line and
                // one RawReadSmall line, and the 2-byte write is not logged.
                dev.Configurator.ToggleThroughputLogging(true, false);
                ReceiveAtDevice(dev, far, Bytes(4));
                dev.Data.Write(Bytes(2), 0, 2);
                Assert.Equal(1, Lines(DeviceLoggingDiagnosticCategories.RawRead));
                Assert.Equal(1, Lines(DeviceLoggingDiagnosticCategories.RawReadSmall));
                Assert.Equal(0, Lines(DeviceLoggingDiagnosticCategories.RawWrite));
                // RawLogSmallSize + 1 bytes count as a read but are too long for the small
                // category, so RawRead rises to 2 while RawReadSmall stays at 1.
                ReceiveAtDevice(dev, far, Bytes(DeviceLoggingDiagnosticCategories.RawLogSmallSize + 1));
                Assert.Equal(2, Lines(DeviceLoggingDiagnosticCategories.RawRead));
                Assert.Equal(1, Lines(DeviceLoggingDiagnosticCategories.RawReadSmall));

                // With the flags swapped, the 2-byte write is logged in both write categories, and
                // the 4-byte read adds nothing.
                dev.Configurator.ToggleThroughputLogging(false, true);
                dev.Data.Write(Bytes(2), 0, 2);
                ReceiveAtDevice(dev, far, Bytes(4));
                Assert.Equal(1, Lines(DeviceLoggingDiagnosticCategories.RawWrite));
                Assert.Equal(1, Lines(DeviceLoggingDiagnosticCategories.RawWriteSmall));
                Assert.Equal(2, Lines(DeviceLoggingDiagnosticCategories.RawRead));
                dev.Data.Close();
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OpenOnAnOpenPortReopensOnlyTheObserverAndCloseClosesBoth(bool dedicatedThread)
        {
            using (var pty = new PtyPair())
            using (var far = pty.OpenFar())
            {
                DeviceContainer dev = Create(pty, dedicatedThread);
                Assert.True(dev.Configurator.Open());
                // A second Open on a port that is already open still succeeds, and the 5 bytes
                // after it arrive once, in order.
                Assert.True(dev.Configurator.Open());
                Assert.Equal(Bytes(5), ReceiveAtDevice(dev, far, Bytes(5)));

                dev.Data.Close();
                Assert.False(dev.Configurator.IsOpen);
                // An observer left reading would not start again: the bytes would not arrive.
                Assert.True(dev.Configurator.Open());
                // Different bytes from the first round, so stale data could not pass for data read
                // after reopening.
                Assert.Equal(Bytes(5, 1), ReceiveAtDevice(dev, far, Bytes(5, 1)));
                dev.Data.Close();
            }
        }
    }
}
