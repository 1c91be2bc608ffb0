using System;

namespace EltaVex.Exceptions;

/// <summary>
/// Exception thrown when a Mac file operation fails
/// </summary>
public class MacFileException : ZalroNixException
{
    /// <summary>
    /// File name involved in the operation
    /// </summary>
    public string? FileName { get; }
    
    /// <summary>
    /// Type of file error that occurred
    /// </summary>
    public FileError ErrorType { get; }

    /// <summary>
    /// FileName stays null in this overload and the one taking an inner exception.
    /// </summary>
    public MacFileException(string message, FileError errorType) 
        : base(message)
    {
        ErrorType = errorType;
    }

    public MacFileException(string message, string fileName, FileError errorType) 
        : base(message)
    {
        FileName = fileName;
        ErrorType = errorType;
    }

    public MacFileException(string message, FileError errorType, Exception innerException) 
        : base(message, innerException)
    {
        ErrorType = errorType;
    }
}
