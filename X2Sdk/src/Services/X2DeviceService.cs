/*
 * Keeps an observable picture of one device connection, its probe state and its latest
 * measurement, and raises change notifications so bound views can follow it. InitializeDeviceAsync
 * and DisconnectDeviceAsync only wait, then flip IsX2Connected and raise the connection events.
 * Incoming XML text arrives through HandleProbeStateData and HandleMeasurementData. Each handler
 * passes the text to its translator, copies the result into string properties, and advances
 * counters and the last-data timestamp. Every property setter notifies only when the value really
 * changes, and failures in the public methods are logged, counted in TotalErrorCount and reported
 * through DeviceError rather than thrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using X2Sdk.Models;
using X2Sdk.Translators;

namespace X2Sdk.Services
{
    /// <summary>
    /// Service responsible for X2 device management and data handling
    /// </summary>
    public class X2DeviceService : IX2DeviceService, INotifyPropertyChanged
    {
        /// <summary>
        /// Optional logger; every use goes through the null-conditional operator, so a service
        /// built without one still runs and simply writes no log entries.
        /// </summary>
        private readonly ILogger? _logger;
        /// <summary>
        /// Created once in the constructor and never replaced, so a view bound to SensorData keeps
        /// the same instance for the whole life of the service. It grows by one Measurement per
        /// successful HandleMeasurementData call, and no cap is applied here.
        /// </summary>
        private readonly ObservableCollection<Measurement> _sensorData;
        /// <summary>
        /// Each translator is created once and reused for every incoming XML document.
        /// </summary>
        private readonly SensorStateTranslator _stateTranslator = new SensorStateTranslator();
        private readonly MeasurementTranslator _measurementTranslator = new MeasurementTranslator();
        private MetaInfo? _deviceMetaInfo;
        
        // Device state backing fields
        private bool _isX2Connected = false;
        /// <summary>
        /// String state starts as empty rather than null, so bound views show blanks before any
        /// data arrives.
        /// </summary>
        private string _deviceName = string.Empty;
        private string _deviceSerial = string.Empty;
        private string _deviceArticleNumber = string.Empty;
        private string _deviceVersion = string.Empty;
        
        // Probe state backing fields
        private string _probeKey = string.Empty;
        private string _probeName = string.Empty;
        private string _probeType = string.Empty;
        private string _probeReadyStatus = string.Empty;
        private string _sensorStatus = string.Empty;
        
        // Sensor data state backing fields
        private bool _hasValidSensorData = false;
        private int _sensorDataCount = 0;
        /// <summary>
        /// MinValue is the "no data yet" marker that LastSensorDataTimeText turns into "Never".
        /// </summary>
        private DateTime _lastSensorDataTime = DateTime.MinValue;
        
        // Activity counters
        private int _probeStateChanges = 0;
        /// <summary>
        /// These counters are only incremented in this class, and nothing here resets them.
        /// </summary>
        private int _measurementCount = 0;
        private int _totalErrorCount = 0;
        private int _totalRecoveryAttempts = 0;
        
        // Measurement state backing fields
        private string _doseValue = string.Empty;
        private string _doseUnit = string.Empty;
        private string _doseRateValue = string.Empty;
        private string _doseRateUnit = string.Empty;
        private string _energyValue = string.Empty;
        private string _energyUnit = string.Empty;
        private string _exposureTimeValue = string.Empty;
        private string _exposureTimeUnit = string.Empty;
        private string _pulsesValue = string.Empty;
        private string _pulsesUnit = string.Empty;
        private string _currentValue = string.Empty;
        private string _currentUnit = string.Empty;
        private string _voltageValue = string.Empty;
        private string _voltageUnit = string.Empty;
        private string _temperatureValue = string.Empty;
        private string _temperatureUnit = string.Empty;
        private string _filtrationValue = string.Empty;
        private string _filtrationUnit = string.Empty;
        private string _measurementStatus = string.Empty;
        private string _measurementType = string.Empty;
        private bool _hasActiveMeasurement = false;

        /// <summary>
        /// The logger may be omitted, and the translators are always the built-in instances created
        /// by the field initializers.
        /// </summary>
        public X2DeviceService(ILogger? logger = null)
        {
            _logger = logger;
            _sensorData = new ObservableCollection<Measurement>();
        }

        #region Properties

        /// <summary>
        /// Each property in this region uses the same pattern: a public getter and a private setter
        /// that raises PropertyChanged only when the new value differs. Because of this, only this
        /// class can change the state, and feeding identical data twice produces no notifications.
        /// </summary>
        public bool IsX2Connected
        {
            get => _isX2Connected;
            private set
            {
                if (_isX2Connected != value)
                {
                    _isX2Connected = value;
                    OnPropertyChanged(nameof(IsX2Connected));
                }
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            private set
            {
                if (_deviceName != value)
                {
                    _deviceName = value;
                    OnPropertyChanged(nameof(DeviceName));
                }
            }
        }

        public string DeviceSerial
        {
            get => _deviceSerial;
            private set
            {
                if (_deviceSerial != value)
                {
                    _deviceSerial = value;
                    OnPropertyChanged(nameof(DeviceSerial));
                }
            }
        }

        public string DeviceArticleNumber
        {
            get => _deviceArticleNumber;
            private set
            {
                if (_deviceArticleNumber != value)
                {
                    _deviceArticleNumber = value;
                    OnPropertyChanged(nameof(DeviceArticleNumber));
                }
            }
        }

        public string DeviceVersion
        {
            get => _deviceVersion;
            private set
            {
                if (_deviceVersion != value)
                {
                    _deviceVersion = value;
                    OnPropertyChanged(nameof(DeviceVersion));
                }
            }
        }

        // Probe State Properties
        public string ProbeKey
        {
            get => _probeKey;
            private set
            {
                if (_probeKey != value)
                {
                    _probeKey = value;
                    OnPropertyChanged(nameof(ProbeKey));
                }
            }
        }

        public string ProbeName
        {
            get => _probeName;
            private set
            {
                if (_probeName != value)
                {
                    _probeName = value;
                    OnPropertyChanged(nameof(ProbeName));
                }
            }
        }

        public string ProbeType
        {
            get => _probeType;
            private set
            {
                if (_probeType != value)
                {
                    _probeType = value;
                    OnPropertyChanged(nameof(ProbeType));
                }
            }
        }

        public string ProbeReadyStatus
        {
            get => _probeReadyStatus;
            private set
            {
                if (_probeReadyStatus != value)
                {
                    _probeReadyStatus = value;
                    OnPropertyChanged(nameof(ProbeReadyStatus));
                }
            }
        }

        public string SensorStatus
        {
            get => _sensorStatus;
            private set
            {
                if (_sensorStatus != value)
                {
                    _sensorStatus = value;
                    OnPropertyChanged(nameof(SensorStatus));
                }
            }
        }

        // Sensor Data Properties
        public bool HasValidSensorData
        {
            get => _hasValidSensorData;
            private set
            {
                if (_hasValidSensorData != value)
                {
                    _hasValidSensorData = value;
                    OnPropertyChanged(nameof(HasValidSensorData));
                }
            }
        }

        /// <summary>
        /// Mirrors SensorData.Count. It is copied only after a successful add, so it can lag behind
        /// MeasurementCount when parsing fails.
        /// </summary>
        public int SensorDataCount
        {
            get => _sensorDataCount;
            private set
            {
                if (_sensorDataCount != value)
                {
                    _sensorDataCount = value;
                    OnPropertyChanged(nameof(SensorDataCount));
                }
            }
        }

        /// <summary>
        /// Its setter also notifies LastSensorDataTimeText, because that property is computed from
        /// this one and has no setter of its own to raise the event.
        /// </summary>
        public DateTime LastSensorDataTime
        {
            get => _lastSensorDataTime;
            private set
            {
                // DateTime.Now is compared exactly, so two handler calls within the same clock
                // tick raise no second notification.
                if (_lastSensorDataTime != value)
                {
                    _lastSensorDataTime = value;
                    OnPropertyChanged(nameof(LastSensorDataTime));
                    OnPropertyChanged(nameof(LastSensorDataTimeText));
                }
            }
        }

        /// <summary>
        /// Shows only the 24-hour time of day. For example, a reading at 2:05:09 PM becomes
        /// "14:05:09", so readings on different days with the same time look identical.
        /// </summary>
        public string LastSensorDataTimeText => LastSensorDataTime == DateTime.MinValue 
            ? "Never" 
            : LastSensorDataTime.ToString("HH:mm:ss");

        // Activity Counter Properties
        public int ProbeStateChanges
        {
            get => _probeStateChanges;
            private set
            {
                if (_probeStateChanges != value)
                {
                    _probeStateChanges = value;
                    OnPropertyChanged(nameof(ProbeStateChanges));
                }
            }
        }

        public int MeasurementCount
        {
            get => _measurementCount;
            private set
            {
                if (_measurementCount != value)
                {
                    _measurementCount = value;
                    OnPropertyChanged(nameof(MeasurementCount));
                }
            }
        }

        public int TotalErrorCount
        {
            get => _totalErrorCount;
            private set
            {
                if (_totalErrorCount != value)
                {
                    _totalErrorCount = value;
                    OnPropertyChanged(nameof(TotalErrorCount));
                }
            }
        }

        public int TotalRecoveryAttempts
        {
            get => _totalRecoveryAttempts;
            private set
            {
                if (_totalRecoveryAttempts != value)
                {
                    _totalRecoveryAttempts = value;
                    OnPropertyChanged(nameof(TotalRecoveryAttempts));
                }
            }
        }

        // Measurement Properties
        public string DoseValue
        {
            get => _doseValue;
            private set
            {
                if (_doseValue != value)
                {
                    _doseValue = value;
                    OnPropertyChanged(nameof(DoseValue));
                }
            }
        }

        public string DoseUnit
        {
            get => _doseUnit;
            private set
            {
                if (_doseUnit != value)
                {
                    _doseUnit = value;
                    OnPropertyChanged(nameof(DoseUnit));
                }
            }
        }

        public string DoseRateValue
        {
            get => _doseRateValue;
            private set
            {
                if (_doseRateValue != value)
                {
                    _doseRateValue = value;
                    OnPropertyChanged(nameof(DoseRateValue));
                }
            }
        }

        public string DoseRateUnit
        {
            get => _doseRateUnit;
            private set
            {
                if (_doseRateUnit != value)
                {
                    _doseRateUnit = value;
                    OnPropertyChanged(nameof(DoseRateUnit));
                }
            }
        }

        public string EnergyValue
        {
            get => _energyValue;
            private set
            {
                if (_energyValue != value)
                {
                    _energyValue = value;
                    OnPropertyChanged(nameof(EnergyValue));
                }
            }
        }

        public string EnergyUnit
        {
            get => _energyUnit;
            private set
            {
                if (_energyUnit != value)
                {
                    _energyUnit = value;
                    OnPropertyChanged(nameof(EnergyUnit));
                }
            }
        }

        public string ExposureTimeValue
        {
            get => _exposureTimeValue;
            private set
            {
                if (_exposureTimeValue != value)
                {
                    _exposureTimeValue = value;
                    OnPropertyChanged(nameof(ExposureTimeValue));
                }
            }
        }

        public string ExposureTimeUnit
        {
            get => _exposureTimeUnit;
            private set
            {
                if (_exposureTimeUnit != value)
                {
                    _exposureTimeUnit = value;
                    OnPropertyChanged(nameof(ExposureTimeUnit));
                }
            }
        }

        public string PulsesValue
        {
            get => _pulsesValue;
            private set
            {
                if (_pulsesValue != value)
                {
                    _pulsesValue = value;
                    OnPropertyChanged(nameof(PulsesValue));
                }
            }
        }

        public string CurrentValue
        {
            get => _currentValue;
            private set
            {
                if (_currentValue != value)
                {
                    _currentValue = value;
                    OnPropertyChanged(nameof(CurrentValue));
                }
            }
        }

        public string PulsesUnit
        {
            get => _pulsesUnit;
            private set
            {
                if (_pulsesUnit != value)
                {
                    _pulsesUnit = value;
                    OnPropertyChanged(nameof(PulsesUnit));
                }
            }
        }

        public string CurrentUnit
        {
            get => _currentUnit;
            private set
            {
                if (_currentUnit != value)
                {
                    _currentUnit = value;
                    OnPropertyChanged(nameof(CurrentUnit));
                }
            }
        }

        public string VoltageValue
        {
            get => _voltageValue;
            private set
            {
                if (_voltageValue != value)
                {
                    _voltageValue = value;
                    OnPropertyChanged(nameof(VoltageValue));
                }
            }
        }

        public string VoltageUnit
        {
            get => _voltageUnit;
            private set
            {
                if (_voltageUnit != value)
                {
                    _voltageUnit = value;
                    OnPropertyChanged(nameof(VoltageUnit));
                }
            }
        }

        public string TemperatureValue
        {
            get => _temperatureValue;
            private set
            {
                if (_temperatureValue != value)
                {
                    _temperatureValue = value;
                    OnPropertyChanged(nameof(TemperatureValue));
                }
            }
        }

        public string TemperatureUnit
        {
            get => _temperatureUnit;
            private set
            {
                if (_temperatureUnit != value)
                {
                    _temperatureUnit = value;
                    OnPropertyChanged(nameof(TemperatureUnit));
                }
            }
        }

        public string FiltrationValue
        {
            get => _filtrationValue;
            private set
            {
                if (_filtrationValue != value)
                {
                    _filtrationValue = value;
                    OnPropertyChanged(nameof(FiltrationValue));
                }
            }
        }

        public string FiltrationUnit
        {
            get => _filtrationUnit;
            private set
            {
                if (_filtrationUnit != value)
                {
                    _filtrationUnit = value;
                    OnPropertyChanged(nameof(FiltrationUnit));
                }
            }
        }

        public string MeasurementStatus
        {
            get => _measurementStatus;
            private set
            {
                if (_measurementStatus != value)
                {
                    _measurementStatus = value;
                    OnPropertyChanged(nameof(MeasurementStatus));
                }
            }
        }

        public string MeasurementType
        {
            get => _measurementType;
            private set
            {
                if (_measurementType != value)
                {
                    _measurementType = value;
                    OnPropertyChanged(nameof(MeasurementType));
                }
            }
        }

        /// <summary>
        /// This class only ever sets it to true, in UpdateMeasurementValues.
        /// </summary>
        public bool HasActiveMeasurement
        {
            get => _hasActiveMeasurement;
            private set
            {
                if (_hasActiveMeasurement != value)
                {
                    _hasActiveMeasurement = value;
                    OnPropertyChanged(nameof(HasActiveMeasurement));
                }
            }
        }

        /// <summary>
        /// Returns the live collection, not a copy. A caller that adds or removes items changes the
        /// service's data directly, and SensorDataCount is not refreshed until the next successful
        /// measurement.
        /// </summary>
        public ObservableCollection<Measurement> SensorData => _sensorData;

        #endregion

        #region Events

        /// <summary>
        /// All of these events are raised synchronously on the thread running the method that fires
        /// them.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Receives the plain texts "Connected" or "Disconnected".
        /// </summary>
        public event Action<string>? DeviceStatusChanged;
        public event Action<MetaInfo>? DeviceInitialized;
        public event Action? DeviceConnected;
        /// <summary>
        /// Carries a reason text; the only one raised here is the user-request message.
        /// </summary>
        public event Action<string>? DeviceDisconnected;
        /// <summary>
        /// Carries a message that combines a short context prefix with the exception message.
        /// </summary>
        public event Action<string>? DeviceError;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true once the delay has finished and the state and events are set. It returns
        /// false only when something inside the try block throws, and that includes an exception
        /// from a DeviceConnected or DeviceStatusChanged handler. In that case IsX2Connected is
        /// already true even though the result is false.
        /// </summary>
        public async Task<bool> InitializeDeviceAsync()
        {
            try
            {
                // The wait has no cancellation token, so every call takes at least about one
                // second.
                await Task.Delay(1000); // Simulate initialization
                
                // Set basic device info for testing
                SetBasicDeviceInfo("X2 Device", "1.0.0", "Fluke");
                
                // The flag is set before the events fire so that handlers reading IsX2Connected
                // already see the connected state.
                IsX2Connected = true;
                DeviceConnected?.Invoke();
                DeviceStatusChanged?.Invoke("Connected");
                return true;
            }
            catch (Exception ex)
            {
                // The error path leaves any state set before the throw in place; nothing is rolled
                // back.
                _logger?.LogError(ex, "Failed to initialize X2 device");
                TotalErrorCount++;
                DeviceError?.Invoke($"Initialization failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Does not check whether a device is connected. A second call raises both events again,
        /// although IsX2Connected notifies only on the first change. Handler exceptions are caught
        /// here as well and are counted as disconnection errors.
        /// </summary>
        public async Task DisconnectDeviceAsync()
        {
            try
            {
                await Task.Delay(500); // Simulate disconnection
                IsX2Connected = false;
                DeviceDisconnected?.Invoke("User requested disconnection");
                DeviceStatusChanged?.Invoke("Disconnected");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during X2 device disconnection");
                TotalErrorCount++;
                DeviceError?.Invoke($"Disconnection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the stored reference as it is, which can be null.
        /// </summary>
        public MetaInfo? GetDeviceMetaInfo()
        {
            return _deviceMetaInfo;
        }

        /// <summary>
        /// Writes through the property setters, so repeating the same name and version raises no
        /// PropertyChanged events.
        /// </summary>
        public void SetBasicDeviceInfo(string name, string version, string manufacturer)
        {
            DeviceName = name;
            DeviceVersion = version;
        }

        /// <summary>
        /// The change counter and timestamp advance before parsing. If the XML cannot be read, both
        /// still move forward while every probe property keeps its old value. This path does not
        /// touch HasValidSensorData or SensorData.
        /// </summary>
        public void HandleProbeStateData(string filePath, string xmlContent)
        {
            try
            {
                // Counts every call, including calls whose XML later fails to parse.
                ProbeStateChanges++;
                LastSensorDataTime = DateTime.Now;
                
                // Parse XML content and update properties
                ParseProbeStateXml(xmlContent);
            }
            catch (Exception ex)
            {
                // Exceptions from ParseProbeStateXml, including those from the translator, end up
                // here.
                _logger?.LogError(ex, "Error handling probe state data");
                TotalErrorCount++;
                DeviceError?.Invoke($"Probe state error: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a measurement, appends the Measurement read from the XML to SensorData and
        /// refreshes the status and value fields. Errors go to the log and DeviceError instead of
        /// being thrown.
        /// </summary>
        public void HandleMeasurementData(string filePath, string xmlContent)
        {
            try
            {
                // Count, timestamp and valid flag are set before the Measurement is read. If
                // reading or the add throws, these stay advanced while SensorData and
                // SensorDataCount do not change.
                MeasurementCount++;
                LastSensorDataTime = DateTime.Now;
                HasValidSensorData = true;
                
                // If reading throws, control jumps to the catch block before any status or value
                // property changes.
                var measurement = _measurementTranslator.Read(xmlContent);
                
                // Update measurement status properties
                UpdateMeasurementValues(measurement);
                
                // Add to sensor data collection
                SensorData.Add(measurement);
                // The count is read back from the collection rather than incremented. For example,
                // after three calls where the second had bad XML, MeasurementCount is 3 while
                // SensorDataCount is 2.
                SensorDataCount = SensorData.Count;
            }
            catch (Exception ex)
            {
                // Errors from the translator, from the property updates or from a
                // CollectionChanged handler of SensorData all arrive here.
                _logger?.LogError(ex, "Error handling measurement data");
                TotalErrorCount++;
                DeviceError?.Invoke($"Measurement data error: {ex.Message}");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Status and type follow the measurement's type. Each value and unit pair takes the item
        /// of its key; pairs without an item are blanked. A generic key (energy, time, filtration,
        /// totalfiltration, kv, voltage) fills its pair only when no specific key does.
        /// </summary>
        private void UpdateMeasurementValues(Measurement measurement)
        {
            // Only Progressed and Completed get fixed wording. Any other type is shown as
            // "Measurement: " followed by its enum name.
            MeasurementStatus = measurement.Type switch
            {
                X2Sdk.Models.MeasurementType.Progressed => "Measuring...",
                X2Sdk.Models.MeasurementType.Completed => "Measurement completed",
                _ => $"Measurement: {measurement.Type}"
            };
            // Stores the enum name, such as "Completed", separately from the friendlier status
            // text above.
            MeasurementType = measurement.Type.ToString();
            HasActiveMeasurement = true;

            // Keys are the property stems that PairOf looks up later, so each stem must match one
            // of the names passed to PairOf.
            var pairs = new Dictionary<string, MeasuredValue>();
            foreach (var item in measurement.Items)
            {
                // Matching ignores case, so "DoseRate" and "doserate" are treated alike. Keys that
                // match no case are ignored.
                switch (item.Key.ToLowerInvariant())
                {
                    // Specific keys use the indexer, so a later item with the same key replaces an
                    // earlier one. Generic keys use TryAdd, so they never replace anything. For
                    // example, "energy" 30 followed by "meanenergy" 28 ends with 28, and the
                    // reverse order also ends with 28.
                    case "dose": pairs["Dose"] = item.ScaledValue; break;
                    case "doserate": pairs["DoseRate"] = item.ScaledValue; break;
                    case "meanenergy": pairs["Energy"] = item.ScaledValue; break;
                    case "exposuretime": pairs["ExposureTime"] = item.ScaledValue; break;
                    case "pulses": pairs["Pulses"] = item.ScaledValue; break;
                    case "current": pairs["Current"] = item.ScaledValue; break;
                    case "kvp": pairs["Voltage"] = item.ScaledValue; break;
                    case "temperature": pairs["Temperature"] = item.ScaledValue; break;
                    case "tf": pairs["Filtration"] = item.ScaledValue; break;
                    // When two generic keys target the same stem, such as "kv" then "voltage", the
                    // first one seen wins.
                    case "energy": pairs.TryAdd("Energy", item.ScaledValue); break;
                    case "time": pairs.TryAdd("ExposureTime", item.ScaledValue); break;
                    case "filtration":
                    case "totalfiltration": pairs.TryAdd("Filtration", item.ScaledValue); break;
                    case "kv":
                    case "voltage": pairs.TryAdd("Voltage", item.ScaledValue); break;
                }
            }

            (DoseValue, DoseUnit) = PairOf(pairs, "Dose");
            (DoseRateValue, DoseRateUnit) = PairOf(pairs, "DoseRate");
            (EnergyValue, EnergyUnit) = PairOf(pairs, "Energy");
            (ExposureTimeValue, ExposureTimeUnit) = PairOf(pairs, "ExposureTime");
            (PulsesValue, PulsesUnit) = PairOf(pairs, "Pulses");
            (CurrentValue, CurrentUnit) = PairOf(pairs, "Current");
            (VoltageValue, VoltageUnit) = PairOf(pairs, "Voltage");
            (TemperatureValue, TemperatureUnit) = PairOf(pairs, "Temperature");
            (FiltrationValue, FiltrationUnit) = PairOf(pairs, "Filtration");
        }

        /// <summary>
        /// An item without a number shows "---" with its unit.
        /// </summary>
        private static (string Value, string Unit) PairOf(Dictionary<string, MeasuredValue> pairs, string name) =>
            pairs.TryGetValue(name, out var value)
                ? (value.Value?.ToString(CultureInfo.InvariantCulture) ?? "---", value.Unit ?? string.Empty)
                : (string.Empty, string.Empty);

        /// <summary>
        /// Reads the probe state as MacBaseUnit does. Malformed XML throws to the caller's catch.
        /// </summary>
        private void ParseProbeStateXml(string xmlContent)
        {
            // The whole state is read before any property is assigned, so a read failure leaves
            // every probe property unchanged.
            var state = _stateTranslator.Read(xmlContent);
            ProbeKey = state.Key;
            ProbeName = state.Name;
            // Stores the enum name of the probe type.
            ProbeType = state.Type.ToString();
            // Every status other than Ready, whatever its value, is shown as "Not Ready", while
            // SensorStatus below keeps the exact enum name.
            ProbeReadyStatus = state.Status == X2Sdk.Models.SensorStatus.Ready ? "Ready" : "Not Ready";
            SensorStatus = state.Status.ToString();
        }

        /// <summary>
        /// Virtual so a subclass can add work around the notification. The event is raised with
        /// this service as the sender, and handlers run before the setter returns.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
