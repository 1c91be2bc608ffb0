using System;

namespace EltaVex.Exceptions;

/// <summary>
/// Base exception class for EltaVex
/// </summary>
public class ZalroNixException : Exception
{
    /// <summary>
    /// Error code for categorization
    /// </summary>
    public string ErrorCode { get; }
    
    /// <summary>
    /// Additional context information
    /// </summary>
    public object? Context { get; }

    public ZalroNixException(string message) : base(message)
    {
        // The constructors without an errorCode argument use this default; Context is set only by
        // the overloads that take it.
        ErrorCode = "ZALRONIX_ERROR";
    }

    public ZalroNixException(string message, Exception innerException) : base(message, innerException)
    {
        ErrorCode = "ZALRONIX_ERROR";
    }

    public ZalroNixException(string message, string errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ZalroNixException(string message, string errorCode, object context) : base(message)
    {
        ErrorCode = errorCode;
        Context = context;
    }

    public ZalroNixException(string message, string errorCode, Exception innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public ZalroNixException(string message, string errorCode, object context, Exception innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
        Context = context;
    }
}

/// <summary>
/// File error types
/// </summary>
public enum FileError
{
    /// <summary>
    /// Unknown file error
    /// </summary>
    Unknown,
    
    /// <summary>
    /// File read error
    /// </summary>
    ReadError,
    
    /// <summary>
    /// File write error
    /// </summary>
    WriteError,
    
    /// <summary>
    /// Empty file
    /// </summary>
    EmptyFile,
    
    /// <summary>
    /// File not found
    /// </summary>
    FileNotFound,
    
    /// <summary>
    /// Access denied
    /// </summary>
    AccessDenied,
    
    /// <summary>
    /// CRC verification failed
    /// </summary>
    CrcMismatch,
    
    /// <summary>
    /// Invalid file format
    /// </summary>
    InvalidFormat
}
