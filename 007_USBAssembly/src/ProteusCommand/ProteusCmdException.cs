using System;

namespace ProteusCommand
{
    public enum ProteusCmdError
    {
        INVALID_COMMAND = 1,
        INVALID_RECOVERY_MODE_COMMAND,
        /// <summary>
        /// The device answered busy.
        /// </summary>
        USB_NOT_AVAILABLE,
        COMMAND_RETRIEVE_ERROR,
    }

    public enum ProteusCmdErrorCategory
    {
        COMMAND = 1,
    }

    /// <summary>
    /// A command the device refused or answered wrongly.
    /// </summary>
    public class ProteusCmdException : Exception
    {
        public ProteusCmdException(ProteusCmdError error, ProteusCmdErrorCategory category, string message)
            : base(message)
        {
            Error = error;
            Category = category;
        }

        public ProteusCmdError Error { get; private set; }

        public ProteusCmdErrorCategory Category { get; private set; }
    }
}
