using System;

namespace EltaVex.Exceptions;

/// <summary>
/// Exception thrown when a Mac device returns an error response
/// </summary>
public class MacDeviceErrorException : ZalroNixException
{
    /// <summary>
    /// Command ID that resulted in error
    /// </summary>
    public ushort CommandId { get; }
    
    /// <summary>
    /// Error code returned by the device
    /// </summary>
    public byte ErrorCode { get; }

    /// <summary>
    /// The device's raw error byte is kept alongside the command that failed.
    /// </summary>
    public MacDeviceErrorException(string message, ushort commandId, byte errorCode) 
        : base(message)
    {
        CommandId = commandId;
        ErrorCode = errorCode;
    }
}
