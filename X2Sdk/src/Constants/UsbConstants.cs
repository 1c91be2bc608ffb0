namespace X2Sdk.Constants
{
    /// <summary>
    /// Constants for USB operations and timing in X2 SDK
    /// </summary>
    public static class UsbConstants
    {
        /// <summary>
        /// Main event processing loop interval in milliseconds
        /// </summary>
        public const int EventProcessingIntervalMs = 100;
        
        /// <summary>
        /// Error recovery delay in milliseconds
        /// </summary>
        public const int ErrorRecoveryDelayMs = 1000;
        
        /// <summary>
        /// Delay to wait for device setup completion in milliseconds
        /// </summary>
        public const int DeviceReadyDelayMs = 500;
        
        /// <summary>
        /// USB transfer timeout in milliseconds
        /// </summary>
        public const int ReceiveTimeoutMs = 100;
        
        /// <summary>
        /// Delay between USB reading attempts in milliseconds
        /// </summary>
        public const int ShortPollingDelayMs = 10;
        
        /// <summary>
        /// Connection establishment delay in milliseconds
        /// </summary>
        public const int ConnectionEstablishmentDelayMs = 100;
        
        /// <summary>
        /// Connection closure delay in milliseconds
        /// </summary>
        public const int ConnectionClosureDelayMs = 50;
        
        /// <summary>
        /// File write operation delay in milliseconds
        /// </summary>
        public const int FileWriteDelayMs = 100;
        
        /// <summary>
        /// File read operation delay in milliseconds
        /// </summary>
        public const int FileReadDelayMs = 100;
        
        /// <summary>
        /// Buffer size for USB communications in bytes
        /// </summary>
        public const int BufferSize = 4096;
        
        /// <summary>
        /// Small buffer size for control responses in bytes
        /// </summary>
        public const int SmallBufferSize = 256;
        
        /// <summary>
        /// Medium buffer size for standard responses in bytes
        /// </summary>
        public const int MediumBufferSize = 512;
        
        /// <summary>
        /// Large buffer size for complex responses in bytes
        /// </summary>
        public const int LargeBufferSize = 1024;
    }
}
