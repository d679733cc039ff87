using System;

namespace ProteusCommand
{
    /// <summary>
    /// Command numbers: byte 0 of every packet and of every reply.
    /// </summary>
    public enum CommandEnum : byte
    {
        GetInfo = 0x10,
        SetFlag = 0x11,
        EraseFlash = 0x12,
        ResetDevice = 0x13,
        RestoreSettings = 0x14,
        PrepareForSkuChange = 0x15,
        WriteFlash = 0x20,
        PacketData = 0x21,
        RawData = 0x22,
        /// <summary>
        /// Sent by the time-out recovery; the device does not answer it.
        /// </summary>
        Post = 0x60,
        AbortCommand = 0xFA,
        /// <summary>
        /// Reply of a device that cannot take commands now; byte 1 is the command.
        /// </summary>
        BusyCommand = 0xFB,
        /// <summary>
        /// Reply to a command unknown in recovery mode; byte 1 is the command.
        /// </summary>
        RwNakCommand = 0xFD,
        /// <summary>
        /// Reply to an unknown command; byte 1 is the command.
        /// </summary>
        NakCommand = 0xFE,
    }

    public enum ResponseParseResults
    {
        /// <summary>
        /// The reply answers the command.
        /// </summary>
        RESPONSE_OK,
        /// <summary>
        /// The command's answer is still to come; read again.
        /// </summary>
        RESPONSE_MISSING,
        /// <summary>
        /// A reply to something else: NAK, busy or another command.
        /// </summary>
        RESPONSE_UNEXPECTED,
        /// <summary>
        /// Nothing was read.
        /// </summary>
        READ_ERROR,
    }

    /// <summary>
    /// The device's flags: byte 10 of the get-info reply, and the mask of a set-flag command.
    /// </summary>
    [Flags]
    public enum DeviceFlags : byte
    {
        MakeStockWriter = 0x01,
        ForceUpdate = 0x02,
        SkuChanged = 0x04,
        CanBeUpdated = 0x08,
        /// <summary>
        /// Set by the device when firmware has been written; a reset clears it.
        /// </summary>
        ResetNecessary = 0x10,
        UnplugResetNecessary = 0x20,
        FileFormatEncryptedS19 = 0x40,
        ProgrammingInterrupted = 0x80,
    }
}
