/*
 * Presents X2 instrument state, probe status, measurement readings and spreadsheet connection
 * state as bindable properties for the main page. Each constructor picks one device source: an
 * IX2DeviceService, a MacBaseUnit, or neither for demo mode, and at most one of the two is ever
 * stored. Most getters read the service when it exists and otherwise fall back to private fields
 * that the MacBaseUnit event handlers write. Those handlers then raise PropertyChanged, often
 * queued to the UI thread through MainThread. Device identity falls back to DeviceStatus and Excel
 * connection state comes from the ExcelViewModel, whose changes are re-raised under this class's
 * names, and Dispose detaches the handlers the constructors attached.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.Services;
using priritia.Controllers;
using priritia.ViewModels;
using priritia.Services.Interfaces;

namespace priritia.ViewModels;

/// <summary>
/// PropertyChanged is raised only through OnPropertyChanged. Some handlers call it directly and
/// others queue it with BeginInvokeOnMainThread, so listeners can receive events either on the
/// thread that delivered a device event or on the UI thread.
/// </summary>
public class MainPageViewModel : INotifyPropertyChanged
{
    // Use the shared service for device communication
    private readonly X2Sdk.Services.IX2DeviceService? _deviceService;
    /// <summary>
    /// Null whenever _deviceService is set, and the service is null whenever this is set; both are
    /// null in demo mode. Which one is non-null decides which set of events is subscribed and which
    /// set Dispose detaches.
    /// </summary>
    private readonly X2Sdk.Devices.MacBaseUnit? _macBaseUnit; // Keep for backwards compatibility
    /// <summary>
    /// Told of device and sensor connection changes by the connect and disconnect handlers; the
    /// same instance is also handed to DeviceStatus and to any ExcelViewModel the constructor
    /// builds.
    /// </summary>
    private readonly priritia.Controllers.KeepAliveController _keepAliveController;
    /// <summary>
    /// Changed only through IsUsbConnected; within this class only OnMacBaseUnitDeviceConnected and
    /// OnMacBaseUnitDeviceDisconnected assign it, and outside code may also use the public setter.
    /// </summary>
    private bool _isUsbConnected;
    /// <summary>
    /// The getters read this field only when Excel is null; otherwise Excel's own flag wins, both
    /// in IsExcelConnected and in IsBothConnected.
    /// </summary>
    private bool _isExcelConnected;
    /// <summary>
    /// Fallback for IsX2Connected, consulted only when no device service exists; set true by the
    /// connect and initialize handlers and false on disconnect.
    /// </summary>
    private bool _isX2Connected;
    private bool _hasValidSensorData;
    /// <summary>
    /// Fallback counters, shown only without a device service. OnSensorConnected adds one to
    /// _sensorDataCount per sensor-connect event, and OnDeviceDisconnected sets all of these
    /// counters back to zero.
    /// </summary>
    private int _sensorDataCount;
    private int _probeStateChanges;
    private int _measurementCount;
    private int _totalErrorCount;
    private int _totalRecoveryAttempts;
    /// <summary>
    /// Set true by every live value and every full measurement, and set false only by
    /// OnClearLiveMeasurements.
    /// </summary>
    private bool _hasActiveMeasurement;

    /// <summary>
    /// DeviceStatus and CurrentMeasurement are created new in every constructor, while Excel is
    /// either created new or is the instance the caller passes in.
    /// </summary>
    public DeviceStatusViewModel DeviceStatus { get; private set; }
    public MeasurementViewModel CurrentMeasurement { get; private set; }
    public ExcelViewModel Excel { get; private set; }
    /// <summary>
    /// Holds one SensorViewModel per sensor Key: OnSensorConnected updates an existing entry in
    /// place or adds a new one, and OnSensorDisconnected removes the entry with that Key.
    /// </summary>
    public ObservableCollection<SensorViewModel> Sensors { get; private set; }

    public bool IsUsbConnected
    {
        get => _isUsbConnected;
        set
        {
            // The guard keeps a repeated assignment of the same value from raising events. On a
            // real change, the three properties computed from this flag are re-raised as well so
            // their bindings refresh.
            if (_isUsbConnected != value)
            {
                _isUsbConnected = value;
                OnPropertyChanged(nameof(IsUsbConnected));
                OnPropertyChanged(nameof(IsBothConnected));
                OnPropertyChanged(nameof(DeviceStatusText));
                OnPropertyChanged(nameof(ConnectionStatusText));
            }
        }
    }

    public bool IsExcelConnected
    {
        // Prefers Excel's own flag; the private field only stands in when Excel is missing, which
        // is why the setter writes to both.
        get => Excel?.IsExcelConnected ?? _isExcelConnected;
        set 
        {
            if (_isExcelConnected != value)
            {
                _isExcelConnected = value;
                // Keeps Excel in step so that the getter, which reads Excel first, returns the
                // value just set.
                if (Excel != null)
                    Excel.IsExcelConnected = value;
                OnPropertyChanged(nameof(IsExcelConnected));
                OnPropertyChanged(nameof(IsBothConnected));
            }
        }
    }

    public string ExcelActiveCell
    {
        // Passes straight through to Excel; with no Excel it reads as an empty string and
        // assignments are dropped.
        get => Excel?.ExcelActiveCell ?? string.Empty;
        set
        {
            if (Excel != null)
                Excel.ExcelActiveCell = value;
        }
    }

    public string DeviceStatusText 
    {
        get
        {
            // Conditions are checked in order. USB true with X2 true gives the initialized text,
            // USB true alone gives the initializing text, and USB false gives the not-connected
            // text even when X2 reports connected.
            if (IsUsbConnected && IsX2Connected)
                return "Device connected and initialized";
            else if (IsUsbConnected)
                return "Device detected, initializing...";
            else
                return "No instrmuent connected";
        }
    }

    /// <summary>
    /// Uses the same Excel-first rule as IsExcelConnected. For example, USB true with Excel
    /// reporting false yields false, whatever the private field holds.
    /// </summary>
    public bool IsBothConnected => IsUsbConnected && (Excel?.IsExcelConnected ?? _isExcelConnected);

    public string ConnectionStatusText
    {
        get
        {
            // X2 is checked first, so a connected X2 reads "Fully Connected" even while
            // IsUsbConnected is false; USB alone gives the initializing text.
            if (IsX2Connected)
                return "Fully Connected";
            else if (IsUsbConnected)
                return "USB Connected, X2 Initializing...";
            else
                return "Not Connected";
        }
    }

    /// <summary>
    /// Each read-through property returns the service's value when a service was supplied, and
    /// otherwise the matching fallback field or DeviceStatus value. For the int, bool and DateTime
    /// ones, ?. produces a nullable result, so ?? applies only when the service itself is null; for
    /// strings it also applies when the service returns null.
    /// </summary>
    public bool IsX2Connected => _deviceService?.IsX2Connected ?? _isX2Connected;
    /// <summary>
    /// Device identity falls back to DeviceStatus rather than to a local field, so without a
    /// service these values are filled when OnDeviceInitialized passes the MetaInfo to
    /// DeviceStatus.
    /// </summary>
    public string DeviceName => _deviceService?.DeviceName ?? DeviceStatus.DeviceName;
    public string DeviceSerial => _deviceService?.DeviceSerial ?? DeviceStatus.DeviceSerial;
    public string DeviceArticleNumber => _deviceService?.DeviceArticleNumber ?? DeviceStatus.DeviceArticleNumber;
    public string DeviceVersion => _deviceService?.DeviceVersion ?? DeviceStatus.DeviceVersion;
    public string ProbeKey => _deviceService?.ProbeKey ?? _probeKey;
    public string ProbeName => _deviceService?.ProbeName ?? _probeName;
    public string ProbeType => _deviceService?.ProbeType ?? _probeType;
    public string ProbeReadyStatus => _deviceService?.ProbeReadyStatus ?? _probeReadyStatus;
    public string SensorStatus => _deviceService?.SensorStatus ?? _sensorStatus;
    public bool HasValidSensorData => _deviceService?.HasValidSensorData ?? _hasValidSensorData;
    public int SensorDataCount => _deviceService?.SensorDataCount ?? _sensorDataCount;
    public DateTime LastSensorDataTime => _deviceService?.LastSensorDataTime ?? _lastSensorDataTime;
    /// <summary>
    /// Without a service this is always the empty string, even though the MacBaseUnit handlers do
    /// update LastSensorDataTime.
    /// </summary>
    public string LastSensorDataTimeText => _deviceService?.LastSensorDataTimeText ?? "";
    public int ProbeStateChanges => _deviceService?.ProbeStateChanges ?? _probeStateChanges;
    public int MeasurementCount => _deviceService?.MeasurementCount ?? _measurementCount;
    public int TotalErrorCount => _deviceService?.TotalErrorCount ?? _totalErrorCount;
    public int TotalRecoveryAttempts => _deviceService?.TotalRecoveryAttempts ?? _totalRecoveryAttempts;

    // Measurement properties - use shared service when available, fall back to local properties
    public string DoseValue => _deviceService?.DoseValue ?? _doseValue;
    public string DoseUnit => _deviceService?.DoseUnit ?? _doseUnit;
    public string DoseRateValue => _deviceService?.DoseRateValue ?? _doseRateValue;
    public string DoseRateUnit => _deviceService?.DoseRateUnit ?? _doseRateUnit;
    /// <summary>
    /// Pairs with no service counterpart read local fields in every mode. They are written only by
    /// the live-value, full-measurement and reset paths, all of which are driven by MacBaseUnit
    /// events.
    /// </summary>
    public string TubeVoltageValue => _tubeVoltageValue; // Not in service yet
    public string TubeVoltageUnit => _tubeVoltageUnit; // Not in service yet
    public string EnergyValue => _deviceService?.EnergyValue ?? _energyValue;
    public string EnergyUnit => _deviceService?.EnergyUnit ?? _energyUnit;
    public string ExposureTimeValue => _deviceService?.ExposureTimeValue ?? _exposureTimeValue;
    public string ExposureTimeUnit => _deviceService?.ExposureTimeUnit ?? _exposureTimeUnit;
    public string PulsesValue => _deviceService?.PulsesValue ?? _pulsesValue;
    public string PulsesUnit => _deviceService?.PulsesUnit ?? _pulsesUnit;
    public string CurrentValue => _deviceService?.CurrentValue ?? _currentValue;
    public string CurrentUnit => _deviceService?.CurrentUnit ?? _currentUnit;
    public string VoltageValue => _deviceService?.VoltageValue ?? _voltageValue;
    public string VoltageUnit => _deviceService?.VoltageUnit ?? _voltageUnit;
    public string TemperatureValue => _deviceService?.TemperatureValue ?? _temperatureValue;
    public string TemperatureUnit => _deviceService?.TemperatureUnit ?? _temperatureUnit;
    public string FiltrationValue => _deviceService?.FiltrationValue ?? _filtrationValue;
    public string FiltrationUnit => _deviceService?.FiltrationUnit ?? _filtrationUnit;
    public string HalfValueLayerValue => _halfValueLayerValue; // Not in service yet
    public string HalfValueLayerUnit => _halfValueLayerUnit; // Not in service yet
    public string LuminousValue => _luminousValue; // Not in service yet
    public string LuminousUnit => _luminousUnit; // Not in service yet
    /// <summary>
    /// Recomputed on every read from the current unit. For example, unit "lx" yields "Illuminance"
    /// and an empty unit yields "Light Sensor", so any code that changes _luminousUnit must also
    /// raise LuminousLabel.
    /// </summary>
    public string LuminousLabel => GetLuminousLabel(_luminousUnit); // Dynamic based on unit
    public string DosePerPulseValue => _dosePerPulseValue; // Not in service yet
    public string DosePerPulseUnit => _dosePerPulseUnit; // Not in service yet
    public string DoseLengthProductValue => _doseLengthProductValue; // Not in service yet
    public string DoseLengthProductUnit => _doseLengthProductUnit; // Not in service yet
    public string PulseRateValue => _pulseRateValue; // Not in service yet
    public string PulseRateUnit => _pulseRateUnit; // Not in service yet
    public string MeasurementStatus => _deviceService?.MeasurementStatus ?? _measurementStatus;
    public string MeasurementType => _deviceService?.MeasurementType ?? _measurementType;
    public bool HasActiveMeasurement => _deviceService?.HasActiveMeasurement ?? _hasActiveMeasurement;

    public event PropertyChangedEventHandler? PropertyChanged;
    
    // Fallback properties for when service is not available
    private string _deviceStatusText = "No device connected";
    /// <summary>
    /// Fallback probe texts start as "Not Connected" and then move through "Initializing..." on
    /// connect, "Unknown" on initialize and the sensor's own values on sensor connect; disconnect
    /// restores "Not Connected".
    /// </summary>
    private string _probeKey = "Not Connected";
    private string _probeName = "Not Connected";
    private string _probeType = "Not Connected";
    private string _probeReadyStatus = "Not Connected";
    private string _sensorStatus = "Not Connected";
    /// <summary>
    /// DateTime.MinValue marks that no sensor data has arrived yet; OnDeviceDisconnected restores
    /// it.
    /// </summary>
    private DateTime _lastSensorDataTime = DateTime.MinValue;
    /// <summary>
    /// Every measurement value starts as "---" and every unit as empty. ResetAllMeasurementValues
    /// restores exactly these pairs, so a pair added here also needs an assignment and a
    /// notification there.
    /// </summary>
    private string _doseValue = "---";
    private string _doseUnit = "";
    private string _doseRateValue = "---";
    private string _doseRateUnit = "";
    private string _tubeVoltageValue = "---";
    private string _tubeVoltageUnit = "";
    private string _energyValue = "---";
    private string _energyUnit = "";
    private string _exposureTimeValue = "---";
    private string _exposureTimeUnit = "";
    private string _pulsesValue = "---";
    private string _pulsesUnit = "";
    private string _currentValue = "---";
    private string _currentUnit = "";
    private string _voltageValue = "---";
    private string _voltageUnit = "";
    private string _temperatureValue = "---";
    private string _temperatureUnit = "";
    private string _filtrationValue = "---";
    private string _filtrationUnit = "";
    private string _halfValueLayerValue = "---";
    private string _halfValueLayerUnit = "";
    private string _luminousValue = "---";
    private string _luminousUnit = "";
    private string _dosePerPulseValue = "---";
    private string _dosePerPulseUnit = "";
    private string _doseLengthProductValue = "---";
    private string _doseLengthProductUnit = "";
    private string _pulseRateValue = "---";
    private string _pulseRateUnit = "";
    /// <summary>
    /// Initial status texts. OnClearLiveMeasurements later sets the type to an empty string, not
    /// back to "Unknown".
    /// </summary>
    private string _measurementStatus = "No measurement";
    private string _measurementType = "Unknown";

    /// <summary>
    /// Service mode: builds fresh child view models with no Excel service, stores the device
    /// service and attaches to its events. The MacBaseUnit stays null, so Dispose detaches only the
    /// service handlers.
    /// </summary>
    public MainPageViewModel(X2Sdk.Services.IX2DeviceService deviceService, KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator)
    {
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        // Passes null in the position where the Excel-service constructors pass their
        // IExcelService.
        Excel = new ExcelViewModel(keepAliveController, excelCommunicator, null);
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = deviceService;
        _macBaseUnit = null;
        _keepAliveController = keepAliveController;
        // These two subscriptions forward child changes under this class's property names; Dispose
        // removes them again.
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;

        SubscribeToDeviceServiceEvents();
    }

    /// <summary>
    /// Same as the service constructor above, except that Excel is the caller's ExcelViewModel. It
    /// must be non-null, because its PropertyChanged is subscribed immediately.
    /// </summary>
    public MainPageViewModel(X2Sdk.Services.IX2DeviceService deviceService, KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, ExcelViewModel excelViewModel)
    {
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = excelViewModel; // Use the provided ExcelViewModel instance
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = deviceService;
        _macBaseUnit = null;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;

        SubscribeToDeviceServiceEvents();
    }

    /// <summary>
    /// MacBaseUnit mode: no service is stored, so every read-through property uses the fallback
    /// fields. The handlers attached by SubscribeToMacBaseUnitEvents keep those fields up to date.
    /// </summary>
    public MainPageViewModel(X2Sdk.Devices.MacBaseUnit macBaseUnit, KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator)
    {
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = new ExcelViewModel(keepAliveController, excelCommunicator, null);
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = null;
        _macBaseUnit = macBaseUnit;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;

        SubscribeToMacBaseUnitEvents();
    }

    /// <summary>
    /// Same as the MacBaseUnit constructor above, but the new ExcelViewModel receives the given
    /// IExcelService.
    /// </summary>
    public MainPageViewModel(X2Sdk.Devices.MacBaseUnit macBaseUnit, KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, IExcelService excelService)
    {
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = new ExcelViewModel(keepAliveController, excelCommunicator, excelService);
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = null;
        _macBaseUnit = macBaseUnit;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;

        SubscribeToMacBaseUnitEvents();
    }
    
    // Constructor without X2 device service/MacBaseUnit (for demo mode)
    public MainPageViewModel(KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator)
    {
        // Demo mode: with neither source, no device events are attached. Properties show the
        // fallback defaults unless the public MacBaseUnit connect handlers are called directly.
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = new ExcelViewModel(keepAliveController, excelCommunicator, null);
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = null;
        _macBaseUnit = null;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;
    }

    // Constructor: demo mode without X2 device service/MacBaseUnit (with ExcelService)
    public MainPageViewModel(KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, IExcelService excelService)
    {
        // Demo mode with an IExcelService handed to the new ExcelViewModel; device state again
        // comes only from the fallback fields.
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = new ExcelViewModel(keepAliveController, excelCommunicator, excelService);
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = null;
        _macBaseUnit = null;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;
    }
    
    // Constructor with existing ExcelViewModel instance (shared between AppShell and MainPageViewModel)
    public MainPageViewModel(X2Sdk.Devices.MacBaseUnit macBaseUnit, KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, ExcelViewModel excelViewModel)
    {
        // MacBaseUnit mode with a caller-supplied ExcelViewModel, which must not be null because
        // of the subscription just below.
        DeviceStatus = new DeviceStatusViewModel(keepAliveController);
        CurrentMeasurement = new MeasurementViewModel();
        Excel = excelViewModel; // Use the provided ExcelViewModel instance
        Sensors = new ObservableCollection<SensorViewModel>();
        
        _deviceService = null;
        _macBaseUnit = macBaseUnit;
        _keepAliveController = keepAliveController;
        DeviceStatus.PropertyChanged += OnDeviceStatusPropertyChanged;
        Excel.PropertyChanged += OnExcelPropertyChanged;

        SubscribeToMacBaseUnitEvents();
    }

    private void SubscribeToDeviceServiceEvents()
    {
        // Does nothing when the service is null. Dispose removes exactly these six handlers, so
        // any subscription added here needs a matching removal there.
        if (_deviceService != null)
        {
            _deviceService.PropertyChanged += OnDeviceServicePropertyChanged;
            _deviceService.DeviceStatusChanged += OnDeviceStatusChanged;
            // OnDeviceInitialized is shared with the MacBaseUnit path. With a service, its
            // fallback writes are hidden because the getters prefer the service's values.
            _deviceService.DeviceInitialized += OnDeviceInitialized;
            _deviceService.DeviceConnected += OnDeviceConnected;
            _deviceService.DeviceDisconnected += OnDeviceDisconnected;
            _deviceService.DeviceError += OnDeviceError;
        }
    }

    private void SubscribeToMacBaseUnitEvents()
    {
        // Connect and disconnect go through OnMacBaseUnitDeviceConnected and
        // OnMacBaseUnitDeviceDisconnected, which set IsUsbConnected before running the shared
        // handlers.
        if (_macBaseUnit != null)
        {
            // Device lifecycle events
            _macBaseUnit.DeviceConnected += OnMacBaseUnitDeviceConnected;
            _macBaseUnit.DeviceDisconnected += OnMacBaseUnitDeviceDisconnected;
            _macBaseUnit.DeviceInitialized += OnDeviceInitialized;
            
            // Probe state events  
            _macBaseUnit.SensorConnected += OnSensorConnected;
            _macBaseUnit.SensorDisconnected += OnSensorDisconnected;
            
            // Measurement events
            _macBaseUnit.MeasurementReceived += OnMeasurementReceived;
            // Live values and full measurements write the same fallback value/unit pairs;
            // whichever arrives last wins until ClearLiveMeasurements resets them.
            _macBaseUnit.LiveValueReceived += OnLiveValueReceived;
            _macBaseUnit.ClearLiveMeasurements += OnClearLiveMeasurements;
        }
    }
    private void OnDeviceServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Translates a service property name into the name this class exposes, and ignores any
        // name not listed. Because the case labels use nameof on IX2DeviceService, renaming a
        // service property is caught at compile time.
        switch (e.PropertyName)
        {
            // One service change here is re-raised as the two status texts that are computed from
            // IsX2Connected.
            case nameof(IX2DeviceService.IsX2Connected):
                OnPropertyChanged(nameof(IsX2Connected));
                OnPropertyChanged(nameof(IsBothConnected));
                OnPropertyChanged(nameof(DeviceStatusText));
                OnPropertyChanged(nameof(ConnectionStatusText));
                break;
            case nameof(IX2DeviceService.DeviceName):
                OnPropertyChanged(nameof(DeviceName));
                break;
            case nameof(IX2DeviceService.DeviceSerial):
                OnPropertyChanged(nameof(DeviceSerial));
                break;
            case nameof(IX2DeviceService.DeviceArticleNumber):
                OnPropertyChanged(nameof(DeviceArticleNumber));
                break;
            case nameof(IX2DeviceService.DeviceVersion):
                OnPropertyChanged(nameof(DeviceVersion));
                break;
            case nameof(IX2DeviceService.ProbeKey):
                OnPropertyChanged(nameof(ProbeKey));
                break;
            case nameof(IX2DeviceService.ProbeName):
                OnPropertyChanged(nameof(ProbeName));
                break;
            case nameof(IX2DeviceService.ProbeType):
                OnPropertyChanged(nameof(ProbeType));
                break;
            case nameof(IX2DeviceService.ProbeReadyStatus):
                OnPropertyChanged(nameof(ProbeReadyStatus));
                break;
            case nameof(IX2DeviceService.SensorStatus):
                OnPropertyChanged(nameof(SensorStatus));
                break;
            case nameof(IX2DeviceService.HasValidSensorData):
                OnPropertyChanged(nameof(HasValidSensorData));
                break;
            case nameof(IX2DeviceService.SensorDataCount):
                OnPropertyChanged(nameof(SensorDataCount));
                break;
            case nameof(IX2DeviceService.LastSensorDataTime):
                OnPropertyChanged(nameof(LastSensorDataTime));
                break;
            case nameof(IX2DeviceService.LastSensorDataTimeText):
                OnPropertyChanged(nameof(LastSensorDataTimeText));
                break;
            case nameof(IX2DeviceService.ProbeStateChanges):
                OnPropertyChanged(nameof(ProbeStateChanges));
                break;
            case nameof(IX2DeviceService.MeasurementCount):
                OnPropertyChanged(nameof(MeasurementCount));
                break;
            case nameof(IX2DeviceService.TotalErrorCount):
                OnPropertyChanged(nameof(TotalErrorCount));
                break;
            case nameof(IX2DeviceService.TotalRecoveryAttempts):
                OnPropertyChanged(nameof(TotalRecoveryAttempts));
                break;
            // Measurement properties - notify UI when they change
            case nameof(IX2DeviceService.DoseValue):
                OnPropertyChanged(nameof(DoseValue));
                break;
            case nameof(IX2DeviceService.DoseUnit):
                OnPropertyChanged(nameof(DoseUnit));
                break;
            case nameof(IX2DeviceService.DoseRateValue):
                OnPropertyChanged(nameof(DoseRateValue));
                break;
            case nameof(IX2DeviceService.DoseRateUnit):
                OnPropertyChanged(nameof(DoseRateUnit));
                break;
            case nameof(IX2DeviceService.EnergyValue):
                OnPropertyChanged(nameof(EnergyValue));
                break;
            case nameof(IX2DeviceService.EnergyUnit):
                OnPropertyChanged(nameof(EnergyUnit));
                break;
            case nameof(IX2DeviceService.ExposureTimeValue):
                OnPropertyChanged(nameof(ExposureTimeValue));
                break;
            case nameof(IX2DeviceService.ExposureTimeUnit):
                OnPropertyChanged(nameof(ExposureTimeUnit));
                break;
            case nameof(IX2DeviceService.PulsesValue):
                OnPropertyChanged(nameof(PulsesValue));
                break;
            case nameof(IX2DeviceService.PulsesUnit):
                OnPropertyChanged(nameof(PulsesUnit));
                break;
            case nameof(IX2DeviceService.CurrentValue):
                OnPropertyChanged(nameof(CurrentValue));
                break;
            case nameof(IX2DeviceService.CurrentUnit):
                OnPropertyChanged(nameof(CurrentUnit));
                break;
            case nameof(IX2DeviceService.VoltageValue):
                OnPropertyChanged(nameof(VoltageValue));
                break;
            case nameof(IX2DeviceService.VoltageUnit):
                OnPropertyChanged(nameof(VoltageUnit));
                break;
            case nameof(IX2DeviceService.TemperatureValue):
                OnPropertyChanged(nameof(TemperatureValue));
                break;
            case nameof(IX2DeviceService.TemperatureUnit):
                OnPropertyChanged(nameof(TemperatureUnit));
                break;
            case nameof(IX2DeviceService.FiltrationValue):
                OnPropertyChanged(nameof(FiltrationValue));
                break;
            case nameof(IX2DeviceService.FiltrationUnit):
                OnPropertyChanged(nameof(FiltrationUnit));
                break;
            // A status or type change also re-raises HasActiveMeasurement, so a binding to it
            // re-reads the service.
            case nameof(IX2DeviceService.MeasurementStatus):
                OnPropertyChanged(nameof(MeasurementStatus));
                OnPropertyChanged(nameof(HasActiveMeasurement));
                break;
            case nameof(IX2DeviceService.MeasurementType):
                OnPropertyChanged(nameof(MeasurementType));
                OnPropertyChanged(nameof(HasActiveMeasurement));
                break;
            case nameof(IX2DeviceService.HasActiveMeasurement):
                OnPropertyChanged(nameof(HasActiveMeasurement));
                break;
        }
    }

    /// <summary>
    /// Raised by the service with a status string; the notification makes bindings re-read
    /// DeviceStatusText.
    /// </summary>
    private void OnDeviceStatusChanged(string status)
    {
        _deviceStatusText = status;
        OnPropertyChanged(nameof(DeviceStatusText));
    }

    /// <summary>
    /// Runs for both sources once the device reports its MetaInfo. Probe fallbacks move from
    /// "Initializing..." to "Unknown" until a sensor event supplies real values. DeviceStatus
    /// receives the meta information, which is why the four device-identity properties are
    /// re-raised: without a service they read DeviceStatus.
    /// </summary>
    private void OnDeviceInitialized(MetaInfo metaInfo)
    {
        // Setting this true lets DeviceStatusText report the initialized text once IsUsbConnected
        // is also true.
        _isX2Connected = true;
        _probeKey = "Unknown";
        _probeName = "Unknown";
        _probeType = "Unknown";
        _probeReadyStatus = "Unknown";
        _sensorStatus = "No Sensor";
        
        // Update our DeviceStatus view model with the full meta information
        DeviceStatus.UpdateDeviceInfo(metaInfo);
        
        OnPropertyChanged(nameof(ProbeKey));
        OnPropertyChanged(nameof(ProbeName));
        OnPropertyChanged(nameof(ProbeType));
        OnPropertyChanged(nameof(ProbeReadyStatus));
        OnPropertyChanged(nameof(SensorStatus));
        OnPropertyChanged(nameof(IsX2Connected));
        OnPropertyChanged(nameof(DeviceStatusText));
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(DeviceSerial));
        OnPropertyChanged(nameof(DeviceArticleNumber));
        OnPropertyChanged(nameof(DeviceVersion));
    }

    /// <summary>
    /// Shared connect handler; with a MacBaseUnit it runs after IsUsbConnected is set. Worked case
    /// in that mode: USB true plus _isX2Connected true makes DeviceStatusText read "Device
    /// connected and initialized" and ConnectionStatusText read "Fully Connected" at once, before
    /// OnDeviceInitialized arrives.
    /// </summary>
    private void OnDeviceConnected()
    {
        _isX2Connected = true;
        _probeKey = "Initializing...";
        _probeName = "Initializing...";
        _probeType = "Initializing...";
        _probeReadyStatus = "Initializing...";
        _sensorStatus = "Initializing...";
        _deviceStatusText = "Device connected - initializing...";
        
        // Mark immediately as connected and preliminarily initialized
        DeviceStatus.IsConnected = true;
        
        // Notify controller of connection
        _keepAliveController?.UpdateDeviceStatus(true);
        
        // Ensure preliminary initialization status so run buttons appear
        if (DeviceStatus.DeviceMetaInfo == null && !DeviceStatus.IsInitializing)
        {
            // Three cases: with no MetaInfo and no initialization under way, SetInitializing is
            // called; MetaInfo already held is re-applied through UpdateDeviceInfo; with no
            // MetaInfo while already initializing, nothing changes, so repeated connect events do
            // not restart initialization.
            DeviceStatus.SetInitializing();
        }
        else if (DeviceStatus.DeviceMetaInfo != null)
        {
            // Update device info with existing MetaInfo from service
            DeviceStatus.UpdateDeviceInfo(DeviceStatus.DeviceMetaInfo);
        }
        
        // These notifications are raised directly, on the thread that delivered the connect event.
        OnPropertyChanged(nameof(IsX2Connected));
        OnPropertyChanged(nameof(ProbeKey));
        OnPropertyChanged(nameof(ProbeName));
        OnPropertyChanged(nameof(ProbeType));
        OnPropertyChanged(nameof(ProbeReadyStatus));
        OnPropertyChanged(nameof(SensorStatus));
        OnPropertyChanged(nameof(DeviceStatusText));
        OnPropertyChanged(nameof(ConnectionStatusText));
    }

    /// <summary>
    /// Returns every probe and counter fallback to its starting value, clears DeviceStatus, then
    /// re-raises each affected name. Measurement value pairs and Sensors are left as they are; only
    /// ClearLiveMeasurements or a new measurement replaces those values.
    /// </summary>
    private void OnDeviceDisconnected(string reason)
    {
        _isX2Connected = false;
        // The reason is embedded in the text, for example "Device disconnected: Device
        // disconnected" when OnMacBaseUnitDeviceDisconnected passes its fixed reason.
        _deviceStatusText = $"Device disconnected: {reason}";
        
        // Update our DeviceStatus view model
        DeviceStatus.IsConnected = false;
        
        // Notify controller of disconnection
        _keepAliveController?.UpdateDeviceStatus(false);
        
        // Reset probe properties
        _probeKey = "Not Connected";
        _probeName = "Not Connected";
        _probeType = "Not Connected";
        _probeReadyStatus = "Not Connected";
        _sensorStatus = "Not Connected";
        _hasValidSensorData = false;
        _sensorDataCount = 0;
        _lastSensorDataTime = DateTime.MinValue;
        _probeStateChanges = 0;
        _measurementCount = 0;
        _totalErrorCount = 0;
        _totalRecoveryAttempts = 0;
        
        // Reset device info
        DeviceStatus.ResetDeviceInfo();
        
        OnPropertyChanged(nameof(IsX2Connected));
        OnPropertyChanged(nameof(ProbeKey));
        OnPropertyChanged(nameof(ProbeName));
        OnPropertyChanged(nameof(ProbeType));
        OnPropertyChanged(nameof(ProbeReadyStatus));
        OnPropertyChanged(nameof(SensorStatus));
        OnPropertyChanged(nameof(HasValidSensorData));
        OnPropertyChanged(nameof(SensorDataCount));
        OnPropertyChanged(nameof(LastSensorDataTime));
        OnPropertyChanged(nameof(LastSensorDataTimeText));
        OnPropertyChanged(nameof(ProbeStateChanges));
        OnPropertyChanged(nameof(MeasurementCount));
        OnPropertyChanged(nameof(TotalErrorCount));
        OnPropertyChanged(nameof(TotalRecoveryAttempts));
        OnPropertyChanged(nameof(DeviceStatusText));
        OnPropertyChanged(nameof(ConnectionStatusText));
    }

    private void OnDeviceError(string error)
    {
        // Handle device errors if needed
    }

    /// <summary>
    /// Copies the sensor's key, name, type and readiness into the probe fallbacks. A null key or
    /// name becomes "N/A", and readiness reads "Ready" only for SensorStatus.Ready. Each call also
    /// counts one sensor data event and stamps the current local time.
    /// </summary>
    private void OnSensorConnected(SensorState sensorState)
    {
        _probeKey = sensorState.Key ?? "N/A";
        _probeName = sensorState.Name ?? "N/A";
        _probeType = sensorState.Type.ToString() ?? "Unknown";
        _probeReadyStatus = sensorState.Status == X2Sdk.Models.SensorStatus.Ready ? "Ready" : "Not Ready";
        _sensorStatus = "Connected";
        _hasValidSensorData = true;
        // Counts connect events, not distinct sensors: the same sensor connecting twice adds two.
        _sensorDataCount++;
        _lastSensorDataTime = DateTime.Now;
        
        // Notify controller of sensor connection
        _keepAliveController?.UpdateSensorStatus(true);
        
        OnPropertyChanged(nameof(ProbeKey));
        OnPropertyChanged(nameof(ProbeName));
        OnPropertyChanged(nameof(ProbeType));
        OnPropertyChanged(nameof(ProbeReadyStatus));
        OnPropertyChanged(nameof(SensorStatus));
        OnPropertyChanged(nameof(HasValidSensorData));
        OnPropertyChanged(nameof(SensorDataCount));
        OnPropertyChanged(nameof(LastSensorDataTime));
        OnPropertyChanged(nameof(LastSensorDataTimeText));
        
        // Update or add sensor to the collection
        var existingSensor = Sensors.FirstOrDefault(s => s.Key == sensorState.Key);
        // Matching is by Key, so a second connect for a known sensor replaces its SensorState
        // instead of adding a duplicate entry.
        if (existingSensor != null)
        {
            existingSensor.SensorState = sensorState;
        }
        else
        {
            Sensors.Add(new SensorViewModel(sensorState));
        }
    }

    /// <summary>
    /// Marks the probe as disconnected but keeps the last key, name and type texts, the data count
    /// and the time stamp.
    /// </summary>
    private void OnSensorDisconnected(SensorState sensorState)
    {
        _sensorStatus = "Disconnected";
        _probeReadyStatus = "Disconnected";
        _hasValidSensorData = false;
        
        // Notify controller of sensor disconnection
        _keepAliveController?.UpdateSensorStatus(false);
        
        OnPropertyChanged(nameof(SensorStatus));
        OnPropertyChanged(nameof(ProbeReadyStatus));
        OnPropertyChanged(nameof(HasValidSensorData));
        
        // Remove a sensor from the collection if we had one
        var existingSensor = Sensors.FirstOrDefault(s => s.Key == sensorState.Key);
        // A disconnect for a Key that is not in Sensors leaves the collection unchanged.
        if (existingSensor != null)
        {
            Sensors.Remove(existingSensor);
        }
    }
    /// <summary>
    /// Returns every value pair to "---" with an empty unit, ends the active measurement and blanks
    /// the type. ResetAllMeasurementValues raises its own value notifications, so only the three
    /// status names are raised here.
    /// </summary>
    private void OnClearLiveMeasurements()
    {
        // Clear all measurement values - no null assignment
        ResetAllMeasurementValues();
        _measurementStatus = "No measurement";
        _measurementType = "";
        _hasActiveMeasurement = false;
        
        // Queued through MainThread.BeginInvokeOnMainThread, which runs the notifications on the
        // UI thread; the field writes above have already happened on the calling thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(MeasurementStatus));
            OnPropertyChanged(nameof(MeasurementType));
            OnPropertyChanged(nameof(HasActiveMeasurement));
        });
    }

    /// <summary>
    /// Stores the measurement in CurrentMeasurement first, then rebuilds every shown value pair
    /// from its items.
    /// </summary>
    private void OnMeasurementReceived(Measurement measurement)
    {
        CurrentMeasurement.Measurement = measurement;
        
        // Update local properties from the measurement object
        UpdateMeasurementPropertiesFromObject(measurement);
    }

    /// <summary>
    /// Updates one value/unit pair per live value, chosen from the lowercased ItemKey: an exact key
    /// match first, otherwise the first matching substring rule in the default branch. A null
    /// ItemKey becomes empty and matches no pair, but like every key it still marks the measurement
    /// active. A null Value passes null to FormatValue and leaves the unit empty.
    /// </summary>
    private void OnLiveValueReceived(LiveValue liveValue)
    {
        _hasActiveMeasurement = true;

        // Lowercasing makes "KVP" and "kvp" hit the same case label, and the invariant culture
        // keeps the casing independent of the user's locale.
        var key = liveValue.ItemKey?.ToLowerInvariant() ?? "";
        switch (key)
        {
            case "kvp":
                _tubeVoltageValue = FormatValue(liveValue.Value?.Value);
                _tubeVoltageUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(TubeVoltageValue));
                    OnPropertyChanged(nameof(TubeVoltageUnit));
                });
                break;
            case "dose":
                _doseValue = FormatValue(liveValue.Value?.Value);
                _doseUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(DoseValue));
                    OnPropertyChanged(nameof(DoseUnit));
                });
                break;
            case "exposuretime":
                _exposureTimeValue = FormatValue(liveValue.Value?.Value);
                _exposureTimeUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(ExposureTimeValue));
                    OnPropertyChanged(nameof(ExposureTimeUnit));
                });
                break;
            case "hvl":
                _halfValueLayerValue = FormatValue(liveValue.Value?.Value);
                _halfValueLayerUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(HalfValueLayerValue));
                    OnPropertyChanged(nameof(HalfValueLayerUnit));
                });
                break;
            case "doserate":
                _doseRateValue = FormatValue(liveValue.Value?.Value);
                _doseRateUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(DoseRateValue));
                    OnPropertyChanged(nameof(DoseRateUnit));
                });
                break;
            case "pulses":
                _pulsesValue = FormatValue(liveValue.Value?.Value);
                _pulsesUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(PulsesValue));
                    OnPropertyChanged(nameof(PulsesUnit));
                });
                break;
            case "tf":
                _filtrationValue = FormatValue(liveValue.Value?.Value);
                _filtrationUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(FiltrationValue));
                    OnPropertyChanged(nameof(FiltrationUnit));
                });
                break;
            case "doseperpulse":
                _dosePerPulseValue = FormatValue(liveValue.Value?.Value);
                _dosePerPulseUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(DosePerPulseValue));
                    OnPropertyChanged(nameof(DosePerPulseUnit));
                });
                break;
            case "doselengthproduct":
                _doseLengthProductValue = FormatValue(liveValue.Value?.Value);
                _doseLengthProductUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(DoseLengthProductValue));
                    OnPropertyChanged(nameof(DoseLengthProductUnit));
                });
                break;
            case "pulserate":
                _pulseRateValue = FormatValue(liveValue.Value?.Value);
                _pulseRateUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(PulseRateValue));
                    OnPropertyChanged(nameof(PulseRateUnit));
                });
                break;
            case "meanenergy":
                _energyValue = FormatValue(liveValue.Value?.Value);
                _energyUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(EnergyValue));
                    OnPropertyChanged(nameof(EnergyUnit));
                });
                break;
            // Both light keys share one pair; LuminousLabel is re-raised because it depends on the
            // unit just written.
            case "luminance":
            case "illuminance":
                _luminousValue = FormatValue(liveValue.Value?.Value);
                _luminousUnit = liveValue.Value?.Unit ?? "";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(LuminousValue));
                    OnPropertyChanged(nameof(LuminousUnit));
                    OnPropertyChanged(nameof(LuminousLabel));
                });
                break;
            // Substring rules are tried in this order and the first match wins: "avgdoserate" goes
            // to dose rate, "kvpeak" to tube voltage, "kvenergy" skips the kv rule because it
            // contains "energy" and goes to energy, "risetime" to exposure time, and "pulsecount"
            // to pulses. A key that matches none of them changes no pair.
            default:
                // Handle any other numeric values based on partial matches
                if (key.Contains("doserate"))
                {
                    _doseRateValue = FormatValue(liveValue.Value?.Value);
                    _doseRateUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(DoseRateValue));
                        OnPropertyChanged(nameof(DoseRateUnit));
                    });
                }
                else if (key.Contains("kv") && !key.Contains("energy"))
                {
                    _tubeVoltageValue = FormatValue(liveValue.Value?.Value);
                    _tubeVoltageUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(TubeVoltageValue));
                        OnPropertyChanged(nameof(TubeVoltageUnit));
                    });
                }
                else if (key.Contains("energy"))
                {
                    _energyValue = FormatValue(liveValue.Value?.Value);
                    _energyUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(EnergyValue));
                        OnPropertyChanged(nameof(EnergyUnit));
                    });
                }
                else if (key.Contains("time"))
                {
                    _exposureTimeValue = FormatValue(liveValue.Value?.Value);
                    _exposureTimeUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(ExposureTimeValue));
                        OnPropertyChanged(nameof(ExposureTimeUnit));
                    });
                }
                else if (key.Contains("pulse"))
                {
                    _pulsesValue = FormatValue(liveValue.Value?.Value);
                    _pulsesUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(PulsesValue));
                        OnPropertyChanged(nameof(PulsesUnit));
                    });
                }
                else if (key.Contains("hvl"))
                {
                    _halfValueLayerValue = FormatValue(liveValue.Value?.Value);
                    _halfValueLayerUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(HalfValueLayerValue));
                        OnPropertyChanged(nameof(HalfValueLayerUnit));
                    });
                }
                else if (key.Contains("filtration") || key.Contains("tf"))
                {
                    // The "tf" substring also catches any other key that contains those two
                    // letters in a row and was not claimed by an earlier rule.
                    _filtrationValue = FormatValue(liveValue.Value?.Value);
                    _filtrationUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(FiltrationValue));
                        OnPropertyChanged(nameof(FiltrationUnit));
                    });
                }
                else if (key.Contains("luminance") || key.Contains("illuminance") || key.Contains("luminous"))
                {
                    _luminousValue = FormatValue(liveValue.Value?.Value);
                    _luminousUnit = liveValue.Value?.Unit ?? "";
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(LuminousValue));
                        OnPropertyChanged(nameof(LuminousUnit));
                        OnPropertyChanged(nameof(LuminousLabel));
                    });
                }
                break;
        }

        // Queued once for every live value, whichever branch ran, because _hasActiveMeasurement
        // was set at the top.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(HasActiveMeasurement));
        });
    }

    /// <summary>
    /// Restores every value pair to "---" with an empty unit, then queues one batch of
    /// notifications for all of them plus LuminousLabel. Status, type and the active flag are left
    /// for the callers to set.
    /// </summary>
    private void ResetAllMeasurementValues()
    {
        _doseValue = "---";
        _doseUnit = "";
        _doseRateValue = "---";
        _doseRateUnit = "";
        _tubeVoltageValue = "---";
        _tubeVoltageUnit = "";
        _energyValue = "---";
        _energyUnit = "";
        _exposureTimeValue = "---";
        _exposureTimeUnit = "";
        _pulsesValue = "---";
        _pulsesUnit = "";
        _currentValue = "---";
        _currentUnit = "";
        _voltageValue = "---";
        _voltageUnit = "";
        _temperatureValue = "---";
        _temperatureUnit = "";
        _filtrationValue = "---";
        _filtrationUnit = "";
        _halfValueLayerValue = "---";
        _halfValueLayerUnit = "";
        _luminousValue = "---";
        _luminousUnit = "";
        _dosePerPulseValue = "---";
        _dosePerPulseUnit = "";
        _doseLengthProductValue = "---";
        _doseLengthProductUnit = "";
        _pulseRateValue = "---";
        _pulseRateUnit = "";

        // One queued batch covers all pairs; a new pair must be added both to the assignments
        // above and to this list, or bindings keep showing the old text.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(DoseValue));
            OnPropertyChanged(nameof(DoseUnit));
            OnPropertyChanged(nameof(DoseRateValue));
            OnPropertyChanged(nameof(DoseRateUnit));
            OnPropertyChanged(nameof(TubeVoltageValue));
            OnPropertyChanged(nameof(TubeVoltageUnit));
            OnPropertyChanged(nameof(EnergyValue));
            OnPropertyChanged(nameof(EnergyUnit));
            OnPropertyChanged(nameof(ExposureTimeValue));
            OnPropertyChanged(nameof(ExposureTimeUnit));
            OnPropertyChanged(nameof(PulsesValue));
            OnPropertyChanged(nameof(PulsesUnit));
            OnPropertyChanged(nameof(CurrentValue));
            OnPropertyChanged(nameof(CurrentUnit));
            OnPropertyChanged(nameof(VoltageValue));
            OnPropertyChanged(nameof(VoltageUnit));
            OnPropertyChanged(nameof(TemperatureValue));
            OnPropertyChanged(nameof(TemperatureUnit));
            OnPropertyChanged(nameof(FiltrationValue));
            OnPropertyChanged(nameof(FiltrationUnit));
            OnPropertyChanged(nameof(HalfValueLayerValue));
            OnPropertyChanged(nameof(HalfValueLayerUnit));
            OnPropertyChanged(nameof(LuminousValue));
            OnPropertyChanged(nameof(LuminousUnit));
            OnPropertyChanged(nameof(LuminousLabel));
            OnPropertyChanged(nameof(DosePerPulseValue));
            OnPropertyChanged(nameof(DosePerPulseUnit));
            OnPropertyChanged(nameof(DoseLengthProductValue));
            OnPropertyChanged(nameof(DoseLengthProductUnit));
            OnPropertyChanged(nameof(PulseRateValue));
            OnPropertyChanged(nameof(PulseRateUnit));
        });
    }

    /// <summary>
    /// Rebuilds the shown values from a full measurement. It clears every pair, sets type and
    /// status, then fills pairs from the items by lowercased key and ignores unknown keys. Every
    /// type marks the measurement active. For example, Progressed shows "Measuring...", and any other
    /// type X that is not Completed shows "Measurement: X".
    /// </summary>
    private void UpdateMeasurementPropertiesFromObject(Measurement measurement)
    {
        // Reset all values first - no Gray dots possible
        ResetAllMeasurementValues();

        // Update measurement type and status
        _measurementType = measurement.Type.ToString();
        if (measurement.Type == X2Sdk.Models.MeasurementType.Progressed) // 1
        {
            _measurementStatus = "Measuring...";
            _hasActiveMeasurement = true;
        }
        else if (measurement.Type == X2Sdk.Models.MeasurementType.Completed) // 2
        {
            _measurementStatus = "Measurement completed";
            _hasActiveMeasurement = true;
        }
        else
        {
            _measurementStatus = $"Measurement: {measurement.Type}";
            _hasActiveMeasurement = true;
        }

        // Update measurement values
        foreach (var item in measurement.Items)
        {
            // Keys are lowercased before matching, so "MeanEnergy" and "meanenergy" both fill the
            // energy pair, and the shown number is the item's ScaledValue.
            switch (item.Key.ToLowerInvariant())
            {
                case "kvp":
                    UpdateMeasurementProperty(item.ScaledValue, ref _tubeVoltageValue, ref _tubeVoltageUnit, nameof(TubeVoltageValue), nameof(TubeVoltageUnit));
                    break;
                case "dose":
                    UpdateMeasurementProperty(item.ScaledValue, ref _doseValue, ref _doseUnit, nameof(DoseValue), nameof(DoseUnit));
                    break;
                case "exposuretime":
                    UpdateMeasurementProperty(item.ScaledValue, ref _exposureTimeValue, ref _exposureTimeUnit, nameof(ExposureTimeValue), nameof(ExposureTimeUnit));
                    break;
                case "hvl":
                    UpdateMeasurementProperty(item.ScaledValue, ref _halfValueLayerValue, ref _halfValueLayerUnit, nameof(HalfValueLayerValue), nameof(HalfValueLayerUnit));
                    break;
                case "doserate":
                    UpdateMeasurementProperty(item.ScaledValue, ref _doseRateValue, ref _doseRateUnit, nameof(DoseRateValue), nameof(DoseRateUnit));
                    break;
                case "pulses":
                    UpdateMeasurementProperty(item.ScaledValue, ref _pulsesValue, ref _pulsesUnit, nameof(PulsesValue), nameof(PulsesUnit));
                    break;
                case "tf":
                    UpdateMeasurementProperty(item.ScaledValue, ref _filtrationValue, ref _filtrationUnit, nameof(FiltrationValue), nameof(FiltrationUnit));
                    break;
                case "doseperpulse":
                    UpdateMeasurementProperty(item.ScaledValue, ref _dosePerPulseValue, ref _dosePerPulseUnit, nameof(DosePerPulseValue), nameof(DosePerPulseUnit));
                    break;
                case "doselengthproduct":
                    UpdateMeasurementProperty(item.ScaledValue, ref _doseLengthProductValue, ref _doseLengthProductUnit, nameof(DoseLengthProductValue), nameof(DoseLengthProductUnit));
                    break;
                case "pulserate":
                    UpdateMeasurementProperty(item.ScaledValue, ref _pulseRateValue, ref _pulseRateUnit, nameof(PulseRateValue), nameof(PulseRateUnit));
                    break;
                case "meanenergy":
                    UpdateMeasurementProperty(item.ScaledValue, ref _energyValue, ref _energyUnit, nameof(EnergyValue), nameof(EnergyUnit));
                    break;
                case "luminance":
                case "illuminance":
                    // The label is queued separately because UpdateMeasurementProperty raises only
                    // the value and unit names it is given.
                    UpdateMeasurementProperty(item.ScaledValue, ref _luminousValue, ref _luminousUnit, nameof(LuminousValue), nameof(LuminousUnit));
                    // Also update the label
                    MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(LuminousLabel)));
                    break;
                // Handle general/unknown itemKeys that might map to specific types
                case "energy":
                    // Generic keys fill a pair only while it still shows "---" from the reset, so
                    // item order within one measurement decides the result. If "meanenergy" comes
                    // before "energy", the meanenergy value is kept; if "energy" comes first,
                    // "meanenergy" overwrites it afterwards.
                    if (string.IsNullOrEmpty(_energyValue) || _energyValue == "---")
                    {
                        UpdateMeasurementProperty(item.ScaledValue, ref _energyValue, ref _energyUnit, nameof(EnergyValue), nameof(EnergyUnit));
                    }
                    break;
                case "time":
                    if (string.IsNullOrEmpty(_exposureTimeValue) || _exposureTimeValue == "---")
                    {
                        UpdateMeasurementProperty(item.ScaledValue, ref _exposureTimeValue, ref _exposureTimeUnit, nameof(ExposureTimeValue), nameof(ExposureTimeUnit));
                    }
                    break;
                case "filtration":
                case "totalfiltration":
                    if (string.IsNullOrEmpty(_filtrationValue) || _filtrationValue == "---")
                    {
                        UpdateMeasurementProperty(item.ScaledValue, ref _filtrationValue, ref _filtrationUnit, nameof(FiltrationValue), nameof(FiltrationUnit));
                    }
                    break;
                // The current and temperature pairs are filled only here, from full measurements;
                // live values have no branch for them.
                case "current":
                    UpdateMeasurementProperty(item.ScaledValue, ref _currentValue, ref _currentUnit, nameof(CurrentValue), nameof(CurrentUnit));
                    break;
                // "kv" and "voltage" both fill the tube-voltage pair, and only when "kvp" has not
                // already set it in this measurement.
                case "kv":
                case "voltage":
                    if (string.IsNullOrEmpty(_tubeVoltageValue) || _tubeVoltageValue == "---")
                    {
                        UpdateMeasurementProperty(item.ScaledValue, ref _tubeVoltageValue, ref _tubeVoltageUnit, nameof(TubeVoltageValue), nameof(TubeVoltageUnit));
                    }
                    break;
                case "temperature":
                    UpdateMeasurementProperty(item.ScaledValue, ref _temperatureValue, ref _temperatureUnit, nameof(TemperatureValue), nameof(TemperatureUnit));
                    break;
                default:
                    break;
            }
        }

        // Type, status and the active flag are announced last, after all the per-item
        // notifications have been queued.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(MeasurementType));
            OnPropertyChanged(nameof(MeasurementStatus));
            OnPropertyChanged(nameof(HasActiveMeasurement));
        });
    }

    /// <summary>
    /// Writes through the ref fields so one helper serves every pair, then raises the two given
    /// property names on the UI thread. A null measuredValue changes nothing, leaving the pair as
    /// the caller's reset left it. A null inner value shows "---" while the unit is still copied,
    /// so a null value with unit "kV" shows "---" beside "kV".
    /// </summary>
    private void UpdateMeasurementProperty(MeasuredValue? measuredValue, ref string valueField, ref string unitField, string valuePropName, string unitPropName)
    {
        if (measuredValue != null)
        {
            if (measuredValue.Value != null)
            {
                valueField = FormatValue(measuredValue.Value);
            }
            else
            {
                valueField = "---";
            }
            unitField = measuredValue.Unit ?? "";
            
            // Notify on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(valuePropName);
                OnPropertyChanged(unitPropName);
            });
        }
    }

    /// <summary>
    /// Raises the event synchronously on the calling thread; callers that need the UI thread wrap
    /// the call in MainThread.BeginInvokeOnMainThread themselves. Derived classes may override it.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Detaches exactly the handlers the chosen constructor attached, then disposes Excel and
    /// empties Sensors. Nothing in this class calls it, so the owner must; once it has run, device
    /// events no longer reach this object.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from device service events
        if (_deviceService != null)
        {
            _deviceService.PropertyChanged -= OnDeviceServicePropertyChanged;
            _deviceService.DeviceStatusChanged -= OnDeviceStatusChanged;
            _deviceService.DeviceInitialized -= OnDeviceInitialized;
            _deviceService.DeviceConnected -= OnDeviceConnected;
            _deviceService.DeviceDisconnected -= OnDeviceDisconnected;
            _deviceService.DeviceError -= OnDeviceError;
        }
        
        // Unsubscribe from device events (for backwards compatibility)
        if (_macBaseUnit != null)
        {
            _macBaseUnit.DeviceConnected -= OnMacBaseUnitDeviceConnected;
            _macBaseUnit.DeviceDisconnected -= OnMacBaseUnitDeviceDisconnected;
            _macBaseUnit.DeviceInitialized -= OnDeviceInitialized;
            _macBaseUnit.SensorConnected -= OnSensorConnected;
            _macBaseUnit.SensorDisconnected -= OnSensorDisconnected;
            _macBaseUnit.MeasurementReceived -= OnMeasurementReceived;
            _macBaseUnit.LiveValueReceived -= OnLiveValueReceived;
            _macBaseUnit.ClearLiveMeasurements -= OnClearLiveMeasurements;
        }
        
        // Unsubscribe from device status changes
        if (DeviceStatus != null)
        {
            DeviceStatus.PropertyChanged -= OnDeviceStatusPropertyChanged;
        }
        
        // Unsubscribe from Excel changes
        if (Excel != null)
        {
            Excel.PropertyChanged -= OnExcelPropertyChanged;
        }
        
        // Delegate to child viewmodel Dispose methods
        Excel?.Dispose();
        // Clearing raises the collection's reset notification, so any bound list empties.
        Sensors?.Clear();
    }
    
    /// <summary>
    /// Handle MacBaseUnit DeviceConnected event (no parameters)
    /// </summary>
    public void OnMacBaseUnitDeviceConnected()
    {
        // IsUsbConnected is set before the shared handler runs, so both flags are already true
        // when OnDeviceConnected re-raises DeviceStatusText.
        IsUsbConnected = true;
        OnDeviceConnected();
    }
    
    /// <summary>
    /// Handle MacBaseUnit DeviceDisconnected event (no parameters)  
    /// </summary>
    public void OnMacBaseUnitDeviceDisconnected()
    {
        // Clears the USB flag first, then runs the shared disconnect handler with a fixed reason
        // text.
        IsUsbConnected = false;
        OnDeviceDisconnected("Device disconnected");
    }

    /// <summary>
    /// Forwards only DeviceStatus's four device-identity names; other DeviceStatus changes are not
    /// re-raised. With a device service, the re-raised properties read the service, so these
    /// notifications only cause a re-read.
    /// </summary>
    private void OnDeviceStatusPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Propagate DeviceStatus property changes to MainPageViewModel
        switch (e.PropertyName)
        {
            case nameof(DeviceStatusViewModel.DeviceName):
                OnPropertyChanged(nameof(DeviceName));
                break;
            case nameof(DeviceStatusViewModel.DeviceSerial):
                OnPropertyChanged(nameof(DeviceSerial));
                break;
            case nameof(DeviceStatusViewModel.DeviceArticleNumber):
                OnPropertyChanged(nameof(DeviceArticleNumber));
                break;
            case nameof(DeviceStatusViewModel.DeviceVersion):
                OnPropertyChanged(nameof(DeviceVersion));
                break;
        }
    }

    /// <summary>
    /// Turns Excel's connection and active-cell changes into this class's names. A connection
    /// change also refreshes IsBothConnected, which depends on it.
    /// </summary>
    private void OnExcelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Propagate Excel property changes to MainPageViewModel
        switch (e.PropertyName)
        {
            case nameof(ExcelViewModel.IsExcelConnected):
                OnPropertyChanged(nameof(IsExcelConnected));
                OnPropertyChanged(nameof(IsBothConnected));
                break;
            case nameof(ExcelViewModel.ExcelActiveCell):
                OnPropertyChanged(nameof(ExcelActiveCell));
                break;
        }
    }

    /// <summary>
    /// Hands every number to NumberFormatHelper together with "---", the same text the reset uses
    /// for an empty value.
    /// </summary>
    private string FormatValue(decimal? value)
    {
        return priritia.Core.Utilities.NumberFormatHelper.FormatValue(value, "---");
    }

    /// <summary>
    /// Classifies the unit by substring, tested case-sensitively in this order: luminance units
    /// first, then illuminance units, otherwise "Light Sensor". For example, "cd/m²" gives
    /// "Luminance" and "lx" gives "Illuminance", while "Lux" with a capital L matches neither list
    /// and gives "Light Sensor".
    /// </summary>
    private string GetLuminousLabel(string? unit)
    {
        if (string.IsNullOrEmpty(unit)) return "Light Sensor";
        if (unit.Contains("cd/m") || unit.Contains("nit") || unit.Contains("stilb") || unit.Contains("lambert") || unit.Contains("fL")) return "Luminance";
        if (unit.Contains("lux") || unit.Contains("lm/m") || unit.Contains("fc") || unit.Contains("lx")) return "Illuminance";
        return "Light Sensor";
    }
}
