namespace X2Sdk.Constants
{
    /// <summary>
    /// Constants specific to X2 SDK implementation
    /// </summary>
    public static class X2Constants
    {
        /// <summary>
        /// Default timeout in milliseconds for device operations
        /// </summary>
        public const int DefaultTimeoutMs = 2500;
        
        /// <summary>
        /// Maximum packet queue size for send and receive queues
        /// </summary>
        public const int MaxPacketQueue = 128;
        
        /// <summary>
        /// Initial delay after server connection to ensure stable connection
        /// </summary>
        public const int InitialConnectionDelayMs = 1500;
        
        /// <summary>
        /// Delay for device initialization after connection
        /// </summary>
        public const int DeviceInitializationDelayMs = 2000;
        
        /// <summary>
        /// Shortened timeout for receive operations to prevent blocking
        /// </summary>
        public const int FastReceiveTimeoutMs = 500;
        
        /// <summary>
        /// Standard delay for device operations after commands
        /// </summary>
        public const int StandardOperationDelayMs = 500;
        
        /// <summary>
        /// Short delay for device operations after success
        /// </summary>
        public const int ShortOperationDelayMs = 100;
        
        /// <summary>
        /// Chunk size for file transfers
        /// </summary>
        public const int FileTransferChunkSize = 256;
        
        /// <summary>
        /// Delay between sending file chunks
        /// </summary>
        public const int FileChunkDelayMs = 10;
        
        /// <summary>
        /// Maximum keepalive value for device results file (32-bit signed integer)
        /// </summary>
        public const int MaxKeepaliveValue = 2147483647; // int.MaxValue
        
        /// <summary>
        /// Connection timeout in milliseconds
        /// </summary>
        public const int ConnectionTimeoutMs = 5000;
        
        /// <summary>
        /// Delay to make sure the command has completed
        /// </summary>
        public const int CommandCompletionCheckDelayMs = 100;
        
        /// <summary>
        /// Shorter delay after successful operations to reduce device pauses
        /// </summary>
        public const int SuccessOperationDelayMs = 50;
        
        /// <summary>
        /// Short delay for attempts when no data is available
        /// </summary>
        public const int NoDataRetryDelayMs = 50;
        
        /// <summary>
        /// Default chunk size for file transfers in bytes
        /// </summary>
        public const int DefaultChunkSize = 1024;
        
        /// <summary>
        /// Maximum number of retry attempts for failed operations
        /// </summary>
        public const int MaxRetryAttempts = 3;
        
        /// <summary>
        /// Delay between retry attempts in milliseconds
        /// </summary>
        public const int RetryDelayMs = 1000;
        
        /// <summary>
        /// Buffer size for command responses (4KB)
        /// </summary>
        public const int CommandBufferSize = 4096;
        
        /// <summary>
        /// Delay after disconnect command
        /// </summary>
        public const int DisconnectionDelayMs = 500;
    }
}
