namespace X2Sdk.Constants
{
    /// <summary>
    /// File priority constants based on X2 SDK specifications
    /// </summary>
    public static class FilePriorities
    {
        /// <summary>
        /// Default priority for unspecified files
        /// </summary>
        public const int Default = 2;
        
        /// <summary>
        /// Actions file priority - use for device state changes
        /// </summary>
        public const int Actions = 4;
        
        /// <summary>
        /// Settings file priority - use for device configuration
        /// </summary>
        public const int Settings = 6;
        
        /// <summary>
        /// SensorState file priority - use for sensor state monitoring
        /// </summary>
        public const int SensorState = 8;
        
        /// <summary>
        /// Measurement file priority - MUST be highest for measurement data
        /// </summary>
        public const int Measurement = 10;
    }
}
