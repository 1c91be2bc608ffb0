namespace X2Sdk.Interfaces
{
    /// <summary>
    /// Reports transfer progress as a current value against a maximum, so callers derive a fraction
    /// from both; for example 3 of 12 chunks is a quarter done.
    /// </summary>
    public delegate void FileProgressEventHandler(string fileName, int currentProgress, int maxProgress);
    /// <summary>
    /// Carries a whole received file as bytes together with its name, which is how listeners tell
    /// files apart.
    /// </summary>
    public delegate void FileReceivedEventHandler(string fileName, byte[] fileData);

    /// <summary>
    /// SDK interface for X2 device connections
    /// </summary>
    public interface ISdkConnection
    {
        /// <summary>
        /// Gets whether the connection is open and active
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Open device connection.
        /// </summary>
        void Open();

        /// <summary>
        /// Close device connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Write a file to the device with optional timeout
        /// </summary>
        /// <param name="fileName">Name of file to write, i.e. Settings.xml</param>
        /// <param name="fileData">File data as byte array</param>
        /// <param name="progressCallback">Progress Change event to track writing progress</param>
        /// <param name="messageTimeouts">Timeout in milliseconds</param>
        void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler? progressCallback = null, long? messageTimeouts = null);

        /// <summary>
        /// Read a file from the device
        /// </summary>
        /// <param name="fileName">Name of file to read, i.e. Settings.xml</param>
        /// <param name="progressCallback">Progress Change event to track reading progress</param>
        /// <param name="timeout">Timeout in milliseconds for response</param>
        /// <returns>File data as byte array</returns>
        byte[] ReadFile(string fileName, FileProgressEventHandler? progressCallback = null, long? timeout = null);

        /// <summary>
        /// Event fired when a file is received from the device
        /// </summary>
        event FileReceivedEventHandler? FileReceived;

        /// <summary>
        /// Event fired when device is opened and connected
        /// </summary>
        event Action<ISdkConnection> Opened;

        /// <summary>
        /// Event fired when device is closed
        /// </summary>
        event Action<ISdkConnection> Closed;

        /// <summary>
        /// Event fired when background exception occurs
        /// </summary>
        event Action<ISdkConnection, Exception> BackgroundException;

        /// <summary>
        /// Gets the serial number address of the connected device, to which the SDK connection is established
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Gets name of device, to which the SDK connection is established
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Mute/Unmute background event for async file received
        /// </summary>
        /// <param name="mute">True to mute, false to unmute</param>
        void MuteAsyncFiles(bool mute);
    }
}
