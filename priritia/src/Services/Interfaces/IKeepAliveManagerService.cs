namespace priritia.Services.Interfaces
{
    /// <summary>
    /// Manages system sleep prevention based on device and Excel connection status
    /// </summary>
    public interface IKeepAliveManagerService
    {
        /// <summary>
        /// Indicates whether the system is currently preventing sleep
        /// </summary>
        bool IsPreventingSleep { get; }
        
        /// <summary>
        /// Indicates whether the sensor is connected
        /// </summary>
        bool IsSensorConnected { get; }
        
        /// <summary>
        /// Indicates whether the device is connected
        /// </summary>
        bool IsDeviceConnected { get; }
        
        /// <summary>
        /// Indicates whether Excel is connected
        /// </summary>
        bool IsExcelConnected { get; }
        
        /// <summary>
        /// Indicates whether export is enabled
        /// </summary>
        bool IsExportEnabled { get; }
        
        /// <summary>
        /// Updates the sensor connection status
        /// </summary>
        /// <param name="isConnected">True if the sensor is connected, false otherwise</param>
        void UpdateSensorStatus(bool isConnected);
        
        /// <summary>
        /// Updates the device connection status
        /// </summary>
        /// <param name="isConnected">True if the device is connected, false otherwise</param>
        void UpdateDeviceStatus(bool isConnected);
        
        /// <summary>
        /// Updates the Excel connection status
        /// </summary>
        /// <param name="isConnected">True if Excel is connected, false otherwise</param>
        void UpdateExcelConnectionStatus(bool isConnected);
        
        /// <summary>
        /// Updates the export status
        /// </summary>
        /// <param name="isEnabled">True if export is enabled, false otherwise</param>
        void UpdateExportStatus(bool isEnabled);
        
        /// <summary>
        /// Disables sleep prevention immediately and releases any assertions
        /// </summary>
        void DisableSleepPrevention();
        
        /// <summary>
        /// Refreshes the sleep prevention state by releasing current assertions and
        /// re-evaluating whether to prevent sleep
        /// </summary>
        void RefreshSleepPrevention();
    }
} 
