/*
 * Wraps a serial port as a DeviceContainer. Reads come from a memory buffer of bufferSize bytes,
 * writes go straight to the port, and closing the stream closes the port and then the observer. An
 * observer is given both the port and that buffer; a flag chooses between two observer types. The
 * configurator opens the port and then the observer, and switches byte logging through flags that
 * the stream's lambdas share.
 */
namespace Devices.Communication.PC.Devices.Serial
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using global::Common;
    using global::Common.Interfaces;
    using global::Devices.Common;
    using global::Devices.Common.Devices;
    using global::Devices.Common.Interfaces.Devices;
    using global::Devices.Communication.Devices;

    public static class SerialPortDevice
    {
        public const string COM_PORT_SETTING = "SerialPortDevice.ComPort";

        /// <summary>
        /// Builds the SerialPort from the name and baud rate and passes it on; the port is not
        /// opened here.
        /// </summary>
        public static DeviceContainer Create(string comPortName, int bufferSize, bool useDedicatedReadThread, Action<Exception> onError, ILog logger, int baudRate = 115200, IDeviceDetails deviceDetails = null)
        {
            return Create(new SerialPort(comPortName, baudRate), bufferSize, useDedicatedReadThread, onError, logger, deviceDetails);
        }

        public static DeviceContainer Create(SerialPort serialPort, int bufferSize, bool useDedicatedReadThread, Action<Exception> onError, ILog logger, IDeviceDetails deviceDetails = null)
        {
            // Both the stream lambdas and toggleLogging capture these locals, so the configurator
            // can turn logging on or off after the stream is built; both start off.
            var isLoggingReads = false;
            var isLoggingWrites = false;
			
            var readerStream = new TypewriterMemoryStream(bufferSize);

            Action<bool, bool> toggleLogging;
            SerialPortDeviceConfigurator config;
            ISerialObserver serialObserver;

            // Both observer types receive the same port and buffer.
            if (useDedicatedReadThread == false)
            {
                serialObserver = new SerialPortDeviceObserver(serialPort, readerStream, logger);
            }
            else
            {
                serialObserver = new SerialPortDeviceDedicatedThreadObserver(serialPort, readerStream, logger);
            }

            // When no details are passed, the observer keeps whatever Details it already has.
            if (deviceDetails != null)
                serialObserver.Details = deviceDetails;

            // Length, Seek and Read work on the buffer, but Write goes to the port and never
            // touches the buffer.
            var customStream = new LambdaStream
            {
                GetLengthOverride = () => readerStream.Length,
                ReadOverride = (b, o, c) =>
                    {
                        try
                        {
                            int length = readerStream.Read(b, o, c);

                            // Only the bytes actually read are logged, as hyphenated hex: three
                            // bytes 1, 2, 3 give "Rx(3): 01-02-03". A read at or under
                            // RawLogSmallSize is logged twice, once under the small category and
                            // once under the general one.
                            if (length > 0 && isLoggingReads)
                            {
                                string msg = "Rx(" + length + "): " + BitConverter.ToString(b, o, length);
                                if (length <= DeviceLoggingDiagnosticCategories.RawLogSmallSize)
                                    logger.Diag(DeviceLoggingDiagnosticCategories.RawReadSmall, msg);
                                logger.Diag(DeviceLoggingDiagnosticCategories.RawRead, msg);
                            }

                            return length;
                        }
                        catch (IOException e)
                        {
                            // The IOException becomes a zero-length read, so the caller sees no
                            // data instead of an exception.
                            logger.ExceptionReport(e, "Port was closed and a Read() was sent!");
                            return 0;
                        }
                    },
                WriteOverride = (b, o, c) =>
                    {
                        // Logging follows the write, so a write that throws is never logged.
                        serialPort.Write(b, o, c);

                        if (isLoggingWrites)
                        {
                            string msg = "Tx(" + c + "): " + BitConverter.ToString(b, o, c);
                            if (c <= DeviceLoggingDiagnosticCategories.RawLogSmallSize)
                                logger.Diag(DeviceLoggingDiagnosticCategories.RawWriteSmall, msg);
                            logger.Diag(DeviceLoggingDiagnosticCategories.RawWrite, msg);
                        }
                    },
                SeekOverride = readerStream.Seek,
                CloseCallback = () =>
                {
                    // The port closes before the observer.
                    serialPort.Close();
                    serialObserver.Close();
                }
            };

            toggleLogging = (isRead, isWrite) => { isLoggingReads = isRead; isLoggingWrites = isWrite; };
            config = new SerialPortDeviceConfigurator(serialPort, serialObserver, toggleLogging, onError, logger);
            return new DeviceContainer(customStream, serialObserver, config);
        }
    }

    /// <summary>
    /// Open returns false and calls onError only for UnauthorizedAccessException; any other
    /// exception from the port or the observer reaches the caller.
    /// </summary>
    class SerialPortDeviceConfigurator : IDeviceConfigurator
    {
        Action<bool, bool> ToggleLogging;
        Action<Exception> OnError;
        SerialPort Port;
        ILog Logger;
        ISerialObserver Observer;

        public SerialPortDeviceConfigurator(SerialPort serialPort, ISerialObserver observer, Action<bool, bool> toggleLogging, Action<Exception> onError, ILog logger)
        {
            ToggleLogging = toggleLogging;
            Port = serialPort;
            Logger = logger;
            OnError = onError;
            Observer = observer;
        }

        public bool IsOpen { get { return Port.IsOpen; } }

        public bool Open()
        {
            try
            {
                // Observer.Open runs on every successful call, even when the port was already
                // open.
                if (Port.IsOpen == false)
                    Port.Open();
                
                Observer.Open(Logger);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.ExceptionReport(e, "SerialPort.Open() threw UnauthorizedAccessException!");
                OnError(e);
                return false;
            }
        }

        public void ToggleThroughputLogging(bool enableReadLogging, bool enableWriteLogging)
        {
            ToggleLogging(enableReadLogging, enableWriteLogging);
        }

		/// <summary>
		/// The baud rate is fixed when the SerialPort is built, and SetBaud reports false.
		/// </summary>
		public bool CanChangeBaudRate { get { return false; } }

		public bool SetBaud(UInt32 baudRate)
		{
		    return false;
		}
    }

    /// <summary>
    /// Every property returns a constant, and IsSameDevice matches any other details.
    /// </summary>
    class SerialPortDeviceDetails : IDeviceDetails
    {
        public string PrettyName { get { return "Direct ComPort Device"; } }
        public string SerialNumber { get { return "987654321"; } }
        public string Location { get { return "spot1"; } }
        public string DeviceID { get { return "0"; } }
	
        public bool IsSameDevice(IDeviceDetails other)
        {
            return true;
        }

        public bool SupportedVIDPID() { return true; } // because the current SerialPortDevice doesn't filter
    }
}
