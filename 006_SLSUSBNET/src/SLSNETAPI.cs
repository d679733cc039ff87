/*
 * Declares the constants, a status enum, an OVERLAPPED layout and the P/Invoke signatures that let
 * managed code list, open, read, write, cancel and close devices through SLSUSB.dll, and wait on
 * events through kernel32. Device handles from SLS_W32_CreateFile are plain ints, while event
 * handles are IntPtr values. An event from CreateEvent can be placed in OVERLAPPED.hEvent and
 * passed by ref to the read, write and GetOverlappedResult calls.
 */
using System;
using System.Runtime.InteropServices;

namespace SLSUSBNET
{
    /// <summary>
    /// Holds only static members, so callers use it through the class name and never create an
    /// instance.
    /// </summary>
    public class SLSNETAPI
    {
        public const int ERROR_IO_PENDING = 997;
        public const int ERROR_SUCCESS = 0;
        public const int FILE_ANY_ACCESS = 0x00000000;
        public const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;
        public const int FILE_READ_DATA = 0x0001;
        public const int FILE_SHARE_READ = 0x0001;
        /// <summary>
        /// 0x80000000 is above int.MaxValue, so unchecked reinterprets the bit pattern as
        /// -2147483648; it can still be ORed with GENERIC_WRITE to form an access mask.
        /// </summary>
        public const int GENERIC_READ = (unchecked((int)0x80000000));
        public const int GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// SLS_W32_CreateFile returns an int, so its result is compared against -1 rather than
        /// against an IntPtr.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        public const int METHOD_BUFFERED = 0x00000000;
        public const int METHOD_NEITHER = 0x00000003;
        public const int NULL = 0;
        public const int OPEN_EXISTING = 0x00000003;
        /// <summary>
        /// These three list flags use separate high bits (0x20000000, 0x40000000, 0x80000000), so
        /// they can be combined with OR without colliding.
        /// </summary>
        public const int SLS_LIST_ALL = 0x20000000;
        public const int SLS_LIST_BY_INDEX = 0x40000000;
        public const int SLS_LIST_NUMBER_ONLY = unchecked((int)0x80000000);
        public const int SLS_OPEN_BY_DESCRIPTION = 2;
        public const int SLS_OPEN_BY_SERIAL_NUMBER = 1;
        public const int WAIT_ABANDONED = 0x00000080;
        public const int WAIT_OBJECT_0 = 0;
        public const int WAIT_TIMEOUT = 0x00000102;

        /// <summary>
        /// Members take implicit values starting at 0 (SLS_OK = 0 through SLS_OTHER_ERROR = 11), so
        /// inserting or reordering members changes the numbers that casts depend on.
        /// </summary>
        public enum Device_State
        {
            SLS_OK,
            SLS_INVALID_HANDLE,
            SLS_DEVICE_NOT_FOUND,
            SLS_DEVICE_NOT_OPENED,
            SLS_IO_ERROR,
            SLS_INSUFFICIENT_RESOURCES,
            SLS_INVALID_PARAMETER,
            SLS_DEVICE_NOT_OPENED_FOR_WRITE,
            SLS_FAILED_TO_WRITE_DEVICE,
            SLS_INVALID_ARGS,
            SLS_NOT_SUPPORTED,
            SLS_OTHER_ERROR,
        }
        
        /// <summary>
        /// Explicit offsets fix the native byte layout at 24 bytes regardless of how the runtime
        /// would order fields.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct OVERLAPPED
        {
            [FieldOffset(0)]
            public UInt32 Internal;
            [FieldOffset(4)]
            public UInt32 InternalHigh;
            [FieldOffset(8)]
            public UInt32 Offset;
            [FieldOffset(12)]
            public UInt32 OffsetHigh;
            /// <summary>
            /// Pointer shares offset 8 with Offset and OffsetHigh, so writing one overwrites the
            /// bytes read through the others.
            /// </summary>
            [FieldOffset(8)]
            public IntPtr Pointer;
            [FieldOffset(16)]
            public IntPtr hEvent;
            [FieldOffset(20)]
            public UInt32 bReadWriteFlag;
        }

        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Unlike the other SLSUSB imports it lacks SetLastError, so GetLastError after this call
        /// does not report its failure.
        /// </summary>
        [DllImport("SLSUSB.dll")]
        public static extern int SLS_ListDevices(byte[] a, byte[] b, int dWord);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern uint SLS_ResetDevice(int hFileHandle);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_CancelIo(int hFileHandle);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_CancelIoBySerial([MarshalAs(UnmanagedType.LPStr)] string serialNumber);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_CloseHandle(int hFileHandle);

        /// <summary>
        /// The device name is passed as a raw byte array, so callers must encode the string and
        /// include any terminator themselves.
        /// </summary>
        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern int SLS_W32_CreateFile(byte[] lpszName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern uint SLS_W32_EPPacketSize(int hFileHandle, ref uint inSize, ref uint outSize);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_GetOverlappedResult(int hFileHandle, ref OVERLAPPED overlapped, ref int BytesTransferred, bool bWait);

        /// <summary>
        /// This overload takes an int so callers can pass NULL (0) for synchronous reads; the next
        /// one takes a ref OVERLAPPED for asynchronous reads.
        /// </summary>
        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_ReadFile(int hFileHandle, byte[] inBuffer, int bufferSize, ref int ReturnByte, int ioverlapped);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_ReadFile(int hFileHandle, byte[] inBuffer, int bufferSize, ref int ReturnByte, ref OVERLAPPED overlapped);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_WriteFile(int hFileHandle, byte[] outBuffer, int bufferSize, ref int ReturnByte, ref OVERLAPPED overlapped);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern bool SLS_W32_WriteFile(int hFileHandle, byte[] outBuffer, int bufferSize, ref int ReturnByte, int ioverlapped);

        [DllImport("SLSUSB.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        public static extern void SLS_Cleanup();

        /// <summary>
        /// The result is WAIT_OBJECT_0 plus the index of the signalled handle, WAIT_TIMEOUT, or a
        /// value at or above WAIT_ABANDONED.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WaitForMultipleObjects(int nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError=true)]
        public static extern int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Marshal.GetLastWin32Error returns the code saved after the last SetLastError=true import
        /// on this thread, which the runtime's own calls cannot overwrite.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
