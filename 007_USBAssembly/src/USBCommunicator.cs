/*
 * Talks to USB devices through the SLSNETAPI library. It lists devices by index, opens them by
 * serial number or description, and keeps each open handle in a table under the same string.
 * IssueCommand writes a command packet and reads 64-byte responses until the command's parser
 * stops reporting RESPONSE_MISSING. It then hands any packet data to IssueCommandPacket, which
 * splits, checksums, optionally encrypts and sends it with retries and progress events. Every
 * library call takes the static lock `locker`, so calls from all instances run one at a time, and
 * reads and writes use overlapped I/O with a per-call event and timeout. A second path runs reads
 * and writes on worker threads that share ReadWriteData with the caller through auto-reset events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Edge.Common.Events.GeneralEvent;
using Edge.Common.Math;
using ProteusCommand;
using SLSUSBNET;
using ResponseParseResults = ProteusCommand.ResponseParseResults;

namespace USBAssembly
{
    public class USBCommunicator : IDisposable
    {
        #region Constants

        /// <summary>
        /// Both defaults are 60000 ms. They are used by IssueCommand(serial, cmd) for the write and
        /// both read timeouts, and by the read and write worker threads.
        /// </summary>
        private const int _defaultTimeoutMillisecondsWrite = 60000; //1 Minute
        private const int _defaultTimeoutMillisecondsRead = 60000; //1 Minute

        /// <summary>
        /// These are the Win32 values for overlapped I/O. ERROR_IO_PENDING from the last error
        /// means the request was queued. The WAIT_* values are the results of WaitForSingleObject
        /// on the request's event.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;
        private const int WAIT_OBJECT_0 = 0;
        private const int WAIT_ABANDONED = 0x80;
        private const int WAIT_TIMEOUT = 0x102;
        /// <summary>
        /// CreateFile access and creation values passed to SLS_W32_CreateFile. FILE_FLAG_OVERLAPPED
        /// is OR-ed into the flags only when an open asks for overlapped mode.
        /// </summary>
        private const int FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int GENERIC_READ = unchecked((int)0x80000000);
        private const int GENERIC_WRITE = 0x40000000;
        private const int OPEN_EXISTING = 3;
        /// <summary>
        /// Size of every response buffer read by IssueCommand and IssueCommandPacket, and of the
        /// recovery packet built by AttemptTimeoutRecovery.
        /// </summary>
        private const int MAXPACKETSIZE = 64;

        #endregion Constants

        #region Members

        /// <summary>
        /// Filled by EnumDevices with one entry per index whose serial number and description could
        /// both be read.
        /// </summary>
        private List<USBDeviceEnum> _devices = new List<USBDeviceEnum>();
        /// <summary>
        /// Maps the exact string a device was opened with (serial number or description) to its
        /// boxed int handle. StringToHandle reads it, CloseUSBDevice removes an entry, and Dispose
        /// closes every handle still in it.
        /// </summary>
        private Hashtable _htDevices = new Hashtable();
        private string _selectedSerialOrDescription = string.Empty;
        /// <summary>
        /// A worker thread sets this in its finally block on every loop pass, including a 30-second
        /// wait that timed out. ReadFileThreaded and WriteFileThreaded wait on it after resetting
        /// it.
        /// </summary>
        private EventWaitHandle _primaryWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Each of these three auto-reset events wakes one worker: one Set releases a single
        /// WaitOne and then clears itself.
        /// </summary>
        private EventWaitHandle _readWaitHandle = new AutoResetEvent(false);
        private EventWaitHandle _writeWaitHandle = new AutoResetEvent(false);
        private EventWaitHandle _closeWaitHandle = new AutoResetEvent(false); 
        /// <summary>
        /// Guards assignment of the Logger property. The logging blocks in this class take it too,
        /// so a writer is not swapped while a line is written.
        /// </summary>
        private readonly object loggerSyncRoot = new object();
        /// <summary>
        /// Guards _requestTerminate and the getters of the shared data objects. It is separate from
        /// `locker`, so the worker flag can be read while a device call holds `locker`.
        /// </summary>
        private object _syncObject = new object();
        /// <summary>
        /// One instance for reads and one for writes. Each is reused for every threaded request:
        /// the caller fills it, and the worker writes its results back into it.
        /// </summary>
        private ReadWriteData _readData = new ReadWriteData();
        private ReadWriteData _writeData = new ReadWriteData();
        /// <summary>
        /// Handle and exception slot read and written by CloseUSBDeviceThread.
        /// </summary>
        private CloseUSBData _closeData = new CloseUSBData();
        private TextWriter logger;

        private Thread _readThread = null;
        private Thread _writeThread = null;
        private Thread _closeThread = null;
        /// <summary>
        /// Set by CloseThreads. Each worker checks it after every wait and leaves its loop when it
        /// is true.
        /// </summary>
        private bool _requestTerminate = false;

        /// <summary>
        /// Static, so it serializes device calls across every USBCommunicator instance. The
        /// overlapped read and write hold it for their whole call, including the wait of up to the
        /// timeout. Monitor locks are re-entrant, so the Open methods can call DeviceCount while
        /// already holding it.
        /// </summary>
        private static object locker = new object();

        #endregion Members

        #region Properties

        /// <summary>
        /// Optional log writer; when it is null, nothing is logged. Writes in this class check for
        /// null under loggerSyncRoot before each WriteLine.
        /// </summary>
        public TextWriter Logger
        {
            get 
            {
                return logger; 
            }
            set 
            {
                lock (loggerSyncRoot)
                {
                    logger = value;
                }
            }
        }

        /// <summary>
        /// Flag read by the worker loops and set by CloseThreads. Reads and writes go through
        /// _syncObject.
        /// </summary>
        private bool RequestTerminate
        {
            get
            {
                lock (_syncObject)
                {
                    return _requestTerminate;
                }
            }

            set
            {
                lock (_syncObject)
                {
                    _requestTerminate = value;
                }
            }
        }

        /// <summary>
        /// These getters always return the same object. The lock covers only reading the field, and
        /// the object's own members do their own locking.
        /// </summary>
        private ReadWriteData ReadData
        {
            get
            {
                lock (_syncObject)
                {
                    return _readData;
                }
            }
        }

        private ReadWriteData WriteData
        {
            get
            {
                lock (_syncObject)
                {
                    return _writeData;
                }
            }
        }

        private CloseUSBData CloseData
        {
            get
            {
                lock (_syncObject)
                {
                    return _closeData;
                }
            }
        }

        /// <summary>
        /// Returns a copy of the list built by the last EnumDevices call, so callers cannot change
        /// _devices.
        /// </summary>
        public USBDeviceEnum[] Devices
        {
            get { return _devices.ToArray(); }
        }

        /// <summary>
        /// Asks the library for the number of attached devices. Any failure gives 0 rather than an
        /// exception.
        /// </summary>
        public uint DeviceCount
        {
            get
            {
                // The count comes back as 4 bytes in Numberdevices. NullString is a 64-byte buffer
                // for the library's second argument, which this query does not read back.
                byte[] Numberdevices = new byte[4];
                byte[] NullString = new byte[64];

                lock (locker)
                {
                    try
                    {                        
                        // SLS_LIST_NUMBER_ONLY asks for the device count, written into
                        // Numberdevices.
                        int Flags = SLSNETAPI.SLS_LIST_NUMBER_ONLY;   

                        int srv = SLSNETAPI.SLS_ListDevices(Numberdevices, NullString, Flags);

                        // The code must be a defined Device_State and be 0. A defined code other
                        // than 0 returns 0, an undefined code returns 0, and a thrown exception
                        // returns 0 from the catch.
                        if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), srv))
                        {
                            if (srv != 0)
                            {
                                return 0;
                            }

                            // Converts the 4 bytes written by the library into the count, read
                            // from offset 0.
                            return ByteArray.ToUInt32(Numberdevices, 0);
                        }

                        return 0;
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Creates no device state. Devices are found with EnumDevices and must be opened before
        /// any read, write or command, because every I/O path resolves its handle through the
        /// open-device table.
        /// </summary>
        public USBCommunicator() { }

        #endregion Constructors

        #region Interface

        /// <summary>
        /// Stops the worker threads before closing device handles and wait handles. Doing so keeps
        /// a worker from waking on a closed event or using a closed handle.
        /// </summary>
        public void Dispose()
        {
            CloseThreads();

            // The devices left open and the wait handles end with the communicator.
            lock (locker)
            {
                // The values are boxed ints, so the foreach casts each one back. Every handle is
                // closed under `locker`, and the table is then emptied.
                foreach (int handle in _htDevices.Values)
                {
                    SLSNETAPI.SLS_W32_CloseHandle(handle);
                }
                _htDevices.Clear();
            }
            _primaryWaitHandle.Close();
            _readWaitHandle.Close();
            _writeWaitHandle.Close();
            _closeWaitHandle.Close();

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the terminate flag first, then signals each live worker. The signal makes the
        /// worker's WaitOne return at once, so it sees the flag and breaks instead of waiting up to
        /// 30 s. Each worker then gets 1000 ms to finish and is aborted if it is still running.
        /// </summary>
        private void CloseThreads()
        {
            RequestTerminate = true;
            if (_readThread != null && _readThread.IsAlive)
            {
                _readWaitHandle.Set();
            }
            if (_writeThread != null && _writeThread.IsAlive)
            {
                _writeWaitHandle.Set();
            }
            if (_closeThread != null && _closeThread.IsAlive)
            {
                _closeWaitHandle.Set();
            }

            // The joins come after all the signals, so the three workers wind down at the same
            // time rather than one after another.
            if (_readThread != null && _readThread.IsAlive)
            {
                if (!_readThread.Join(1000))
                {
                    _readThread.Abort();
                }
            }
            if (_writeThread != null && _writeThread.IsAlive)
            {
                if (!_writeThread.Join(1000))
                {
                    _writeThread.Abort();
                }
            }
            if (_closeThread != null && _closeThread.IsAlive)
            {
                if (!_closeThread.Join(1000))
                {
                    _closeThread.Abort();
                }
            }
        }


        /// <summary>
        /// Worker loop for threaded reads. It waits up to 30 s for a request. When signalled, it
        /// reads ReadData.BufferSize bytes from ReadData.DeviceHandle with the 60 s default timeout
        /// and stores the bytes and count. It sets ExceptionString to null only when the full size
        /// arrived. For example, 10 of 64 bytes gives "ReadThread mismatch: invalid length 10 of
        /// 64". The finally block releases the waiting caller.
        /// </summary>
        private void ReadThreadMethod()
        {
            while (RequestTerminate == false)
            {
                try
                {
                    if (_readWaitHandle.WaitOne(30000, false))
                    {
                        // A signal sent by CloseThreads lands here, and the loop ends without
                        // touching the device.
                        if (RequestTerminate) break;

                        var data = ReadData;
                        var buffer = new byte[data.BufferSize];
                        int deviceHandle = data.DeviceHandle;
                        uint bufferSize = data.BufferSize;
                        int bytesRead = ReadFileOverlapped(deviceHandle, ref buffer, bufferSize, _defaultTimeoutMillisecondsRead);
                        // ReadFileOverlapped always hands back an array of exactly bufferSize
                        // bytes, and InitializeBuffer sized the shared buffer to the same value,
                        // so the copy fits.
                        data.SetBufferData(buffer);
                        data.BytesReadOrWritten = (ulong)bytesRead;
                        if (bytesRead == bufferSize)
                        {
                            data.ExceptionString = null;
                        }
                        else
                        {
                            data.ExceptionString = "ReadThread mismatch: invalid length " + bytesRead + " of " + bufferSize;
                        }
                    }
                    else
                    {
                        if (RequestTerminate) break;
                    }
                }
                catch (ThreadAbortException)
                {
                    // The runtime raises a ThreadAbortException again at the end of its catch
                    // block, so the message is recorded, the finally signals the caller, and the
                    // thread ends.
                    Trace.Write("*** ReadThread aborted");
                    ReadData.ExceptionString = "ReadThread aborted";
                }
                catch (Exception e)
                {
                    ReadData.ExceptionString = e.Message;
                }
                finally
                {
                    _primaryWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Worker loop for threaded writes. It mirrors the read loop, but the write resolves its
        /// handle again from SerialNumberOrDescription through the table. It records the count,
        /// clears ExceptionString on a full write and sets a mismatch message otherwise.
        /// </summary>
        private void WriteThreadMethod()
        {
            while (RequestTerminate == false)
            {
                try
                {
                    if (_writeWaitHandle.WaitOne(30000, false))
                    {
                        if (RequestTerminate) break;

                        var data = WriteData;
                        var buffer = data.Buffer;
                        int deviceHandle = data.DeviceHandle;
                        uint bufferSize = data.BufferSize;
                        int bytesWritten = WriteFileOverlapped(data.SerialNumberOrDescription, buffer, bufferSize, _defaultTimeoutMillisecondsWrite);
                        data.BytesReadOrWritten = (ulong)bytesWritten;
                        if (data.BytesReadOrWritten == bufferSize)
                        {
                            data.ExceptionString = null;
                        }
                        else
                        {
                            data.ExceptionString = "WriteThread mismatch: invalid length " + bytesWritten + " of " + bufferSize;
                        }
                    }
                    else
                    {
                        if (RequestTerminate) break;
                    }
                }
                catch (ThreadAbortException)
                {
                    WriteData.ExceptionString = "WriteThread aborted";
                }
                catch (Exception e)
                {
                    // After any other failure, stale input is drained one byte at a time with a
                    // 300 ms timeout until a read returns 0 or throws. A timeout throws
                    // UsbTimeoutException, which the empty catch absorbs. Each drained byte is
                    // traced as a dot.
                    WriteData.ExceptionString = e.Message;


                    try
                    {
                        byte[] tmp = new byte[1];
                        while (ReadFileOverlapped(WriteData.DeviceHandle, ref tmp, 1, 300) > 0)
                            Trace.Write(".");
                        Trace.WriteLine(".");
                    }
                    catch { }
                }
                finally
                {
                    // Runs on every pass, so a caller blocked in WriteFileThreaded is released
                    // even when the write threw.
                    _primaryWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Enumerate all connected USB devices
        /// </summary>
        public uint EnumDevices()
        {
            uint uiNumberConnectedDevices = DeviceCount;
            _devices.Clear();

            if (uiNumberConnectedDevices > 0)
            {
                for (uint i = 0; i < uiNumberConnectedDevices; i++)
                {
                    try
                    {
                        // Both lookups run for each index. An exception from either one skips the
                        // index, because the entry is added only after both return.
                        _devices.Add(new USBDeviceEnum(DeviceSerialNumber(i), DeviceDescription(i)));
                    }
                    catch (UsbException e)
                    {
                        Trace.WriteLine(e.Message);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error finding device: " + ex.Message);
                    }
                }
            }

            return (uint)_devices.Count;
        }

        /// <summary>
        /// Overlapped mode is the default, which the overlapped read and write paths need.
        /// </summary>
        public bool OpenUSBDeviceBySerialNumber(string sDeviceSerial) { return OpenUSBDeviceBySerialNumber(sDeviceSerial, true); }

        /// <summary>
        /// Opens a device by serial number under `locker` and records the handle under
        /// sDeviceSerial. Returns true only when the library returns a valid handle. Exceptions are
        /// traced and give false.
        /// </summary>
        public bool OpenUSBDeviceBySerialNumber(string sDeviceSerial, bool overlapped)
        {
            bool bIsSuccess = false;

            try
            {
                lock (locker)
                {
                    uint uiNumberConnectedDevices = DeviceCount;

                    int Flag = 0x81;

                    // The overlapped read and write methods pass an OVERLAPPED and wait on its
                    // event. The Direct methods pass none, which fits a handle opened with
                    // overlapped false.
                    if (overlapped) Flag |= FILE_FLAG_OVERLAPPED;

                    byte[] Serial_Number = new byte[64];
                    // The serial string is written into a fixed 64-byte buffer, which is passed to
                    // SLS_W32_CreateFile as the device name.
                    ByteArray.FromString(sDeviceSerial, ref Serial_Number);
                    
                    int iDeviceHandle = SLSNETAPI.SLS_W32_CreateFile(
                    Serial_Number,
                    GENERIC_WRITE | GENERIC_READ,
                    0,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    Flag,
                    0);

                    // A failed open, INVALID_HANDLE_VALUE, is not stored, and the method returns false.
                    if (iDeviceHandle != SLSNETAPI.INVALID_HANDLE_VALUE) _htDevices[sDeviceSerial] = iDeviceHandle;
                    // A later successful open with the same string replaces the earlier table
                    // entry for that key.
                    bIsSuccess = iDeviceHandle != SLSNETAPI.INVALID_HANDLE_VALUE;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(" >> Exception: " + ex.Message);
            }

            return bIsSuccess;
        }

        public bool OpenUSBDeviceByDescription(string sDescription) { return OpenUSBDeviceByDescription(sDescription, true); }

        /// <summary>
        /// Same as the serial-number open, but the key and device name are the description. Any
        /// exception is swallowed without tracing, and the method returns false.
        /// </summary>
        public bool OpenUSBDeviceByDescription(string sDescription, bool overlapped)
        {
            bool bIsSuccess = false;

            try
            {
                lock (locker)
                {
                    int iDeviceHandle = SLSNETAPI.INVALID_HANDLE_VALUE;

                    uint uiNumberConnectedDevices = DeviceCount;

                    byte[] Device_Description = new byte[64];
                    ByteArray.FromString(sDescription, ref Device_Description);
                    
                    int Flag = 0x81;

                    if (overlapped) Flag |= FILE_FLAG_OVERLAPPED;

                    iDeviceHandle = SLSNETAPI.SLS_W32_CreateFile(
                    Device_Description,
                    GENERIC_WRITE | GENERIC_READ,
                    0,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    Flag,
                    0);      

                    // The table key is the description exactly as passed, so later calls must use
                    // the identical string.
                    if (iDeviceHandle != SLSNETAPI.INVALID_HANDLE_VALUE) _htDevices[sDescription] = iDeviceHandle;
                    bIsSuccess = iDeviceHandle != SLSNETAPI.INVALID_HANDLE_VALUE;
                }
            }
            catch {}

            return bIsSuccess;
        }

        /// <summary>
        /// Looks up the handle for a key in the open-device table. The Hashtable indexer returns
        /// null for a missing key, which becomes a plain Exception naming the key. Virtual, so a
        /// subclass can supply handles another way.
        /// </summary>
        protected virtual int StringToHandle(string sSerialNumberOrDescription)
        {
            object handle = _htDevices[sSerialNumberOrDescription];
            if (handle == null)
            {
                throw new Exception("Invalid serial number or description: " + sSerialNumberOrDescription);
            }

            return (int)handle;
        }

        /// <summary>
        /// Resolves the key and does one overlapped read. The int byte count is cast to uint.
        /// </summary>
        private uint ReadFileWithWakeUp(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize, int timeoutMilliseconds)
        {
            return (uint)ReadFileOverlapped(StringToHandle(serialNumberOrDescription), ref buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Identical to ReadFileWithWakeUp: a key lookup followed by one overlapped read.
        /// </summary>
        private uint ReadFile(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize, int timeoutMilliseconds)
        {
            return (uint)ReadFileOverlapped(StringToHandle(serialNumberOrDescription), ref buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Runs one read on the read worker and blocks until it finishes. The shared ReadData must
        /// be completely filled before the worker is signalled, because the worker reads it as soon
        /// as it wakes.
        /// </summary>
        private uint ReadFileThreaded(string serialNumberOrDescription, ref byte[] buffer, uint bufferSize)
        {
            StartReadThread();

            var data = ReadData;
            data.ExceptionString = null;
            data.BytesReadOrWritten = 0;
            data.SerialNumberOrDescription = serialNumberOrDescription;
            data.DeviceHandle = StringToHandle(serialNumberOrDescription);
            data.InitializeBuffer(bufferSize);
            
            // Clears a signal left by an earlier worker pass before the new request is signalled.
            _primaryWaitHandle.Reset();
            _readWaitHandle.Set();

            // Waits with no timeout. It returns when the worker's finally block sets the event.
            _primaryWaitHandle.WaitOne();
            // Buffer returns a clone, so the caller's array is separate from the shared one.
            buffer = data.Buffer;
            if (!String.IsNullOrEmpty(data.ExceptionString))
            {
                throw new Exception(data.ExceptionString);
            }

            return (uint)data.BytesReadOrWritten;
        }

        /// <summary>
        /// Starts a read worker only if none is alive. The request event is reset first so an old
        /// Set cannot start a read before the caller fills ReadData.
        /// </summary>
        private void StartReadThread()
        {
            if (_readThread == null || !_readThread.IsAlive)
            {
                _readWaitHandle.Reset();
                _readThread = new Thread(ReadThreadMethod);
                _readThread.Priority = ThreadPriority.AboveNormal; 
                _readThread.Start();
            }
        }

        /// <summary>
        /// Does one read under `locker` into a fresh bufferSize array with its own event. A read
        /// that completes at once reports its count directly. A pending read is waited on up to the
        /// timeout. On signal, GetOverlappedResult adds the transferred bytes or raises
        /// UsbException; a timeout cancels the request and raises UsbTimeoutException. A short read
        /// is only traced, and the count is returned for the caller to check.
        /// </summary>
        private int ReadFileOverlapped(int deviceHandle, ref byte[] buffer, uint bufferSize, int timeoutMilliseconds)
        {
            lock (locker)
            {
                int lpNumberOfBytesRead = 0;

                byte[] lpBuffer = new byte[bufferSize];

                SLSNETAPI.OVERLAPPED overlapped = new SLSNETAPI.OVERLAPPED();

                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                overlapped.hEvent = SLSNETAPI.CreateEvent(IntPtr.Zero, false, false, null);

                try
                {
                    if (!SLSNETAPI.SLS_W32_ReadFile(deviceHandle, lpBuffer, (int)bufferSize, ref lpNumberOfBytesRead, ref overlapped))
                    {
                        // The last error is read straight after the failing call, before another
                        // call can change it.
                        int status = Marshal.GetLastWin32Error();

                        if (status == ERROR_IO_PENDING)
                        {
                            int waitResult = SLSNETAPI.WaitForSingleObject(overlapped.hEvent, (uint)timeoutMilliseconds);

                            switch (waitResult)
                            {
                                case WAIT_ABANDONED:
                                    throw new UsbException("ReadFile abandoned");
                                case WAIT_OBJECT_0:

                                    // The final argument true makes GetOverlappedResult wait for
                                    // completion. The event has already fired, so it returns right
                                    // away.
                                    int bytesRead = 0;

                                    // Got result; check status
                                    if (SLSNETAPI.SLS_W32_GetOverlappedResult(deviceHandle, ref overlapped, ref bytesRead, true))
                                    {
                                        // Done!!
                                        lpNumberOfBytesRead += bytesRead;
                                    }
                                    else
                                    {
                                        int iStatus = Marshal.GetLastWin32Error();

                                        string sStatusMessage = null;
                                        if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), iStatus))
                                        {
                                            // A code that is a defined Device_State is shown by
                                            // its enum name; any other code is shown in hex.
                                            sStatusMessage = "SLS_W32_GetOverlappedResult Read Failed - DeviceStatus: " + ((SLSNETAPI.Device_State)iStatus);
                                        }
                                        else
                                        {
                                            sStatusMessage = "SLS_W32_GetOverlappedResult Read Failed - Error: 0x" + iStatus.ToString("X");
                                        }

                                        throw new UsbException(sStatusMessage);

                                    }

                                    break;

                                case WAIT_TIMEOUT:
                                    // The read is cancelled and waited for, so it cannot end
                                    // later in this call's OVERLAPPED and buffer.
                                    SLSNETAPI.SLS_W32_CancelIo(deviceHandle);
                                    int cancelledBytes = 0;
                                    SLSNETAPI.SLS_W32_GetOverlappedResult(deviceHandle, ref overlapped, ref cancelledBytes, true);
                                    throw new UsbTimeoutException("Read timeout");
                                // Any other wait result leaves the switch and falls through to
                                // return the count held so far.
                                default:

                                    break;
                            }
                        }
                        else if(status != 0)
                        {
                            Trace.WriteLine("ReadFile error: " + ((uint)status).ToString("X2"));
                            throw new UsbException("ReadFile error: 0x" + ((uint)status).ToString("X2"));
                        }
                    }
                    // The caller's buffer is always replaced, even after a short read, so it
                    // always has exactly bufferSize bytes.
                    buffer = lpBuffer;

                    if (lpNumberOfBytesRead != bufferSize)
                    {
                        Trace.WriteLine("ReadFile error (didn't read full packet: " + lpNumberOfBytesRead + "/" + MAXPACKETSIZE + ")");
                    }
                    return lpNumberOfBytesRead;
                }
                finally
                {
                    // The event is this read's own, closed however the read ends.
                    SLSNETAPI.CloseHandle(overlapped.hEvent);
                }
            }
        }

        /// <summary>
        /// Synchronous read with no OVERLAPPED, under `locker`, for a handle opened without
        /// overlapped mode. On failure it throws UsbException with the Device_State name or hex
        /// code. The caller's buffer is replaced only on success.
        /// </summary>
        private uint ReadFileDirect(string serialOrDescription, ref byte[] buffer, uint bufferSize)
        {
            int Bytes_Read = 0;

            lock (locker)
            {
                int DeviceHandle = StringToHandle(serialOrDescription);

                byte[] readData = new byte[bufferSize];

                int lpOverlapped = 0;

                bool succeeded = SLSNETAPI.SLS_W32_ReadFile(DeviceHandle, readData, (int)bufferSize, ref Bytes_Read, lpOverlapped);

                if (!succeeded)
                {
                    int iErrorStatus = Marshal.GetLastWin32Error();

                    string sStatusMessage = null;
                    if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), iErrorStatus))
                    {
                        sStatusMessage = "ReadFile Direct Failed - DeviceStatus: " + ((SLSNETAPI.Device_State)iErrorStatus);
                    }
                    else
                    {
                        sStatusMessage = "ReadFile Direct Failed - Error: 0x" + iErrorStatus.ToString("X");
                    }

                    Trace.WriteLine("*** " + sStatusMessage);
                    throw new UsbException(sStatusMessage);
                }
                buffer = readData;
            }
            return (uint)Bytes_Read;
        }

        /// <summary>
        /// Takes an object so it can serve as a thread start parameter. The argument must be an
        /// IssueCommandData, or the cast throws. The command count that IssueCommand returns is
        /// discarded.
        /// </summary>
        public void IssueCommandThreaded(object data)
        {
            IssueCommandData source = (IssueCommandData) data;
            IssueCommand(source.serial, source.cmd, source.timeoutMillisecondsWrite, source.timeoutMillisecondsRead);    
        }

        /// <summary>
        /// Opens the device by serial number in overlapped mode, reads bytesToRead bytes and closes
        /// it in the finally, even when the read fails. Afterwards the key is gone from the
        /// open-device table, even if the device was open before the call.
        /// </summary>
        public uint ReadUSBPacket(
            string sSerialNumberOrDescription,
            ref byte[] readBuffer,
            uint bytesToRead,
            double timeoutMilliseconds
        )
        {
            if (!OpenUSBDeviceBySerialNumber(sSerialNumberOrDescription))
            {
                throw new Exception("Unable to open USB Device " + sSerialNumberOrDescription);
            }

            uint bytesRead = 0;

            try
            {
                readBuffer.Initialize();
                // Convert.ToInt32 rounds a double to the nearest integer, with halves going to the
                // even value: 1500.5 becomes 1500 and 1501.5 becomes 1502.
                bytesRead = ReadFile(sSerialNumberOrDescription, ref readBuffer, bytesToRead, Convert.ToInt32(timeoutMilliseconds));
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                CloseUSBDevice(sSerialNumberOrDescription, timeoutMilliseconds);
            }

            return bytesRead;
        }

        /// <summary>
        /// Drains pending input one byte at a time with a 500 ms timeout until a read returns 0 or
        /// throws. A timeout throws UsbTimeoutException, which ends the loop. Every error,
        /// including an unknown serial, is swallowed.
        /// </summary>
        public void ClearUSBReadBuffer(string serial)
        {
            try
            {
                byte[] buffer = new byte[1];
                while (ReadFileOverlapped(StringToHandle(serial), ref buffer, 1, 500) > 0) ;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancels pending I/O on the device, then writes a 64-byte packet that is all zeros except
        /// a first byte of CommandEnum.Post, with a 3 s timeout. If all 64 bytes go out, it reads
        /// recoverBuffer.Length bytes with 3 s and copies them into recoverBuffer. It returns true
        /// then, whatever the read count was.
        /// </summary>
        public bool AttemptTimeoutRecovery(string serial, byte[] recoverBuffer)
        {

            byte[] buffer = new byte[MAXPACKETSIZE];
            // This lookup is outside the try, so an unknown serial throws to the caller instead of
            // returning false.
            int deviceHandle = StringToHandle(serial);

            buffer[0] = (byte)CommandEnum.Post;  // POST command....should timeout

            try
            {
                SLSNETAPI.SLS_W32_CancelIo(deviceHandle);

                if (WriteFileOverlapped(serial, buffer, MAXPACKETSIZE, 3000) == MAXPACKETSIZE)
                {
                    byte[] tempBuffer = new byte[recoverBuffer.Length];
                    // ReadFileOverlapped replaces tempBuffer with a new array of the same length,
                    // so the CopyTo below always fits. Bytes not received stay zero.
                    ReadFileOverlapped(deviceHandle, ref tempBuffer, (uint)tempBuffer.Length, 3000);

                    tempBuffer.CopyTo(recoverBuffer, 0);

                    return true;
                }
            }
            catch{}

            return false;
        }

        /// <summary>
        /// Uses the 60 s defaults, with the read default also serving as the final-packet read
        /// timeout.
        /// </summary>
        public int IssueCommand(string serial, BaseCommand cmd)
        {
            return IssueCommand(serial, cmd, _defaultTimeoutMillisecondsWrite, _defaultTimeoutMillisecondsRead, _defaultTimeoutMillisecondsRead);
        }

        public int IssueCommand(
            string          serial, 
            BaseCommand     cmd, 
            double          timeoutMillisecondsWrite, 
            double          timeoutMillisecondsRead    
        )
        {
            // The ordinary read timeout is passed again as the final-packet timeout.
            return IssueCommand(serial, cmd, timeoutMillisecondsWrite, timeoutMillisecondsRead, timeoutMillisecondsRead);
        }

        /// <summary>
        /// Writes the command packet, then reads 64-byte responses and parses each with
        /// cmd.ParseResponse until the result is not RESPONSE_MISSING. Each response read adds one
        /// to the return value. If the command carries PacketData, the data phase runs next and its
        /// response count is added. Any exception is traced and rethrown after the try.
        /// </summary>
        public int IssueCommand(
            string          serial, 
            BaseCommand     cmd, 
            double          timeoutMillisecondsWrite, 
            double          timeoutMillisecondsRead,
            double          timeoutFinalPacketRead    
        )
        {
            Trace.WriteLine("IssueCommand -> 0x" + Thread.CurrentThread.ManagedThreadId.ToString("X4") + " >> Command: 0x" + cmd.CommandNum.ToString("X2"));

            Exception readWriteException = null;

            int commandIndex = 0;

            try
            {
                byte[] writeCommandData = cmd.CommandPacket;

                var bytesWritten = WriteFileWithWakeUp(serial, cmd, writeCommandData, Convert.ToInt32(timeoutMillisecondsWrite));

                // A short write is only traced, and the method goes on to read a response.
                if ((long)bytesWritten != writeCommandData.Length)
                {
                    Trace.WriteLine("WriteFile wrote incorrect length: " + bytesWritten + "/" + writeCommandData.Length);
                }

                byte[] readResponse = new byte[MAXPACKETSIZE];

                ResponseParseResults parseResult = ResponseParseResults.READ_ERROR;

                uint readIndex = 0;
                uint resolution = 100;

                do
                {
                    readResponse.Initialize();

                    try
                    {
                        // The byte count is not used; the response is judged by ParseResponse
                        // alone.
                        ReadFileWithWakeUp(serial, ref readResponse, MAXPACKETSIZE, Convert.ToInt32(timeoutMillisecondsRead));
                    }
                    catch (UsbTimeoutException e)
                    {
                        // With recovery, the bytes read back after the recovery packet stand in
                        // for the response and are parsed below. A failed recovery ends the
                        // command with UsbException.
                        if (cmd.SupportsTimeoutRecoveryCommand)
                        {
                            if (!AttemptTimeoutRecovery(serial, readResponse))
                            {
                                throw new UsbException("Unable to recover from read timeout");
                            }
                        }
                        else
                        {
                            throw new UsbException(e.Message, e);
                        }
                    }
                    
                    parseResult = cmd.ParseResponse(readResponse);

                    //If the response was in error
                    if (parseResult == ResponseParseResults.RESPONSE_UNEXPECTED &&
                        cmd.CommandNum != (byte)CommandEnum.AbortCommand)
                    {
                        // The first response byte selects the error. NakCommand, RwNakCommand and
                        // BusyCommand have their own errors, and any other byte falls through to
                        // COMMAND_RETRIEVE_ERROR, which reports both the response byte and the
                        // command byte in hex.
                        switch ((CommandEnum)readResponse[0])
                        {
                            case CommandEnum.NakCommand:
                                throw new ProteusCmdException(
                                    ProteusCmdError.INVALID_COMMAND,
                                    ProteusCmdErrorCategory.COMMAND,
                                    String.Format("Command (0x{0:X2}) is an unknown command.\r\nPossible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", writeCommandData[0])
                                );
                            case (CommandEnum.RwNakCommand):
                                throw new ProteusCmdException(
                                    ProteusCmdError.INVALID_RECOVERY_MODE_COMMAND,
                                    ProteusCmdErrorCategory.COMMAND,
                                    String.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", writeCommandData[0])
                                );
                            case (CommandEnum.BusyCommand):
                                throw new ProteusCmdException(
                                    ProteusCmdError.USB_NOT_AVAILABLE,
                                    ProteusCmdErrorCategory.COMMAND,
                                    String.Format("USB is not currently available on the device.\r\nIf the device is plugged into a vehicle,\r\nplease unplug it and try again.", writeCommandData[0])
                                );
                        }

                        throw new ProteusCmdException(ProteusCmdError.COMMAND_RETRIEVE_ERROR, ProteusCmdErrorCategory.COMMAND,
                                      String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", readResponse[0], writeCommandData[0])
                                  );
                    }

                    commandIndex++;

                    ++readIndex;

                    // Raises a progress event every 100 responses, carrying the count so far and
                    // 0. For example, the event fires with (100, 0) and then (200, 0), because
                    // readIndex returns to 0 after each one.
                    if (readIndex >= resolution)
                    {
                        GeneralEventArgs gea = new GeneralEventArgs();
                        gea.AddEventData(Convert.ToUInt32(commandIndex));
                        gea.AddEventData(Convert.ToUInt32(0));
                        GeneralEvent.InvokeGeneralEvent(this, gea);

                        readIndex = 0;
                    }

                } while( parseResult == ResponseParseResults.RESPONSE_MISSING );

                // The data phase runs only when the command has PacketData. Its return value
                // counts the responses read for the data packets.
                if (cmd.PacketData != null)
                {
                    commandIndex += IssueCommandPacket(
                        serial,
                        cmd,
                        timeoutMillisecondsWrite,
                        timeoutMillisecondsRead,
                        timeoutFinalPacketRead
                        );
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine(" >> Exception: " + e.Message);
                if (readWriteException == null)
                {
                    readWriteException = e;
                }
            }

            if (readWriteException != null)
            {
                throw readWriteException;
            }

            return commandIndex;
        }

        /// <summary>
        /// Sends cmdParent.PacketData in chunks of packetSize. Each chunk is wrapped in a raw-data
        /// or packet-data command, written, and answered by responses parsed until they are not
        /// RESPONSE_MISSING. A successful response moves to the next chunk, and a failed one
        /// resends the same chunk. Too many failures in a row send an abort and throw. Returns the
        /// number of responses read.
        /// </summary>
        private int IssueCommandPacket(
            string          serial,
            BaseCommand     cmdParent,
            double          timeoutMillisecondsWrite,
            double          timeoutMillisecondsRead,
            double          timeoutMillisecondsReadFinalPacket
        )
        {
            int cmdIndexCounter = 0;

            if (cmdParent.PacketData != null)
            {
                int iDataLength = 0;
                uint iPacketCounter = 0;

                byte packetSize = 0;
                if (cmdParent.SendAsRawData)
                {
                    // The chunk size depends on the wrapper: raw data and packet data each use
                    // their own command class's MAXPACKETSIZE.
                    packetSize = Cmd_RawData.MAXPACKETSIZE;

                }
                else
                {
                    packetSize = Cmd_PacketData.MAXPACKETSIZE;

                }
                // Rounds up so a partial last chunk counts as a packet. With a packet size of 50,
                // 1000 bytes give 20 packets and 1001 bytes give 21.
                uint totalPacketCount = (uint)Math.Ceiling((decimal)cmdParent.PacketData.Length / (decimal)packetSize);

                uint resolutionCounter = 0;
                uint resolution = 100;
                // Keeps progress reports to at most one per 100 packets and at least about four
                // per transfer. With 40 packets, 400 > 40, so resolution becomes ceil(40/4) = 10.
                // With 1000 packets it stays 100.
                if (resolution * 4 > totalPacketCount)
                {
                    resolution = (uint)Math.Ceiling(totalPacketCount / 4.0M);
                }
 
                int iRetries = 0;
                int iMaximumRetries = 5;

                // With a limit of 1, the first failure makes iRetries 1, which ends the loop and
                // leads to the abort.
                if (!cmdParent.RetryFailedDataPackets)
                {
                    iMaximumRetries = 1;     //<- This will skip retrying the data packet
                }

                BaseCommand cmdDataPacket = null;

                // iRetries returns to 0 after each success, so the limit counts failures of one
                // packet in a row, not failures over the whole transfer.
                while (iDataLength < cmdParent.PacketData.Length && iRetries < iMaximumRetries)
                {
                    // True when the data left from this offset fits within
                    // Cmd_PacketData.MAXPACKETSIZE. It chooses the final-packet read timeout and
                    // is passed to Cmd_PacketData.
                    bool bLastPacket = (iDataLength + (int)Cmd_PacketData.MAXPACKETSIZE >= cmdParent.PacketData.Length);

                    // Takes min(packetSize, remaining) bytes. With 1000 bytes and a packet size of
                    // 50, offset 950 gives 50 bytes; with a packet size of 60, offset 960 gives
                    // 40.
                    byte[] rawData = ByteArray.ToByteArray(cmdParent.PacketData, iDataLength, Math.Min((int)packetSize, cmdParent.PacketData.Length - iDataLength));
                    // The length is captured here, before padding can make rawData longer.
                    int length = rawData.Length;

                    uint crc = ByteArray.CRC32(rawData);        // * MUST be before any data padding and encryption

                    //If encrypted, need to pad to 8byte boundaries and pseudorandom the data
                    if (cmdParent.Encrypted)
                    {
                        // Both are extension methods on byte[]. The chunk is padded to a multiple
                        // of 8 bytes with the given fill byte and then encrypted, so rawData's
                        // length can differ from `length`.
                        rawData = rawData.Pad8ByteBoundary(0x58);
                        rawData = rawData.EncryptByteArray();
                    }

                    if (cmdParent.SendAsRawData)
                    {
                        cmdDataPacket = new Cmd_RawData(
                            cmdParent,
                            cmdParent.Encrypted,
                            rawData
                            );
                    }
                    else
                    {
                        cmdDataPacket = new Cmd_PacketData(
                            cmdParent,
                            cmdParent.Encrypted,
                            cmdParent.CommandNum,
                            (byte)length,   // * MUST be pre-encrypted!
                            iPacketCounter,
                            crc,
                            rawData,
                            bLastPacket
                            );
                    }

                    // The same bytes are stored as a command page when SavePages is set and are
                    // then written.
                    byte[] packetData = cmdDataPacket.CommandPacket;

                    if (cmdParent.SavePages)
                    {
                        cmdParent.AddCommandPage(packetData);
                    }

                    var bytesWritten = WriteFileWithWakeUp(serial, cmdParent, packetData, Convert.ToInt32(timeoutMillisecondsWrite));

                    if ((long)bytesWritten != packetData.Length)
                    {
                        Trace.WriteLine("WriteFile wrote incorrect length: " + bytesWritten + "/" + packetData.Length);
                    }

                    byte[] readResponse = new byte[MAXPACKETSIZE];

                    ResponseParseResults parseResult = ResponseParseResults.READ_ERROR;

                    do
                    {
                        // Zeros the buffer before each read. The read replaces the array anyway,
                        // but a response recovered after a timeout is parsed from this array.
                        for (int i = 0; i < readResponse.Length; ++i)
                        {
                            readResponse[i] = 0;
                        }

                        try
                        {
                            //The final packet CRC calculation causes an additional delay; so we need to
                            //extend the final read timeout to accommodate that (ClassicMini presents the worst case)
                            ReadFileWithWakeUp(serial, ref readResponse, MAXPACKETSIZE, bLastPacket ? Convert.ToInt32(timeoutMillisecondsReadFinalPacket) : Convert.ToInt32(timeoutMillisecondsRead));
                        }
                        catch (UsbTimeoutException e)
                        {
                            if (cmdParent.SupportsTimeoutRecoveryCommand)
                            {
                                if (!AttemptTimeoutRecovery(serial, readResponse))
                                {
                                    throw new UsbException("Unable to recover from read timeout");
                                }
                            }
                            else
                            {
                                throw new UsbException(e.Message, e);
                            }
                        }

                        // The response is parsed by the data-packet command, not the parent, so
                        // its Resp_Success reflects this chunk.
                        parseResult = cmdDataPacket.ParseResponse(readResponse);


                        if (cmdParent.SavePages)
                        {
                            cmdParent.AddResponsePage(readResponse);
                        }

                        //If the response was in error
                        if (parseResult == ResponseParseResults.RESPONSE_UNEXPECTED)
                        {
                            switch ((CommandEnum)readResponse[0])
                            {
                                case CommandEnum.NakCommand:
                                    throw new ProteusCmdException(
                                        ProteusCmdError.INVALID_COMMAND,
                                        ProteusCmdErrorCategory.COMMAND,
                                        String.Format("Command (0x{0:X2}) is an unknown command.\r\nPossible causes:\r\n  - Wrong/No MiniApp is loaded\r\n  - Downlevel firmware\r\n  - Non-implemented command", packetData[0])
                                    );
                                case (CommandEnum.RwNakCommand):
                                    throw new ProteusCmdException(
                                        ProteusCmdError.INVALID_RECOVERY_MODE_COMMAND,
                                        ProteusCmdErrorCategory.COMMAND,
                                        String.Format("Command (0x{0:X2}) is an unknown command in Recovery Mode.", packetData[0])
                                    );
                                case (CommandEnum.BusyCommand):
                                    throw new ProteusCmdException(
                                        ProteusCmdError.USB_NOT_AVAILABLE,
                                        ProteusCmdErrorCategory.COMMAND,
                                        String.Format("USB is not currently available on the device.\r\nIf the device is plugged into a vehicle,\r\nplease unplug it and try again.", packetData[0])
                                    );
                            }

                            throw new ProteusCmdException(ProteusCmdError.COMMAND_RETRIEVE_ERROR, ProteusCmdErrorCategory.COMMAND,
                                          String.Format("Invalid Response received (0x{0:X2}) for the given Command (0x{1:X2})", readResponse[0], packetData[0])
                                      );
                        }

                        //If we successfully wrote a data packet and received a response to it.
                        ++cmdIndexCounter;
                    } while ( parseResult == ResponseParseResults.RESPONSE_MISSING );


                    // Whether the chunk was accepted decides between moving to the next chunk and
                    // resending this one.
                    bool bSuccess = cmdDataPacket.Resp_Success;
                    if (bSuccess)
                    {
                        //If we successfully wrote a data packet and received a successful response to it.
                        ++iPacketCounter;

                        // The offset always moves by a full packetSize. After a short last chunk
                        // it passes the data length, which ends the loop.
                        iDataLength += (int)packetSize;
                        iRetries = 0;

                        // Progress events carry (packets sent, total packets). With resolution 10,
                        // they fire after packets 10, 20, 30 and so on.
                        ++resolutionCounter;
                        if (resolutionCounter >= resolution)
                        {
                            GeneralEventArgs gea = new GeneralEventArgs();
                            gea.AddEventData(Convert.ToUInt32(iPacketCounter));
                            gea.AddEventData(Convert.ToUInt32(totalPacketCount));
                            GeneralEvent.InvokeGeneralEvent(this, gea);
                            resolutionCounter = 0;
                        }

                    }
                    else
                    {
                        // The offset and packet number stay the same, so the same chunk is rebuilt
                        // with a new CRC computation and resent under the same packet number.
                        ++iRetries;

                        lock (loggerSyncRoot)
                        {
                            if (Logger != null)
                            {
                                Logger.WriteLine("WARNING: Packet Failed - Retry Required!");
                            }
                        }
                    }
                }

                //Try the abort command
                if (iRetries >= iMaximumRetries)
                {
                    Cmd_AbortCommand cmdAbort = new Cmd_AbortCommand(cmdParent.Encrypted, cmdParent.CommandNum);
                    byte[] abortData = cmdAbort.CommandPacket;

                    WriteFileWithWakeUp(serial, cmdAbort, abortData, Convert.ToInt32(timeoutMillisecondsWrite));

                    byte[] abortResponse = new byte[MAXPACKETSIZE];
                    abortResponse.Initialize();

                    ReadFileWithWakeUp(serial, ref abortResponse, MAXPACKETSIZE, Convert.ToInt32(timeoutMillisecondsRead));

                    ResponseParseResults parseResult = cmdAbort.ParseResponse(abortResponse);

                    string sAbortResult = "Succeeded";
                    // The abort counts as failed when its response could not be parsed or its
                    // success flag is false.
                    if (parseResult == ResponseParseResults.READ_ERROR || !cmdAbort.Resp_Success)
                    {
                        sAbortResult = "Failed";
                    }

                    lock (loggerSyncRoot)
                    {
                        if (Logger != null)
                        {
                            Logger.WriteLine("ERROR: Retry Timeout!");
                        }
                    }
                    throw new Exception("Timed out...retried sending command " + iMaximumRetries + " times with no success on PacketNumber " + iPacketCounter + "\r\n\r\nAbort " + sAbortResult);
                }

                //Special case - if the command was writeflash, check the overall checksum
                if (cmdParent is MiniAppCommands.Cmd_MA_WriteFlash &&
                    ((MiniAppCommands.Cmd_MA_WriteFlash)cmdParent).ActualOverallChecksum != ((MiniAppCommands.Cmd_MA_WriteFlash)cmdParent).OverallChecksum)
                {
                    // For the FPGA area, a Length that is not a multiple of 15 is reported as a
                    // length error instead of a checksum error. A Length of 30 passes this test
                    // and gets the checksum message.
                    if (((MiniAppCommands.Cmd_MA_WriteFlash)cmdParent).FlashAreaToWrite == MiniAppCommands.FlashArea.FPGA
                        && ((MiniAppCommands.Cmd_MA_WriteFlash) cmdParent).Length%15 != 0)
                    { 
                        throw new Exception("Incorrect FPGA length");}

                    throw new Exception(
                        String.Format("Flash Checksum (0x{0:X}) didn't match expected checksum (0x{1:X}).",
                        ((MiniAppCommands.Cmd_MA_WriteFlash)cmdParent).ActualOverallChecksum,
                         ((MiniAppCommands.Cmd_MA_WriteFlash)cmdParent).OverallChecksum
                        )
                    );
                }

            }

            return cmdIndexCounter;
        }

        /// <summary>
        /// Tries the write at most twice. A write that returns without throwing ends the method at
        /// once, even when short, and a mismatch is only traced. If the first attempt throws, it
        /// logs, cancels pending I/O on the device, waits 10 ms and tries again. A second throw is
        /// wrapped and rethrown.
        /// </summary>
        private ulong WriteFileWithWakeUp(string serial, BaseCommand cmd, byte[] cmdPacket, int timeoutMillisecondsWrite)
        {
            Exception eProblem = null;

            for (var i = 0; i <= 1; i++)
            {
                try
                {
                    var bytesWritten = WriteFile(serial, cmdPacket, (uint)cmdPacket.Length, timeoutMillisecondsWrite);
                    if ((long)bytesWritten == cmdPacket.Length)
                    {
                        // A retry that succeeds is logged, which tells a successful second attempt
                        // apart from one that worked first time.
                        if (i > 0)
                        {
                            lock (loggerSyncRoot)
                            {
                                if (Logger != null)
                                {
                                    Logger.WriteLine("INFORMATION: Retry successful!");
                                }
                            }
                            Trace.WriteLine("  >> Retry successful: " + cmd.CommandNum.ToString("X2"));
                        }

                        return bytesWritten;
                    }

                    Trace.WriteLine("Write length mismatch: " + bytesWritten + " / " + cmdPacket.Length);
                    return bytesWritten;
                }
                catch (Exception e)
                {
                    lock (loggerSyncRoot)
                    {
                        if (Logger != null)
                        {
                            Logger.WriteLine("ERROR: Failed to write packet! " + e.ToString());
                        }
                    }
                    Trace.WriteLine("Failed to write packet! :: " + e.ToString());

                    // Cancels pending I/O before the next attempt. CancelIO resolves the key
                    // again, so an unknown key throws from inside this catch.
                    CancelIO(serial);

                    eProblem = e;
                    if (i >= 1)
                    {
                        throw new Exception(e.Message, e);
                    }
                }

                // After a first failure the message reads, for example, "  >> WriteFile Failed -
                // WriteFile timed out - trying again (0)".
                var sRetryMessage = "  >> WriteFile Failed" + (eProblem != null ? " - " + eProblem.Message : "") + (i < 1 ? " - trying again (" + i + ")" : " - giving up");

                lock (loggerSyncRoot)
                {
                    if (Logger != null)
                    {
                        Logger.WriteLine("WARNING: " + sRetryMessage);
                    }
                }
                Trace.WriteLine(sRetryMessage);

                Thread.Sleep(10);
            }

            throw new Exception(eProblem.Message, eProblem);
        }

        /// <summary>
        /// Public entry for one overlapped write. It widens the int count to ulong.
        /// </summary>
        public ulong WriteFile(string serialNumberOrDescription, byte[] buffer, uint bufferSize, int timeoutMilliseconds)
        {
            return (ulong)WriteFileOverlapped(serialNumberOrDescription, buffer, bufferSize, timeoutMilliseconds);
        }

        /// <summary>
        /// Threaded counterpart of WriteFile. The packet is copied into the shared WriteData buffer
        /// before the worker is signalled, and the caller blocks until the worker's finally
        /// releases it. A recorded error message is rethrown as an Exception.
        /// </summary>
        private ulong WriteFileThreaded(string serialNumberOrDescription, byte[] buffer, uint bufferSize)
        {
            StartWriteThread();

            var data = WriteData;
            data.ExceptionString = null;
            data.SerialNumberOrDescription = serialNumberOrDescription;
            data.DeviceHandle = StringToHandle(serialNumberOrDescription);
            data.BytesReadOrWritten = 0;
            data.InitializeBuffer(bufferSize);
            data.SetBufferData(buffer);
            
            _primaryWaitHandle.Reset();
            _writeWaitHandle.Set();

            _primaryWaitHandle.WaitOne();
            if (!String.IsNullOrEmpty(data.ExceptionString))
            {
                throw new Exception(data.ExceptionString);
            }

            return data.BytesReadOrWritten;
        }

        /// <summary>
        /// Starts a write worker only if none is alive, resetting its request event first so a
        /// stale Set cannot start a write with old data.
        /// </summary>
        private void StartWriteThread()
        {
            if (_writeThread == null || !_writeThread.IsAlive)
            {
                _writeWaitHandle.Reset();
                _writeThread = new Thread(WriteThreadMethod);
                _writeThread.Priority = ThreadPriority.AboveNormal;
                _writeThread.Start();
            } 
        }

        /// <summary>
        /// Does one write under `locker` with its own event, closed in the finally. A write that
        /// completes at once returns its count. A pending write is waited on up to the timeout, and
        /// on completion anything short of bufferSize throws. A wait that times out, is abandoned
        /// or returns an unknown result also throws.
        /// </summary>
        private int WriteFileOverlapped(string serial, byte[] buffer, uint bufferSize, int timeoutMilliseconds)
        {
            lock (locker)
            {
                int iBytesWritten = 0;

                SLSNETAPI.OVERLAPPED overlapped = new SLSNETAPI.OVERLAPPED();

                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                // A new event is made for every call, and closed when the call ends.
                overlapped.hEvent = SLSNETAPI.CreateEvent(IntPtr.Zero, false, false, null);

                try
                {
                    // The lookup is inside the try, so an unknown key still reaches the finally
                    // that closes the event.
                    int DeviceHandle = StringToHandle(serial);

                    if (!SLSNETAPI.SLS_W32_WriteFile(DeviceHandle, buffer, (int)bufferSize, ref iBytesWritten, ref overlapped))
                    {
                        int status = Marshal.GetLastWin32Error();

                        if (status == ERROR_IO_PENDING)
                        {
                            int waitResult = SLSNETAPI.WaitForSingleObject(overlapped.hEvent, (uint)timeoutMilliseconds);

                            switch (waitResult)
                            {
                                case WAIT_ABANDONED:
                                    throw new Exception("WriteFile abandoned");

                                case WAIT_OBJECT_0:

                                    int bytesWritten = 0;
                                    // Got result; check status
                                    if (SLSNETAPI.SLS_W32_GetOverlappedResult(DeviceHandle, ref overlapped,
                                                                                  ref bytesWritten, true))
                                    {
                                        // Done!!
                                        iBytesWritten += bytesWritten;
                                        if (iBytesWritten != bufferSize)
                                        {
                                            int iStatus = Marshal.GetLastWin32Error();

                                            string sStatusMessage = null;
                                            if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), iStatus))
                                            {
                                                sStatusMessage = "WriteFile Failed - DeviceStatus: " + ((SLSNETAPI.Device_State)iStatus);
                                            }
                                            else
                                            {
                                                sStatusMessage = "WriteFile Failed - Error: 0x" + iStatus.ToString("X");
                                            }

                                            throw new Exception("WriteFileOverlapped failed to write completely");
                                        }
                                    }
                                    else
                                    {
                                        int iStatus = Marshal.GetLastWin32Error();

                                        string sStatusMessage = null;
                                        if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), iStatus))
                                        {
                                            sStatusMessage = "GOR Write Failed - DeviceStatus: " + ((SLSNETAPI.Device_State)iStatus);
                                        }
                                        else
                                        {
                                            sStatusMessage = "GOR Write Failed - Error: 0x" + iStatus.ToString("X");
                                        }

                                        throw new Exception(sStatusMessage);
                                    }
                                    break;

                                case WAIT_TIMEOUT:
                                    throw new Exception("WriteFile timed out");
                                default:
                                    throw new Exception("Unknown write result: " + waitResult);
                            }
                        }
                        else if (status != 0)
                        {
                            if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), status))
                            {
                                Trace.WriteLine("WriteFile error: " + ((SLSNETAPI.Device_State)status));
                            }
                            else
                            {
                                Trace.WriteLine("WriteFile error: " + ((uint)status).ToString("X2"));
                            }
                        }
                    }
                    return iBytesWritten;
                }
                finally
                {
                    SLSNETAPI.CloseHandle(overlapped.hEvent);
                }
            }
        }

        /// <summary>
        /// Synchronous write with no OVERLAPPED, under `locker`, for a handle opened without
        /// overlapped mode. A failed write throws with the Device_State name or hex code.
        /// </summary>
        private ulong WriteFileDirect(string serialNumberOrDescription, byte[] buffer, uint bufferLength)
        {
            int Bytes_Written = 0;

            lock (locker)
            {
                int DeviceHandle = StringToHandle(serialNumberOrDescription);

                int lpOverlapped = 0;

                bool succeeded = SLSNETAPI.SLS_W32_WriteFile(DeviceHandle, buffer, (int)bufferLength, ref Bytes_Written, lpOverlapped);

                if (!succeeded)
                {
                    int iErrorStatus = Marshal.GetLastWin32Error();

                    string sStatusMessage = null;
                    if (Enum.IsDefined(typeof(SLSNETAPI.Device_State), iErrorStatus))
                    {
                        sStatusMessage = "WriteThread Failed - DeviceStatus: " + ((SLSNETAPI.Device_State)iErrorStatus);
                    }
                    else
                    {
                        sStatusMessage = "WriteThread Failed - Error: 0x" + iErrorStatus.ToString("X");
                    }

                    Trace.WriteLine("*** " + sStatusMessage);
                    throw new Exception(sStatusMessage);
                }
            }

            return (ulong)Bytes_Written;
        }


        /// <summary>
        /// Closes the handle for the key and removes its table entry. An unknown key makes
        /// StringToHandle throw before anything is closed. It does not take `locker`.
        /// </summary>
        public void CloseUSBDevice(string sSerialNumberOrDescription, double timeoutMilliseconds)
        {
            SLSNETAPI.SLS_W32_CloseHandle(StringToHandle(sSerialNumberOrDescription));

            if (_htDevices.ContainsKey(sSerialNumberOrDescription))
            {
                _htDevices.Remove(sSerialNumberOrDescription);
            }
        }

        /// <summary>
        /// Worker loop for closing a handle. It waits up to 30 s for a signal, then closes
        /// CloseData.DeviceHandle under `locker`. Exceptions are stored in CloseData.Exception, and
        /// every pass ends by setting _primaryWaitHandle.
        /// </summary>
        private void CloseUSBDeviceThread()
        {
            while (RequestTerminate == false)
            {
                try
                {
                    if (_closeWaitHandle.WaitOne(30000, false))
                    {
                        if (RequestTerminate) break;

                        var data = CloseData;

                        lock (locker)
                        {
                            SLSNETAPI.SLS_W32_CloseHandle(CloseData.DeviceHandle);
                        }
                    }
                    else
                    {
                        if (RequestTerminate) break;
                    }
                }
                catch (ThreadAbortException te)
                {
                    CloseData.Exception = te;
                }
                catch (Exception e)
                {
                    CloseData.Exception = e;
                    Trace.WriteLine("*** CloseThread unknown exception: " + e.Message);
                }
                finally
                {
                    _primaryWaitHandle.Set();
                }
            }
        }


        /// <summary>
        /// Resets the device behind the key under `locker`. An unknown key throws from
        /// StringToHandle.
        /// </summary>
        public void ResetUSBDevice(string sSerialNumberOrDescription)
        {
            lock (locker)
            {
                SLSNETAPI.SLS_ResetDevice(StringToHandle(sSerialNumberOrDescription));
            }
        }

        /// <summary>
        /// Cancels outstanding I/O on the key's handle under `locker`. WriteFileWithWakeUp calls it
        /// after a failed write.
        /// </summary>
        public void CancelIO(string sSerialNumberOrDescription)
        {
            lock (locker)
            {
                SLSNETAPI.SLS_W32_CancelIo(StringToHandle(sSerialNumberOrDescription));
            }
        }

        /// <summary>
        /// Attempt to retrieve the serial number for the USB device index.
        /// </summary>
        public string DeviceSerialNumber(uint uiIndex)
        {
            byte[] indexBytes = new byte[4];
            ByteArray.FromUInt32(uiIndex, ref indexBytes);

            byte[] serialNumber = new byte[64];
            
            lock (locker)
            {
                // The flags pick what to list for the index in indexBytes: the serial number
                // here, the description below.
                int Flags = SLSNETAPI.SLS_LIST_BY_INDEX | SLSNETAPI.SLS_OPEN_BY_SERIAL_NUMBER;

                var srv = SLSNETAPI.SLS_ListDevices(indexBytes, serialNumber, Flags);

                if (!SLSUSBInterface.SLS_SUCCESS(srv))
                {
                    throw new UsbException("Failed to retrieve serial number");
                }
            }
            return ByteArray.ToString(serialNumber);
        }

        /// <summary>
        /// Attempt to retrieve the description for the USB device index.
        /// </summary>
        public string DeviceDescription(uint uiIndex)
        {
            byte[] indexBytes = new byte[4];
            ByteArray.FromUInt32(uiIndex, ref indexBytes);

            byte[] description = new byte[64];

            lock (locker)
            {
                int Flags = SLSNETAPI.SLS_LIST_BY_INDEX | SLSNETAPI.SLS_OPEN_BY_DESCRIPTION;

                var srv = SLSNETAPI.SLS_ListDevices(indexBytes, description, Flags);

                if (!SLSUSBInterface.SLS_SUCCESS(srv))
                {
                    throw new UsbException("Failed to retrieve description");
                }
            }
            return ByteArray.ToString(description);
        }

        #endregion Interface

        #region USB Communication Data Structure

        /// <summary>
        /// Request and result record shared between a caller and a worker thread. The buffer, size,
        /// count, error and done flag are guarded by this object's own lock.
        /// SerialNumberOrDescription and DeviceHandle are plain fields, which the caller sets
        /// before it signals the worker.
        /// </summary>
        public class ReadWriteData
        {
            public string SerialNumberOrDescription = string.Empty;
            public int DeviceHandle = 0;

            private object _syncObject = new object();
            private string _exception = null;
            private bool _readWriteDone = false;

            private byte[] _buffer = null;
            private uint _bufferSize = 0;
            private ulong _bytesReadOrWritten = 0;

            #region Buffer Interface

            public uint BufferSize { 
                get
                {
                    lock(_syncObject)
                    {
                        return _bufferSize;
                    }
                }
            }

            /// <summary>
            /// Sets the size and keeps the existing array when its length already matches;
            /// otherwise it allocates a new one. For example, 64 followed by 64 reuses the array,
            /// and 64 followed by 32 replaces it. It must run before SetBufferData or Buffer, which
            /// use the array.
            /// </summary>
            public void InitializeBuffer(uint bufferSize)
            {
                lock (_syncObject)
                {
                    _bufferSize = bufferSize;
                    if (_buffer == null || _buffer.Length != bufferSize)
                    {
                        _buffer = new byte[bufferSize];
                    }
                    else
                    {
                        _buffer.Initialize();
                    }
                }
            }

            /// <summary>
            /// Copies data into the start of the buffer. Array.CopyTo throws if data is longer than
            /// the buffer, so a caller's array must not exceed the size given to InitializeBuffer.
            /// </summary>
            public void SetBufferData(byte[] data)
            {
                lock (_syncObject)
                {
                    data.CopyTo(_buffer, 0);
                }
            }

            /// <summary>
            /// Returns a copy, so neither thread can change the other's view of the bytes after
            /// handing them over.
            /// </summary>
            public byte[] Buffer
            {
                get
                {
                    lock (_syncObject)
                    {
                        return (byte[])_buffer.Clone();
                    }
                }
            }

            public ulong BytesReadOrWritten
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _bytesReadOrWritten;
                    }
                }
                set
                {
                    lock (_syncObject)
                    {
                        _bytesReadOrWritten = value;
                    }
                }
            }

            #endregion Buffer Interface

            public string ExceptionString
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _exception;
                    }
                }

                set
                {
                    lock (_syncObject)
                    {
                        _exception = value;
                    }
                }
            }

            public bool ReadWriteDone
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _readWriteDone;
                    }
                }

                set
                {
                    lock (_syncObject)
                    {
                        _readWriteDone = value;
                    }
                }
            }
        }

        /// <summary>
        /// Handle, key and last exception for the close worker. Each property locks this object's
        /// own _syncObject.
        /// </summary>
        private class CloseUSBData
        {
            #region Members

            private object _syncObject = new object();
            private string _serial;
            private int _deviceHandle;
            private Exception _exception;

            #endregion Members

            #region Properties

            public string SerialOrDescription
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _serial;
                    }
                }
                set
                {
                    lock (_syncObject)
                    {
                        _serial = value;
                    }
                }
            }

            public Exception Exception
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _exception;
                    }
                }
                set
                {
                    lock (_syncObject)
                    {
                        _exception = value;
                    }
                }
            }

            public int DeviceHandle
            {
                get
                {
                    lock (_syncObject)
                    {
                        return _deviceHandle;
                    }
                }
                set
                {
                    lock (_syncObject)
                    {
                        _deviceHandle = value;
                    }
                }
            }

            #endregion Properties
        }

        #endregion USB Communication Data Structure
    }
}
