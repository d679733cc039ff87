/*
 * Runs USBCommunicator against one device: it lists devices, opens one, reads its info, writes the
 * file to the firmware area, reads the info again and closes. A serial match is tried before a
 * description match, and the same argument string is passed to every later call. An exception from
 * the info or write steps is printed and gives exit code 1, and the finally block still closes the
 * device.
 */
using System;
using System.IO;
using System.Linq;
using Edge.Common.Events.GeneralEvent;
using ProteusCommand;
using USBAssembly;

namespace UsbExample
{
    /// <summary>
    /// Lists the USB devices, opens the one given by serial number or description, asks for its
    /// info and writes a file to its firmware area, printing what the device answered.
    /// Usage: UsbExample.exe SERIAL-OR-DESCRIPTION FILE
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: UsbExample.exe SERIAL-OR-DESCRIPTION FILE");
                return 2;
            }
            string device = args[0];

            using (var usb = new USBCommunicator())
            {
                Console.WriteLine("{0} device(s)", usb.EnumDevices());
                foreach (var d in usb.Devices)
                {
                    Console.WriteLine("  serial {0}, description {1}", d.SerialNumber, d.Description);
                }

                // When the string is one device's serial and another's description, the serial
                // wins.
                bool bySerial = usb.Devices.Any(d => d.SerialNumber == device);
                if (!bySerial && !usb.Devices.Any(d => d.Description == device))
                {
                    Console.WriteLine("No device " + device);
                    return 1;
                }
                if (bySerial)
                {
                    usb.OpenUSBDeviceBySerialNumber(device);
                }
                else
                {
                    usb.OpenUSBDeviceByDescription(device);
                }

                try
                {
                    PrintInfo(usb, device);

                    byte[] data = File.ReadAllBytes(args[1]);
                    var write = new MiniAppCommands.Cmd_MA_WriteFlash(MiniAppCommands.FlashArea.Firmware, 0x6000u, data, true);
                    // Subscribed before the write so that events raised during IssueCommand are
                    // printed; the handler is never removed.
                    GeneralEvent.GeneralEventRaised += (sender, e) => Console.WriteLine("  progress {0} of {1} packets", e.EventData[0], e.EventData[1]);
                    int replies = usb.IssueCommand(device, write, 5000, 5000);
                    // ActualOverallChecksum stays 0 unless a data reply with byte 6 equal to 1
                    // carried the device's CRC, so equal values confirm what the device holds.
                    Console.WriteLine("Write flash: {0} bytes, {1} replies, checksum 0x{2:X8}, device computed 0x{3:X8}",
                        data.Length, replies, write.OverallChecksum, write.ActualOverallChecksum);

                    PrintInfo(usb, device);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed: " + e.Message);
                    return 1;
                }
                finally
                {
                    usb.CloseUSBDevice(device, 1000);
                }
            }
            return 0;
        }

        private static void PrintInfo(USBCommunicator usb, string device)
        {
            // A new command each call, because the info properties read the Response it keeps once
            // IssueCommand has parsed a reply.
            var info = new Cmd_GetInfo();
            usb.IssueCommand(device, info, 5000, 5000);
            Console.WriteLine("Info: serial number {0}, part {1}, level {2}, bootloader {3}, firmware {4}, calibration {5}, flags {6}",
                info.SerialNumber, info.PartNumber, info.ProgrammedLevel, info.BootloaderVersion,
                info.FirmwareVersion, info.CalibrationVersion, info.Flags);
        }
    }
}
