using System;

namespace EltaVex.Exceptions
{
    /// <summary>
    /// Exception thrown when connection issues occur with a device
    /// </summary>
    public class MacConnectionException : ZalroNixException
    {
        /// <summary>
        /// Gets the device address that caused the connection issue
        /// </summary>
        public string? DeviceAddress { get; }

        /// <summary>
        /// Initializes a new instance of the MacConnectionException class
        /// </summary>
        /// <param name="message">The error message</param>
        public MacConnectionException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the MacConnectionException class
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="deviceAddress">The device address that caused the connection issue</param>
        public MacConnectionException(string message, string deviceAddress) : base(message)
        {
            // Only this overload sets DeviceAddress. The message-only and inner-exception
            // overloads leave it null, so code that catches this exception must check it for null
            // before reporting the address. The value is stored exactly as passed, with no check
            // of its format.
            DeviceAddress = deviceAddress;
        }

        /// <summary>
        /// Initializes a new instance of the MacConnectionException class
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="innerException">The inner exception</param>
        public MacConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
