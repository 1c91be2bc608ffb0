namespace EltaVex.Hid;

/// <summary>
/// BU communication protocol command IDs
/// </summary>
public enum BuCommandIds : ushort
{
    /// <summary>
    /// Get device version information
    /// </summary>
    GetVersion = 0x0201,

    /// <summary>
    /// Read file from device
    /// </summary>
    ReadFile = 0x0202,

    /// <summary>
    /// Start of file (response to ReadFile)
    /// </summary>
    StartOfFile = 0x0203,

    /// <summary>
    /// File data packet (response to ReadFile)
    /// </summary>
    FileData = 0x0204,

    /// <summary>
    /// End of file (response to ReadFile)
    /// </summary>
    EndOfFile = 0x0205,

    /// <summary>
    /// Open file for writing
    /// </summary>
    OpenWrite = 0x0206,

    /// <summary>
    /// Write next data block
    /// </summary>
    WriteNext = 0x0207,

    /// <summary>
    /// Close file
    /// </summary>
    CloseFile = 0x0208,

    /// <summary>
    /// Host is ready
    /// </summary>
    HostReady = 0x0209,

    /// <summary>
    /// Device is ready
    /// </summary>
    DeviceReady = 0x020A,

    /// <summary>
    /// Asynchronous start of file
    /// </summary>
    AsyncStartOfFile = 0x020B,

    /// <summary>
    /// Asynchronous file data
    /// </summary>
    AsyncFileData = 0x020C,

    /// <summary>
    /// Asynchronous end of file
    /// </summary>
    AsyncEndOfFile = 0x020D,

    /// <summary>
    /// Enter probe mode
    /// </summary>
    ProbeMode = 0x0212,

    /// <summary>
    /// Mute asynchronous file reception
    /// </summary>
    MuteAsyncFiles = 0x0213,

    /// <summary>
    /// Set ACK state
    /// </summary>
    SetAck = 0x021A,

    /// <summary>
    /// Debug message
    /// </summary>
    DebugMessage = 0x021B,

    /// <summary>
    /// ACK response
    /// </summary>
    Ack = 0x021D,

    /// <summary>
    /// Ping command
    /// </summary>
    Ping = 0x02F0,

    /// <summary>
    /// Pong response to Ping
    /// </summary>
    Pong = 0x02F1,

    /// <summary>
    /// Linked other status
    /// </summary>
    LinkedOther = 0x02F2,

    /// <summary>
    /// Set access mode
    /// </summary>
    SetAccessMode = 0x02F4,

    /// <summary>
    /// Try again (busy state)
    /// </summary>
    TryAgain = 0x02F5
}

/// <summary>
/// Error codes for BU communication
/// </summary>
public enum BuErrorCodes : byte
{
    /// <summary>
    /// Operation successful
    /// </summary>
    Success = 0x00,

    /// <summary>
    /// Empty file
    /// </summary>
    EmptyFile = 0x01,

    /// <summary>
    /// File not found
    /// </summary>
    FileNotFound = 0x02,

    /// <summary>
    /// File write error
    /// </summary>
    FileWriteError = 0x03,

    /// <summary>
    /// Device busy
    /// </summary>
    Busy = 0x04,

    /// <summary>
    /// Command not implemented
    /// </summary>
    CmdNotImplemented = 0x05,

    /// <summary>
    /// Invalid parameters
    /// </summary>
    InvalidParameters = 0x06,

    /// <summary>
    /// Access denied
    /// </summary>
    AccessDenied = 0x07,

    /// <summary>
    /// Internal error
    /// </summary>
    InternalError = 0xFF
}
