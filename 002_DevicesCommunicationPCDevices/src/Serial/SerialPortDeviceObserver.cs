namespace Devices.Communication.PC.Devices.Serial
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using global::Common;
    using global::Common.Interfaces;
    using global::Devices.Common.Interfaces.Devices;
    using global::Devices.Communication.Devices;

    /// <summary>
    /// What both serial observers share: bytes read from the port go into the buffer, then
    /// DataAvailable is raised. Each read waits at most ReadWaitMilliseconds, so reading stops
    /// soon after Close.
    /// </summary>
    abstract class SerialPortObserverBase : ISerialObserver
    {
        protected const int ReadWaitMilliseconds = 200;
        private const int ReadSize = 4096;
        protected readonly SerialPort Port;
        private readonly TypewriterMemoryStream Buffer;
        private readonly object Sync = new object();
        private ILog Logger;
        // The current reading's own read buffer; null while the observer is closed. A reading whose
        // buffer is no longer Session stops.
        private byte[] Session;

        public IDeviceDetails Details { get; set; }

        public event DataAvailableDelegate DataAvailable;

        protected SerialPortObserverBase(SerialPort port, TypewriterMemoryStream buffer, ILog logger)
        {
            Port = port;
            Buffer = buffer;
            Logger = logger;
        }

        /// <summary>
        /// Starts reading the (open) port, unless the observer reads already.
        /// </summary>
        public void Open(ILog logger)
        {
            lock (Sync)
            {
                Logger = logger;
                if (Session != null) return;
                Session = new byte[ReadSize];
                Port.ReadTimeout = ReadWaitMilliseconds;
                StartReading(Session);
            }
        }

        public virtual void Close()
        {
            lock (Sync) Session = null;
        }

        protected abstract void StartReading(byte[] session);

        /// <summary>
        /// Runs one read into session; returns whether that reading goes on.
        /// </summary>
        protected bool Deliver(byte[] session, Func<int> read)
        {
            try
            {
                int n = read();
                if (n > 0)
                {
                    Buffer.Write(session, 0, n);
                    var handler = DataAvailable;
                    if (handler != null) handler();
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception e)
            {
                lock (Sync)
                {
                    if (Session != session) return false;
                    Session = null;
                }
                if (Port.IsOpen) Logger.ExceptionReport(e, "Reading the serial port failed");
                return false;
            }
            return Session == session;
        }
    }

    /// <summary>
    /// Reads the port with asynchronous reads, each started when the last one ends, and no thread
    /// of its own. (SerialPort.DataReceived is never raised under Mono.)
    /// </summary>
    class SerialPortDeviceObserver : SerialPortObserverBase
    {
        public SerialPortDeviceObserver(SerialPort port, TypewriterMemoryStream buffer, ILog logger) : base(port, buffer, logger)
        {
        }

        protected override void StartReading(byte[] session)
        {
            // A reopened port has a new BaseStream: a read ends on the stream that began it.
            var stream = Port.BaseStream;
            // Deliver here only catches a BeginRead that fails; the bytes come to the callback.
            Deliver(session, () =>
            {
                stream.BeginRead(session, 0, session.Length, ar =>
                {
                    if (Deliver(session, () => stream.EndRead(ar)))
                        StartReading(session);
                }, null);
                return 0;
            });
        }
    }

    /// <summary>
    /// Reads the port on a thread of its own.
    /// </summary>
    class SerialPortDeviceDedicatedThreadObserver : SerialPortObserverBase
    {
        private Thread ReadThread;

        public SerialPortDeviceDedicatedThreadObserver(SerialPort port, TypewriterMemoryStream buffer, ILog logger) : base(port, buffer, logger)
        {
        }

        protected override void StartReading(byte[] session)
        {
            var stream = Port.BaseStream;
            ReadThread = new Thread(() =>
            {
                while (Deliver(session, () => stream.Read(session, 0, session.Length)))
                {
                }
            }) { IsBackground = true, Name = "SerialPortDeviceReader" };
            ReadThread.Start();
        }

        /// <summary>
        /// Stops reading and waits for the read thread to end.
        /// </summary>
        public override void Close()
        {
            base.Close();
            var thread = ReadThread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
