using System;

namespace USBAssembly
{
    public class UsbException : Exception
    {
        public UsbException(string message) : base(message)
        {
        }

        public UsbException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A read or write that the device did not answer in time.
    /// </summary>
    public class UsbTimeoutException : UsbException
    {
        public UsbTimeoutException(string message) : base(message)
        {
        }
    }
}
