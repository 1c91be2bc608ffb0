/*
 * Defines the contract for a device service that reports an X2 device's connection state,
 * identity, probe status, counters and latest readings as read-only properties, and raises
 * PropertyChanged so bound views can follow them. Lifecycle changes are also announced through
 * separate events, which carry a MetaInfo on initialization and message strings on disconnect,
 * status change and error. Callers drive it with asynchronous initialize and disconnect calls and
 * pass probe-state and measurement XML in through the two handler methods.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using X2Sdk.Models;

namespace X2Sdk.Services
{
    public interface IX2DeviceService : INotifyPropertyChanged
    {
        bool IsX2Connected { get; }
        string DeviceName { get; }
        string DeviceSerial { get; }
        string DeviceArticleNumber { get; }
        string DeviceVersion { get; }
        string ProbeKey { get; }
        string ProbeName { get; }
        string ProbeType { get; }
        string ProbeReadyStatus { get; }
        string SensorStatus { get; }
        bool HasValidSensorData { get; }
        int SensorDataCount { get; }
        /// <summary>
        /// Paired with a text form of the same timestamp for direct display.
        /// </summary>
        DateTime LastSensorDataTime { get; }
        string LastSensorDataTimeText { get; }
        int ProbeStateChanges { get; }
        int MeasurementCount { get; }
        int TotalErrorCount { get; }
        int TotalRecoveryAttempts { get; }
        /// <summary>
        /// Each reading comes as a value string plus a separate unit string.
        /// </summary>
        string DoseValue { get; }
        string DoseUnit { get; }
        string DoseRateValue { get; }
        string DoseRateUnit { get; }
        string EnergyValue { get; }
        string EnergyUnit { get; }
        string ExposureTimeValue { get; }
        string ExposureTimeUnit { get; }
        string PulsesValue { get; }
        string PulsesUnit { get; }
        string CurrentValue { get; }
        string CurrentUnit { get; }
        string VoltageValue { get; }
        string VoltageUnit { get; }
        string TemperatureValue { get; }
        string TemperatureUnit { get; }
        string FiltrationValue { get; }
        string FiltrationUnit { get; }
        string MeasurementStatus { get; }
        string MeasurementType { get; }
        bool HasActiveMeasurement { get; }
        ObservableCollection<Measurement> SensorData { get; }
        
        event Action<string>? DeviceStatusChanged;
        event Action<MetaInfo>? DeviceInitialized;
        event Action? DeviceConnected;
        event Action<string>? DeviceDisconnected;
        event Action<string>? DeviceError;
        
        Task<bool> InitializeDeviceAsync();
        Task DisconnectDeviceAsync();
        MetaInfo GetDeviceMetaInfo();
        void SetBasicDeviceInfo(string name, string version, string manufacturer);
        /// <summary>
        /// Receives XML already loaded as a string together with the path it came from.
        /// </summary>
        void HandleProbeStateData(string filePath, string xmlContent);
        void HandleMeasurementData(string filePath, string xmlContent);
    }
}
