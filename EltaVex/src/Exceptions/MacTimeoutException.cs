using System;

namespace EltaVex.Exceptions;

/// <summary>
/// Exception thrown when a Mac communication operation times out
/// </summary>
public class MacTimeoutException : ZalroNixException
{
    /// <summary>
    /// Command ID that timed out
    /// </summary>
    public ushort CommandId { get; }
    
    /// <summary>
    /// Timeout duration in milliseconds
    /// </summary>
    public long TimeoutMs { get; }
    
    /// <summary>
    /// Number of retries attempted before timing out
    /// </summary>
    public int Retries { get; }

    /// <summary>
    /// Keeps the command, wait time and retry count so callers can report or retry.
    /// </summary>
    public MacTimeoutException(string message, ushort commandId, long timeoutMs, int retries) 
        : base(message)
    {
        CommandId = commandId;
        TimeoutMs = timeoutMs;
        Retries = retries;
    }
}
