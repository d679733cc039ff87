/*
 * Tests the USB communicator and the command classes against the device that StandInDevice
 * provides. The device's setting lines choose its behaviour, such as busy, rejected packets, flash
 * faults or a command left unanswered. Each test creates its own StandInDevice in a using block,
 * which opens the device by serial number and removes its files afterwards. Issue returns what
 * IssueCommand returns: 1 for a single command and 1 + 21 for a 1000-byte flash write. Failures
 * come back as ProteusCmdException, as a plain Exception with a text message, or as a UsbException
 * around a timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Edge.Common.Events.GeneralEvent;
using Edge.Common.Math;
using ProteusCommand;
using SLSUSBNET;
using USBAssembly;
using Xunit;
using FlashArea = ProteusCommand.MiniAppCommands.FlashArea;
using WriteFlash = ProteusCommand.MiniAppCommands.Cmd_MA_WriteFlash;

namespace Tests.Usb
{
    public class UsbCommunicatorTests
    {
        private const string Serial = StandInDevice.Serial;
        private const string Description = "USB Device Stand-in";

        /// <summary>
        /// The i / 256 term shifts the pattern every 256 bytes: byte 0 is 0 and byte 256 is (1792 +
        /// 1) mod 256 = 1, so blocks don't repeat.
        /// </summary>
        private static byte[] Data(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        [Fact]
        public void ListsOpensByDescriptionAndClosesTheDevice()
        {
            using (var dev = new StandInDevice())
            {
                Assert.Equal(1u, dev.Usb.DeviceCount);
                Assert.Equal(1u, dev.Usb.EnumDevices());
                Assert.Equal(Serial, dev.Usb.Devices[0].SerialNumber);
                Assert.Equal(Description, dev.Usb.Devices[0].Description);

                // The same device can also be opened by description, and commands can then be
                // addressed by that description.
                Assert.True(dev.Usb.OpenUSBDeviceByDescription(Description));
                Assert.Equal(1, dev.Usb.IssueCommand(Description, new Cmd_GetInfo(), 5000, 5000));
                dev.Usb.CloseUSBDevice(Description, 1000);
                // After the close, a command to that description throws.
                Assert.Throws<Exception>(() => dev.Usb.IssueCommand(Description, new Cmd_GetInfo(), 5000, 5000));

                // Without the device file, enumeration finds no device.
                File.Delete(dev.DeviceFile);
                Assert.Equal(0u, dev.Usb.EnumDevices());
                Assert.Empty(dev.Usb.Devices);
            }
        }

        [Fact]
        public void ReadUSBPacketReadsTheReplyToAWrittenPacket()
        {
            using (var dev = new StandInDevice("serial_number=1234"))
            {
                dev.Usb.CancelIO(Serial);
                // A raw 64-byte packet is written; the reply holds the command code in byte 0 and
                // the serial as a UInt32 from byte 2, here 1234.
                Assert.Equal(64ul, dev.Usb.WriteFile(Serial, new Cmd_GetInfo().CommandPacket, 64, 1000));
                var reply = new byte[64];
                Assert.Equal(64u, dev.Usb.ReadUSBPacket(Serial, ref reply, 64, 1000));
                Assert.Equal((byte)CommandEnum.GetInfo, reply[0]);
                Assert.Equal(1234u, ByteArray.ToUInt32(reply, 2));
            }
        }

        [Fact]
        public void GetInfoReportsTheDevicesFacts()
        {
            using (var dev = new StandInDevice("level=3", "part_number=PN-7", "firmware=2.5.1", "force_update=1"))
            {
                var info = new Cmd_GetInfo();
                Assert.Equal(1, dev.Issue(info));
                Assert.True(info.Resp_Success);
                // No serial_number is given, so the default device file gives uint.MaxValue and
                // bootloader 1.0.0.
                Assert.Equal(uint.MaxValue, info.SerialNumber);
                Assert.Equal(3, info.ProgrammedLevel);
                Assert.Equal("PN-7", info.PartNumber);
                Assert.Equal("1.0.0", info.BootloaderVersion);
                Assert.Equal("2.5.1", info.FirmwareVersion);
                // force_update=1 adds ForceUpdate, and CanBeUpdated is set by default.
                Assert.Equal(DeviceFlags.ForceUpdate | DeviceFlags.CanBeUpdated, info.Flags);

                // The command's read and write events are closed: the next event takes the slot
                // of the one closed before the command.
                IntPtr before = SLSNETAPI.CreateEvent(IntPtr.Zero, false, false, null);
                SLSNETAPI.CloseHandle(before);
                dev.Issue(new Cmd_GetInfo());
                IntPtr after = SLSNETAPI.CreateEvent(IntPtr.Zero, false, false, null);
                SLSNETAPI.CloseHandle(after);
                Assert.Equal(before, after);
            }
        }

        [Fact]
        public void FlagEraseResetRestoreAndSkuCommandsChangeTheDevice()
        {
            // With settings empty, RestoreSettings answers without success.
            using (var dev = new StandInDevice("reset_necessary=1", "sku_changed=1", "settings="))
            {
                File.WriteAllBytes(dev.AreaFile("calibration"), new byte[8]);
                File.WriteAllBytes(dev.AreaFile("fpga"), new byte[8]);
                var restore = new BaseCommand(CommandEnum.RestoreSettings);
                // The flags end as exactly these two, which shows the next call cleared the
                // default CanBeUpdated.
                dev.Issue(new Cmd_SetFlag(DeviceFlags.MakeStockWriter | DeviceFlags.ProgrammingInterrupted, true));
                dev.Issue(new Cmd_SetFlag(DeviceFlags.CanBeUpdated, false));
                dev.Issue(new MiniAppCommands.Cmd_MA_EraseFlash(FlashArea.FPGA));
                dev.Issue(new BaseCommand(CommandEnum.ResetDevice));
                dev.Issue(new BaseCommand(CommandEnum.PrepareForSkuChange));
                dev.Issue(restore);

                var info = new Cmd_GetInfo();
                dev.Issue(info);
                Assert.Equal(DeviceFlags.MakeStockWriter | DeviceFlags.ProgrammingInterrupted, info.Flags);
                // After the erase and the other commands, neither area file is left.
                Assert.False(File.Exists(dev.AreaFile("calibration")) || File.Exists(dev.AreaFile("fpga")));
                Assert.False(restore.Resp_Success);
            }
        }

        [Fact]
        public void WriteFlashSendsEveryByteInEncryptedPacketsWithProgress()
        {
            using (var dev = new StandInDevice())
            {
                byte[] data = Data(1000);
                var write = new WriteFlash(FlashArea.Firmware, 0x6000u, data, true);
                var progress = new List<string>();
                // Each progress event is recorded as its data joined with "/", here packets sent
                // over the total.
                EventHandler<GeneralEventArgs> onProgress = (s, e) => progress.Add(string.Join("/", e.EventData));
                GeneralEvent.GeneralEventRaised += onProgress;
                try
                {
                    // GeneralEventRaised is a static event, so the handler is removed in finally
                    // to keep it from outliving the test.
                    Assert.Equal(1 + 21, dev.Issue(write));
                }
                finally
                {
                    GeneralEvent.GeneralEventRaised -= onProgress;
                }

                Assert.Equal(data, File.ReadAllBytes(dev.AreaFile("firmware")).Skip(0x6000));
                Assert.Equal(write.OverallChecksum, write.ActualOverallChecksum);
                // Progress is raised every 6 packets out of 21, at 6, 12 and 18, and not at the
                // last packet.
                Assert.Equal(new[] { "6/21", "12/21", "18/21" }, progress);
                // A firmware write marks the device as needing a reset.
                Assert.Equal("1", dev.Setting("reset_necessary"));
            }
        }

        [Fact]
        public void UnknownCommandIsAnInvalidCommand()
        {
            using (var dev = new StandInDevice())
            {
                // 0x7F is outside the commands the device knows, so the error is INVALID_COMMAND
                // in the COMMAND category.
                var e = Assert.Throws<ProteusCmdException>(() => dev.Issue(new BaseCommand((CommandEnum)0x7F)));
                Assert.Equal(ProteusCmdError.INVALID_COMMAND, e.Error);
                Assert.Equal(ProteusCmdErrorCategory.COMMAND, e.Category);
            }
        }

        [Fact]
        public void BusyDeviceGivesTheErrorThatDoUpdateFormCatches()
        {
            using (var dev = new StandInDevice("busy=1"))
            {
                var e = Assert.Throws<ProteusCmdException>(() => dev.Issue(new Cmd_GetInfo()));
                // A busy device fails even GetInfo with USB_NOT_AVAILABLE in the COMMAND category.
                Assert.True(e.Category == ProteusCmdErrorCategory.COMMAND && e.Error == ProteusCmdError.USB_NOT_AVAILABLE);
            }
        }

        [Fact]
        public void PacketRejectedFiveTimesEndsInTheAbort()
        {
            using (var dev = new StandInDevice("reject_packet=3"))
            {
                var e = Assert.Throws<Exception>(() => dev.Issue(new WriteFlash(FlashArea.Calibration, 0u, Data(500), true)));
                // The rejected packet is resent 5 times, then the write is aborted, and the
                // message reports both the packet number and the abort.
                Assert.Equal("Timed out...retried sending command 5 times with no success on PacketNumber 3\r\n\r\nAbort Succeeded", e.Message);
            }
        }

        [Fact]
        public void ChecksumMismatchIsReportedAndForTheFpgaItsLength()
        {
            using (var dev = new StandInDevice("flash_fault=1"))
            {
                var e = Assert.Throws<Exception>(() => dev.Issue(new WriteFlash(FlashArea.Firmware, 0x6000u, Data(100), true)));
                // With flash_fault set, the device's checksum differs from the write's, and the
                // message starts with the checksum in hex.
                Assert.StartsWith("Flash Checksum (0x", e.Message);
            }
            using (var dev = new StandInDevice())
            {
                var e = Assert.Throws<Exception>(() => dev.Issue(new WriteFlash(FlashArea.FPGA, 0u, Data(100), false)));
                // An FPGA write of 100 bytes is refused for its length.
                Assert.Equal("Incorrect FPGA length", e.Message);
            }
        }

        [Fact]
        public void ReadTimeOutOnACommandWithoutRecoveryIsAUsbException()
        {
            using (var dev = new StandInDevice("silent=0x10"))
            {
                // The silent setting leaves Cmd_GetInfo without a reply; after a 300 ms read
                // timeout the UsbTimeoutException comes wrapped in a UsbException.
                var e = Assert.Throws<UsbException>(() => dev.Issue(new Cmd_GetInfo(), 300));
                Assert.IsType<UsbTimeoutException>(e.InnerException);
            }
        }
    }
}
