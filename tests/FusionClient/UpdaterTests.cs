/*
 * Drives the updater's forms end to end against the update server from the class fixture and a
 * device described by key=value setting lines. Each test opens its own device inside a using
 * block, runs the updater through UpdaterRun, and then checks what the run recorded: captions,
 * messages, status texts, results and log. It also checks the bytes written to the device's area
 * files and the server's state.json and log.txt. Serial numbers differ between tests because the
 * server is shared by the whole class and keeps update state per serial. Tests that build a form
 * directly open DeviceConnector first and close its instance before the device is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Common;
using EdgeDeviceLibrary;
using FusionClient.Forms;
using Tests.PrivoVik;
using Tests.Usb;
using Xunit;

namespace Tests.FusionClient
{
    public class UpdaterTests : IClassFixture<UpdateServerFixture>
    {
        readonly UpdateServerFixture Server;

        public UpdaterTests(UpdateServerFixture server)
        {
            Server = server;
        }

        /// <summary>
        /// Reads state.json on every access, so each assert sees what the server has recorded by
        /// that point.
        /// </summary>
        string State
        {
            get { return File.ReadAllText(Path.Combine(Server.DataFolder, "state.json")); }
        }

        [Fact]
        public void StartShowsTheDeviceFactsInTheStatusStrip()
        {
            // 4294967295 is uint.MaxValue, which the strip shows as "Serial Number: Not Set", and
            // level -1 shows as "Lvl: -".
            using (UpdaterRun.Device("part_number=PN-100", "level=-1", "serial_number=4294967295", "bootloader=2.1", "firmware=12.01", "calibration=5.01"))
            {
                // The connector has to be open before the form is built, and it is closed while
                // the device still exists.
                DeviceConnector.Open(new TextLog(new StringWriter()));
                using (var form = UpdaterRun.NewForm())
                {
                    var strip = UpdaterRun.Field<StatusStrip>(form, "statusStrip1");
                    // The strip items come in this order: model, level, bootloader, firmware,
                    // calibration, serial number.
                    Assert.Equal(new[] { "Model: PN-100", "Lvl: -", "BL: 2.1", "Firmware: 12.01", "Calibration: 5.01", "Serial Number: Not Set" },
                        strip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                }
                DeviceConnector.Instance().Close();
            }
        }

        [Fact]
        public void ACurrentDeviceGetsNoUpdates()
        {
            // Versions equal to the catalog's targets (firmware 1203, calibration 507) give only
            // the "No Updates" caption and leave Results null.
            using (UpdaterRun.Device("serial_number=6001", "firmware=12.03", "calibration=5.07"))
            {
                var run = UpdaterRun.Start();
                Assert.Equal(new[] { "No Updates" }, run.Captions);
                Assert.Null(run.Results);
            }
        }

        [Fact]
        public void AnOutOfDateDeviceGetsBothFilesWrittenAndIsCurrentAfterwards()
        {
            using (var device = UpdaterRun.Device("serial_number=6002", "firmware=12.01", "calibration=5.01"))
            {
                var run = UpdaterRun.Start();

                Assert.Equal(new[] { "Update Now?", "" }, run.Captions);
                // Results joins the two descriptions the server returns for the targets, each
                // under its heading and separated by blank lines.
                Assert.Equal("Firmware Description:\r\n\r\nFirmware 12.03: faster start-up\r\n\r\nCalibration Description:\r\n\r\nCalibration 5.07 for PN-100", run.Results);
                // Distinct is needed because the same status text is set again and again as
                // progress is reported.
                Assert.Equal(new[] { "Writing firmware", "Please wait...", "Writing calibration" }, run.Statuses.Distinct());
                var files = Path.Combine(Server.DataFolder, "files");
                // The firmware image lands at offset 0x6000 in the area file, so only the bytes
                // from there on are compared with the server's file.
                Assert.Equal(File.ReadAllBytes(Path.Combine(files, "firmware-1203.bin")), File.ReadAllBytes(device.AreaFile("firmware")).Skip(0x6000));
                Assert.Equal(File.ReadAllBytes(Path.Combine(files, "calibration-507.bin")), File.ReadAllBytes(device.AreaFile("calibration")));
                // The firmware write asked for a reset, and the reset was made.
                Assert.Equal("0", device.Setting("reset_necessary"));
                // The installation receipt sent after the writes is recorded by the server as a
                // success.
                Assert.Contains("\"Outcome\": \"Success\"", State);

                var connector = DeviceConnector.Open(new TextLog(new StringWriter()));
                // The query still carries the old versions, yet null comes back: after the
                // successful receipt the server treats serial 6002 as current.
                Assert.Null(connector.communicator.GetUpdateFirmwareAndCalibrationIDs("6002", "12.01", "5.01"));
                connector.Close();
            }
        }

        [Fact]
        public void ACancelledDownloadEndsTheUpdateAndIsReported()
        {
            using (var device = UpdaterRun.Device("serial_number=6003", "firmware=12.01", "calibration=5.01"))
            {
                // Removes any local copy left by an earlier test, so the firmware has to be
                // downloaded and the later check can show that the cancelled download left no
                // file.
                File.Delete(Path.Combine("Data", "firmware-1203.bin"));
                // Guards the handler so that Cancel is clicked only on the first progress event.
                bool pressed = false;
                // The callback runs for each form that is shown; only the update form is acted on.
                var run = UpdaterRun.Start(form =>
                {
                    var update = form as DoUpdateForm;
                    if (update == null)
                        return;
                    // Cancel is clicked, through the window's messages, while the firmware downloads.
                    var download = UpdaterRun.Field<FileTransferDownload>(update, "fileTransferDownload1");
                    download.ProgressChanged += (s, e) =>
                    {
                        if (pressed)
                            return;
                        pressed = true;
                        // Posts the click to the form's message queue instead of calling it from
                        // inside the progress handler.
                        update.BeginInvoke((MethodInvoker)(() => UpdaterRun.Field<Button>(update, "buttonCancel").PerformClick()));
                        // Holds the download in this handler until the cancel is pending, or for
                        // at most 5 seconds.
                        SpinWait.SpinUntil(() => download.CancellationPending, 5000);
                    };
                });

                Assert.Equal("Update Canceled by you.", run.Results);
                // Neither area file exists, so nothing was written to the device before the
                // cancel.
                Assert.False(File.Exists(device.AreaFile("firmware")));
                Assert.False(File.Exists(device.AreaFile("calibration")));
                Assert.False(File.Exists(Path.Combine("Data", "firmware-1203.bin")));
                Assert.Contains("\"Metadata\": \"Cancelled\"", State);
            }
        }

        [Fact]
        public void ABusyDeviceEndsInTheDemoModeMessage()
        {
            using (var device = UpdaterRun.Device("serial_number=6004", "firmware=12.01", "calibration=5.01"))
            {
                var run = UpdaterRun.Start(form =>
                {
                    // The device turns busy once the update is accepted.
                    if (form.Text == "Update Now?")
                        File.WriteAllText(device.DeviceFile, File.ReadAllText(device.DeviceFile).Replace("busy=0", "busy=1"));
                });

                // The device's busy error reaches the user as an ApplicationException about demo
                // mode, both in the last message box and in the log.
                Assert.Equal("Error", run.Captions.Last());
                Assert.StartsWith("The device may be in demo mode", run.Messages.Last());
                Assert.Contains("System.ApplicationException: The device may be in demo mode", run.Log);
            }
        }

        [Fact]
        public void ACommandTheDeviceDoesNotKnowEndsInItsMessage()
        {
            // The settings are restored after the writes, with a command this device does not know.
            using (UpdaterRun.Device("serial_number=6007", "firmware=12.01", "calibration=5.01", "make_stock_writer=1", "nak=0x14"))
            {
                // The nak setting makes the device refuse command 0x14, and that refusal surfaces
                // as the "unknown command" error.
                var run = UpdaterRun.Start();

                Assert.Equal("Error", run.Captions.Last());
                Assert.StartsWith("Command (0x14) is an unknown command.", run.Messages.Last());
                Assert.Contains("ProteusCmdException: Command (0x14) is an unknown command.", run.Log);
            }
        }

        [Fact]
        public void AFirmwareWriteTheDeviceRejectsEndsTheUpdate()
        {
            using (UpdaterRun.Device("serial_number=6005", "firmware=12.01", "calibration=5.01", "reject_packet=2"))
            {
                // The reject_packet setting makes the device reject a packet of the firmware write
                // until the retries run out.
                var run = UpdaterRun.Start();

                Assert.Equal("Error", run.Captions.Last());
                Assert.StartsWith("Unable to update firmware: Timed out...retried", run.Messages.Last());
                Assert.Contains("Unable to update firmware: Timed out...retried", run.Log);
                // The failure is also sent to the server, which appends it to log.txt.
                Assert.Contains("Unable to update firmware - ", File.ReadAllText(Path.Combine(Server.DataFolder, "log.txt")));
            }
        }
    }

    /// <summary>
    /// A server whose catalog gives the device's part number targets of ID zero.
    /// </summary>
    public class ZeroTargetServer : UpdateServerFixture
    {
        /// <summary>
        /// The prepare step rewrites catalog.json in the copied data folder before the server
        /// starts, so PN-100 gets targets of 0.
        /// </summary>
        public ZeroTargetServer() : base(data => File.WriteAllText(Path.Combine(data, "catalog.json"),
            "{\"Parts\":{\"PN-100\":{\"Firmware\":0,\"Calibration\":0}},\"Firmware\":{\"0\":{\"Version\":\"0\",\"File\":\"none\"}},\"Calibration\":{\"0\":{\"Version\":\"0\",\"File\":\"none\"}}}"))
        {
        }
    }

    public class ZeroTargetTests : IClassFixture<ZeroTargetServer>
    {
        /// <summary>
        /// Takes the fixture only so that xUnit starts this server for the class.
        /// </summary>
        public ZeroTargetTests(ZeroTargetServer server)
        {
        }

        [Fact]
        public void TargetsOfZeroRaiseTheWindowsException()
        {
            using (UpdaterRun.Device("serial_number=6006", "firmware=12.01", "calibration=5.01"))
            {
                DeviceConnector.Open(new TextLog(new StringWriter()));
                // Building the form throws a plain Exception whose message names the part number.
                var e = Assert.Throws<Exception>(() => UpdaterRun.NewForm());
                Assert.Equal("Current firmware and calibration id's are zero for this device - PN-100", e.Message);
                DeviceConnector.Instance().Close();
            }
        }
    }
}
