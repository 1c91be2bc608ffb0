namespace X2Sdk.Devices
{
    using Microsoft.Extensions.Logging;
    using EltaVex.Native;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using X2Sdk.Constants;
    using X2Sdk.Models;
    using X2Sdk.Translators;
    using X2Sdk.X2;
    
    /// <summary>
    /// Base-unit management: find base unit and detect and attach Backpacks.
    /// </summary>
    public class MacBaseUnit : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Cross-platform connection implementation
        /// </summary>
        private readonly MacX2Commands _connection;

        /// <summary>
        /// Logger for diagnostic output
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Sensor state translator for XML parsing
        /// </summary>
        private readonly SensorStateTranslator _stateTranslator;

        /// <summary>
        /// Measurement translator for XML parsing
        /// </summary>
        private readonly MeasurementTranslator _measurementTranslator;

        /// <summary>
        /// LiveValue translator for XML parsing
        /// </summary>
        private readonly LiveValueTranslator _liveValueTranslator;

        /// <summary>
        /// File map for async file processing
        /// </summary>
        private readonly Dictionary<string, Action<string, byte[]>> _asyncFileMap = new Dictionary<string, Action<string, byte[]>>();

        /// <summary>
        /// Lock object for thread safety
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Lock object specifically for file buffering
        /// </summary>
        private readonly object _fileBufferLock = new object();

        /// <summary>
        /// Flag to track initialization state
        /// </summary>
        private volatile bool _isInitializing = true;

        /// <summary>
        /// Collection of files received before initialization completes
        /// </summary>
        private readonly Queue<AsyncFileInfo> _pendingAsyncFiles = new Queue<AsyncFileInfo>();

        /// <summary>
        /// List of discovered sensors
        /// </summary>
        private readonly List<SensorInfo> _sensors = new List<SensorInfo>();

        /// <summary>
        /// Active sensor reference
        /// </summary>
        private SensorInfo _activeSensor;

        /// <summary>
        /// Background task cancellation source
        /// </summary>
        private CancellationTokenSource _backgroundCts;

        /// <summary>
        /// Cache for panel layouts to avoid repeated calls to GetPanelLayoutAsync
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PanelLayout> _panelLayoutCache = new System.Collections.Concurrent.ConcurrentDictionary<string, PanelLayout>();

        /// <summary>
        /// Composite device detection handler
        /// </summary>
        private MacCompositeDeviceHandler _compositeHandler;

        /// <summary>
        /// USB vendor id of the device
        /// </summary>
        private const int SELVODOR_VID = X2NativeInterface.Constants.X2_VENDOR_ID;

        /// <summary>
        /// USB product id of the device
        /// </summary>
        private const int SELVODOR_PID = X2NativeInterface.Constants.X2_PRODUCT_ID;
        #endregion Private Members

        #region Native USB calls
        [DllImport("NativeUSB.dylib")]
        private static extern void SetupListener(int vid, int pid, DeviceConnectedCallback onConnect, DeviceRemovedCallback onRemove);

        [DllImport("NativeUSB.dylib")]
        private static extern void SetupListenerWithCompositeDetection(int vid, int pid, DeviceConnectedCallback onConnect, DeviceRemovedCallback onRemove, CompositeDeviceDetectedCallback onComposite);

        [DllImport("NativeUSB.dylib")]
        private static extern void StartListening();

        [DllImport("NativeUSB.dylib")]
        private static extern void StopListening();

        [DllImport("NativeUSB.dylib")]
        private static extern void ProcessUSBEvents();

        public struct X2DeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string serialNumber;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string firmware;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string software;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string manufacturer;

            public ushort vendorId;
            public ushort productId;

            [MarshalAs(UnmanagedType.I1)]
            public bool isConnected;

            [MarshalAs(UnmanagedType.I1)]
            public bool isValid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string lastError;
        }

        public delegate void DeviceConnectedCallback(IntPtr deviceInfo);
        public delegate void DeviceRemovedCallback(IntPtr deviceInfo);
        public delegate void CompositeDeviceDetectedCallback(IntPtr deviceInfo);

        private DeviceConnectedCallback _deviceConnectedCallback;
        private DeviceRemovedCallback _deviceRemovedCallback;
        #endregion Native USB calls

        #region Constructor and Destructor
        public MacBaseUnit(MacX2Commands connection, ILogger logger = null)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _logger = logger;

            _stateTranslator = new SensorStateTranslator();
            _measurementTranslator = new MeasurementTranslator();
            _liveValueTranslator = new LiveValueTranslator();

            InitFileMap();
            _connection.AsyncSensorDataReceived += OnConnectionFileReceived;
            _connection.DeviceConnected += OnConnectionOpened;
            _connection.DeviceDisconnected += OnConnectionClosed;
            _connection.DeviceInitialized += OnMacX2DeviceInitialized;

            // Initialize composite device handler
            _compositeHandler = new MacCompositeDeviceHandler(_logger);
            _compositeHandler.CompositeDeviceDetected += OnCompositeDeviceDetected;
            _compositeHandler.Initialize(); // Start monitoring DriverKit events

            // Defer USB monitor setup to avoid issues during constructor
            // This will be called when user presses Connect
        }

        /// <summary>
        /// Start USB device monitoring after all initialization is complete
        /// </summary>
        public void StartMonitoring()
        {
            // _isListening is a plain field also written from other threads, so this guard does
            // not stop two concurrent callers from both setting up monitoring.
            if (!_isListening)
            {
                SetupUSBMonitoring();
            }
        }

        /// <summary>
        /// Set up USB device monitoring for X2 device detection
        /// </summary>
        private void SetupUSBMonitoring()
        {
            // The delegates are stored in fields because native code keeps the function pointers.
            // If only locals held them, the garbage collector could collect them while the
            // listener still calls back.
            try
            {
                // Create callback instances and store them to prevent garbage collection
                _deviceConnectedCallback = OnUSBDeviceConnected;
                _deviceRemovedCallback = OnUSBDeviceRemoved;

                // Set up device monitoring with composite detection
                CompositeDeviceDetectedCallback compositeCallback = _compositeHandler?.GetCompositeCallback();
                
                // Without a composite callback no listener is registered at all and _isListening
                // stays false, so StartMonitoring can try again later.
                if (compositeCallback == null)
                {
                    _logger?.LogError("No composite callback available from handler");
                    return;
                }
                
                SetupListenerWithCompositeDetection(
                    SELVODOR_VID, 
                    SELVODOR_PID, 
                    _deviceConnectedCallback, 
                    _deviceRemovedCallback,
                    compositeCallback);
                StartListening();
                _isListening = true;

                // Start async USB event processing
                Task.Run(async () =>
                {
                    while (_isListening)
                    {
                        try
                        {
                            ProcessUSBEvents();
                            await Task.Delay(UsbConstants.EventProcessingIntervalMs);  // 10Hz polling - simple and reliable
                        }
                        catch (Exception)
                        {
                            await Task.Delay(UsbConstants.ErrorRecoveryDelayMs);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to set up USB device monitoring");
            }
        }

        /// <summary>
        /// Callback for USB device connection
        /// </summary>
        private void OnUSBDeviceConnected(IntPtr deviceInfo)
        {
            try
            {
                // The struct is marshalled from the native pointer, but none of its fields are
                // read; any device matching the VID/PID triggers a connection attempt.
                X2DeviceInfo info = Marshal.PtrToStructure<X2DeviceInfo>(deviceInfo);
                _logger?.LogInformation("*** USB DEVICE CONNECTED - Starting connection attempt");
                
                // Start connection on background thread to avoid blocking USB event processing
                Task.Run(async () => await StartConnectionAsync());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in USB device connected callback");
            }
        }

        /// <summary>
        /// Callback for USB device removal
        /// </summary>
        private void OnUSBDeviceRemoved(IntPtr deviceInfo)
        {
            try
            {
                X2DeviceInfo info = Marshal.PtrToStructure<X2DeviceInfo>(deviceInfo);
                
                // Disconnect from the device
                _connection.Disconnect();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling device disconnection");
            }
        }

        /// <summary>
        /// Handle composite device detection for user-mode reconnection
        /// </summary>
        private void OnCompositeDeviceDetected(object sender, CompositeDeviceEventArgs e)
        {
            try
            {
                _logger?.LogWarning("*** MacBaseUnit received composite device event: {DeviceName} - {Message}", 
                    e.DeviceName, e.Message);
                
                // Forward the event to the UI subscribers
                
                _logger?.LogWarning("Forwarding composite event to UI subscribers");
                CompositeDeviceNeedsReconnection?.Invoke(sender, e);
                _logger?.LogWarning("Composite event forwarded successfully");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling composite device detection");
                BackgroundException?.Invoke(ex);
            }
        }

        // Event to notify UI about composite device state
        
        public event EventHandler<CompositeDeviceEventArgs> CompositeDeviceNeedsReconnection;

        #endregion Constructor and Destructor

        #region Events
        public event Action<SensorState> SensorConnected;
        public event Action<SensorState> SensorDisconnected;
        public event Action<Measurement> MeasurementReceived;
        public event Action<LiveValue> LiveValueReceived;
        public event Action<MetaInfo> DeviceInitialized;
        public event Action<Exception> BackgroundException;
        public event Action DeviceConnectionFailed;
        public event Action DeviceConnected;
        public event Action DeviceDisconnected;
        public event Action ClearLiveMeasurements;

        /// <summary>
        /// Device Identity
        /// </summary>
        public MetaInfo Identity { get; private set; }

        /// <summary>
        /// Device Firmware Version
        /// </summary>
        public MetaInfo Firmware { get; private set; }

        #endregion Events

        /// <summary>
        /// This is async void because it is an event handler. An exception that escapes the try
        /// block would not be observable by the caller, which is why everything is caught and
        /// forwarded to BackgroundException.
        /// </summary>
        private async void OnConnectionOpened()
        {
            // we are connected, attempt to initialize
            try
            {
                // Notify about connection establishment first
                DeviceConnected?.Invoke();
                
                // Send host ready and wait for response (on background task now)
                await _connection.HostReadyAsync(retries: 5);
                // The delay runs after HostReadyAsync completes and before Initialize is called.
                await Task.Delay(UsbConstants.DeviceReadyDelayMs);
                await Initialize();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in connection opened handler");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Handle connection closed events
        /// </summary>
        private void OnConnectionClosed(string reason)
        {
            try
            {
                // Notify about disconnection
                DeviceDisconnected?.Invoke();
                
                // Setting the flag back to true makes files from the next connection buffer until
                // meta info arrives again. The panel-layout cache is not cleared here, so layouts
                // survive reconnects.
                _isInitializing = true;
                Identity = null;
                Firmware = null;
                
                lock (_lockObject)
                {
                    _sensors.Clear();
                    _activeSensor = null;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in connection closed handler");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Initialize the device after connection is established
        /// </summary>
        private Task Initialize()
        {
            try
            {
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Device initialization failed");
                BackgroundException?.Invoke(ex);
                throw;
            }
        }

        private void ReadMetaInfo()
        {
            try
            {
                // Meta info is stored in both Identity and Firmware. CompleteInitialization runs
                // only when it is non-null; a null result leaves buffering on.
                MetaInfo metaInfo = _connection.ReadMetaInfo();
                if (metaInfo != null)
                {
                    Identity = metaInfo;
                    Firmware = metaInfo; // MetaInfo contains both device and firmware info
                    OnDeviceInitialized(metaInfo);
                }
                else
                {/*Identity does not exist */}
            }
            catch (Exception)
            {
                /*Identity error*/
                throw;
            }
        }

        /// <summary>
        /// Handle incoming files from the async message pump via event
        /// </summary>
        private void OnConnectionFileReceived(string fileName, string xmlContent)
        {
            try
            {
                // The XML text is re-encoded as UTF-8 so that buffered and live files share the
                // same byte[] handler signature.
                byte[] fileData = System.Text.Encoding.UTF8.GetBytes(xmlContent);
                
                // _isInitializing is read under _fileBufferLock, which CompleteInitialization holds
                // while it drains the queue, so a file is either buffered before the drain or
                // processed here.
                lock (_fileBufferLock)
                {
                    if (_isInitializing)
                    {
                        // Buffer files received before initialization is complete
                        _pendingAsyncFiles.Enqueue(new AsyncFileInfo(fileName, fileData));
                    }
                    else
                    {
                        // Initialization is complete, process file with priority and async execution
                        int priority = DetermineFilePriority(fileName);
                        // Use Task.Run for true async execution
                        Task.Run(() => ProcessAsyncFile(fileName, fileData));
                        _logger?.LogDebug("Enqueued file for background processing: {FileName} (Priority: {Priority})", fileName, priority);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing file: {FileName}", fileName);
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Process a file asynchronously with priority support
        /// </summary>
        private void ProcessAsyncFile(string fileName, byte[] fileData)
        {
            try
            {
                // Find matching file processor using regex
                KeyValuePair<string, Action<string, byte[]>> matchingEntry = _asyncFileMap.FirstOrDefault(t => System.Text.RegularExpressions.Regex.IsMatch(fileName, t.Key));
                Action<string, byte[]> processor = matchingEntry.Value;
                if (processor is null)
                {
                    return;
                }

                // Process the file
                processor(fileName, fileData);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing file: {FileName}", fileName);
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Determine processing priority based on file type
        /// </summary>
        private int DetermineFilePriority(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return 0;

            // Highest priority: Real-time data
            if (fileName.Contains("measurement") || fileName.Contains("livevalue"))
                return FilePriorities.Measurement;

            // High priority: Critical device state
            if (fileName.Contains("state") || fileName.Contains("probe"))
                return FilePriorities.SensorState;

            // Medium priority: Configuration
            if (fileName.Contains("settings") || fileName.Contains("survey"))
                return FilePriorities.Settings;

            // Low priority: Actions and other files
            if (fileName.Contains("actions"))
                return FilePriorities.Actions;

            // Default priority
            return FilePriorities.Default;
        }

        /// <summary>
        /// Handler for sensor state updates
        /// </summary>
        private void OnSensorStateReceived(string fileName, byte[] xmlData)
        {
            try
            {
                // The probe state is parsed before the lock is taken, so a malformed file never
                // holds _lockObject.
                SensorState state = _stateTranslator.ReadBytes(xmlData);
                
                // Skip notifications for merged sensors (keys ending with "Mas")
                if (IsMergedSensor(state.Key))
                {
                    return;
                }
                
                lock (_lockObject)
                {
                    // Check if this is a disconnect state
                    if (state.Status == SensorStatus.Disconnected)
                    {
                        _sensors.Clear();
                        _activeSensor = null;
                        SensorDisconnected?.Invoke(state);
                        ClearLiveMeasurements?.Invoke();
                    }
                    else if (state.Status != SensorStatus.Disconnected)
                    {
                        // The sensor of this key is added or updated and becomes the active one
                        var sensor = _sensors.Find(s => s.Key == state.Key);
                        if (sensor == null)
                        {
                            sensor = new SensorInfo(state.Key, state.Name);
                            _sensors.Add(sensor);
                        }
                        sensor.Name = state.Name;
                        sensor.IsConnected = true;
                        _activeSensor = sensor;

                        // Direct sensor identification - no merge processing
                        SensorConnected?.Invoke(state);
                        
                        // Start async background task to cache panel layout (don't block the event)
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                _ = await GetCachedPanelLayoutAsync(state.Key);
                                _logger?.LogInformation("Cached panel layout for sensor {SensorKey}", state.Key);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Failed to cache panel layout for sensor {SensorKey}", state.Key);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling sensor state");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Handler for measurement data
        /// </summary>
        private void OnMeasurementReceived(string fileName, byte[] xmlData)
        {
            try
            {
                // Remove null bytes from XML data to prevent parsing errors
                int nullCount = xmlData.Count(b => b == 0);
                if (nullCount > 0)
                {
                    xmlData = xmlData.Where(b => b != 0).ToArray();
                }

                Measurement measurement = _measurementTranslator.ReadBytes(xmlData);
                // A null measurement raises no event. Live values have no such check, so
                // LiveValueReceived can receive whatever the translator returns.
                if (measurement != null)
                {
                    MeasurementReceived?.Invoke(measurement);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling measurement data");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Handler for live value updates
        /// </summary>
        private void OnLiveValueReceived(string fileName, byte[] xmlData)
        {
            try
            {
                LiveValue liveValue = _liveValueTranslator.ReadBytes(xmlData);
                LiveValueReceived?.Invoke(liveValue);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling live value data");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Handler for device initialization
        /// </summary>
        private void OnDeviceInitialized(MetaInfo metaInfo)
        {
            try
            {
                // Store meta info
                Identity = metaInfo;
                Firmware = metaInfo; // MetaInfo contains both device and firmware info

                // Mark initialization as complete and process all buffered files
                CompleteInitialization();

                DeviceInitialized?.Invoke(metaInfo);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling device initialization");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Handler for MacX2 device initialization (triggered by meta.xml response)
        /// </summary>
        private void OnMacX2DeviceInitialized(MetaInfo metaInfo)
        {
            try
            {
                // Store meta info
                Identity = metaInfo;
                Firmware = metaInfo; // MetaInfo contains both device and firmware info
                // Mark initialization as complete and process all buffered files
                CompleteInitialization();

                // Forward the event to UI
                DeviceInitialized?.Invoke(metaInfo);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error handling device initialization");
                BackgroundException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Mark initialization as complete and process all buffered files
        /// </summary>
        private void CompleteInitialization()
        {
            // Both initialization paths call this method, and it can run more than once per
            // connection. Later calls find the queue empty and only log.
            lock (_fileBufferLock)
            {
                // The flag is cleared inside the same lock that guards enqueueing, so a file
                // buffered under this lock cannot be left in the queue.
                _isInitializing = false;

                // Process all buffered files in parallel
                while (_pendingAsyncFiles.Count > 0)
                {
                    AsyncFileInfo fileInfo = _pendingAsyncFiles.Dequeue();
                    try
                    {
                        int priority = DetermineFilePriority(fileInfo.FileName);
                        // Use Task.Run for true async execution
                        Task.Run(() => ProcessAsyncFile(fileInfo.FileName, fileInfo.FileData));
                        _logger?.LogDebug("Enqueued buffered file for background processing: {FileName} (Priority: {Priority})", fileInfo.FileName, priority);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error enqueuing buffered file: {FileName}", fileInfo.FileName);
                    }
                }

                _logger?.LogInformation("Initialization complete. All buffered files queued for processing.");
            }
        }

        /// <summary>
        /// Attempt to establish HID connection with the X2 device
        /// </summary>
        public async Task<bool> StartConnectionAsync()
        {
            try
            {
                _logger?.LogInformation("Attempting HID connection to device");
                
                // Try HID connection
                bool hidConnected = await _connection.ConnectAsync();
                _logger?.LogInformation("HID connection result: {Result}", hidConnected);

                if (!hidConnected)
                {
                    _logger?.LogWarning("HID connection failed, enabling composite device detection fallback");
                    DeviceConnectionFailed?.Invoke();
                    
                    // Enable composite device detection as fallback
                    EnableCompositeDetectionFallback();
                }
                
                return hidConnected;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception during device connection");
                DeviceConnectionFailed?.Invoke();
                
                // Enable composite device detection as fallback
                EnableCompositeDetectionFallback();
                
                return false;
            }
        }

        /// <summary>
        /// Initialize the file map for async file processing
        /// </summary>
        private void InitFileMap()
        {
            // Clear existing mappings
            _asyncFileMap.Clear();
            
            // These keys are matched as regular expressions in ProcessAsyncFile. A file whose name
            // matches none of them is dropped without a log entry.
            _asyncFileMap.Add("/probestate/probestate.xml", OnSensorStateReceived);
            _asyncFileMap.Add("/measurement/measurement.xml", OnMeasurementReceived);
            _asyncFileMap.Add("/measurement/livevalue.xml", OnLiveValueReceived);
        }

        /// <summary>
        /// Enable composite device detection as fallback when HID connection fails
        /// </summary>
        private void EnableCompositeDetectionFallback()
        {
            try
            {
                _logger?.LogInformation("Enabling composite device detection fallback");
                
                // Stop existing USB monitoring. The flag stays set, so the polling loop goes on with
                // the new listener.
                if (_isListening)
                {
                    StopListening();
                }
                else
                {
                    // Before monitoring has started no polling loop runs, so monitoring is set up
                    // in full; it registers the same listener.
                    SetupUSBMonitoring();
                    return;
                }

                // Get composite callback from handler
                CompositeDeviceDetectedCallback compositeCallback = _compositeHandler?.GetCompositeCallback();
                
                if (compositeCallback == null)
                {
                    _logger?.LogError("No composite callback available from handler");
                    return;
                }

                // Keep the callbacks referenced so they are not garbage collected
                _deviceConnectedCallback ??= OnUSBDeviceConnected;
                _deviceRemovedCallback ??= OnUSBDeviceRemoved;
                
                SetupListenerWithCompositeDetection(
                    SELVODOR_VID, 
                    SELVODOR_PID, 
                    _deviceConnectedCallback, 
                    _deviceRemovedCallback,
                    compositeCallback);
                    
                StartListening();
                _isListening = true;
                
                _logger?.LogInformation("Composite device detection fallback enabled successfully");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to enable composite device detection fallback");
            }
        }

        /// <summary>
        /// Check if the sensor key indicates a merged sensor (ends with "Mas")
        /// </summary>
        private bool IsMergedSensor(string sensorKey)
        {
            // The exact key "Mas" is not treated as merged; only longer keys ending in it are.
            // Null is not treated as merged either. For example, "GammaMas" is merged, while "Mas"
            // and "Gamma" are not.
            return sensorKey != null && sensorKey != "Mas" && sensorKey.EndsWith("Mas");
        }

        /// <summary>
        /// Read-only access to discovered sensors
        /// </summary>
        public IReadOnlyList<SensorInfo> Sensors => _sensors.AsReadOnly();

        /// <summary>
        /// Read-only access to active sensor
        /// </summary>
        public SensorInfo ActiveSensor => _activeSensor;

        /// <summary>
        /// Check if device is initialized
        /// </summary>
        public bool IsInitialized => !_isInitializing && Identity != null;

        /// <summary>
        /// Get the panel layout for a given sensor key
        /// </summary>
        /// <param name="sensorKey">The sensor key to get layout for</param>
        /// <returns>The panel layout or null if not found</returns>
        public async Task<PanelLayout> GetPanelLayoutAsync(string sensorKey)
        {
            try
            {
                if (string.IsNullOrEmpty(sensorKey))
                {
                    _logger?.LogWarning("Cannot get panel layout for null or empty sensor key");
                    return null;
                }

                // Create panel layout translator
                PanelLayoutTranslator translator = new PanelLayoutTranslator();

                // Construct the layout file path using the existing protocol
                string fileName = $"/layouts/{sensorKey}/All.xml";

                // Read the layout file
                string fileContent = await _connection.ReadFileAsync(fileName);
                if (string.IsNullOrEmpty(fileContent))
                {
                    _logger?.LogWarning("Failed to read panel layout file for sensor {SensorKey}", sensorKey);
                    return null;
                }

                // Parse the panel layout using the existing parsing methods
                byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(fileContent);
                PanelLayout panelLayout = translator.ReadBytes(xmlBytes);

                _logger?.LogInformation("Retrieved panel layout for sensor {SensorKey} with {KeyCount} keys",
                    sensorKey, panelLayout?.Keys?.Count ?? 0);

                return panelLayout;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error retrieving panel layout for sensor {SensorKey}", sensorKey);
                return null;
            }
        }

        /// <summary>
        /// Get the panel layout for a given sensor key, using cache if available
        /// </summary>
        public async Task<PanelLayout> GetCachedPanelLayoutAsync(string sensorKey)
        {
            // An empty or null key returns null before the cache is checked, matching the guard in
            // GetPanelLayoutAsync.
            if (string.IsNullOrEmpty(sensorKey)) return null;

            // Check cache first
            if (_panelLayoutCache.TryGetValue(sensorKey, out PanelLayout cachedLayout))
            {
                return cachedLayout;
            }

            // Load and cache if not found
            PanelLayout layout = await GetPanelLayoutAsync(sensorKey);
            // A null result is not cached, so a missing or unparsable layout is read again on the
            // next request.
            if (layout != null)
            {
                _panelLayoutCache[sensorKey] = layout;
            }
            
            return layout;
        }

        /// <summary>
        /// Get device value order for a sensor (wrapper for compatibility)
        /// </summary>
        public async Task<List<string>> GetDeviceValueOrderAsync(string sensorKey)
        {
            PanelLayout panelLayout = await GetCachedPanelLayoutAsync(sensorKey);
            return panelLayout?.Keys?.ToList();
        }

        /// <summary>
        /// Get the cross-platform X2Commands instance for advanced operations
        /// </summary>
        public MacX2Commands GetX2Commands()
        {
            return _connection;
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Stop USB monitoring
                if (_isListening)
                {
                    _isListening = false;
                    StopListening();
                }

                // Disconnect from device
                if (_connection != null)
                {
                    _connection.AsyncSensorDataReceived -= OnConnectionFileReceived;
                    _connection.DeviceConnected -= OnConnectionOpened;
                    _connection.DeviceDisconnected -= OnConnectionClosed;
                    _connection.DeviceInitialized -= OnMacX2DeviceInitialized;
                }

                // Clear collections
                _sensors.Clear();
                _asyncFileMap.Clear();
                // _pendingAsyncFiles is cleared here without _fileBufferLock. The composite
                // handler is not unsubscribed or disposed in this method.
                _pendingAsyncFiles.Clear();

                _logger?.LogInformation("MacBaseUnit disposed successfully");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error disposing MacBaseUnit");
            }
        }

        /// <summary>
        /// USB monitoring state
        /// </summary>
        private bool _isListening = false;

        /// <summary>
        /// Represents a file received before initialization is complete
        /// </summary>
        internal class AsyncFileInfo
        {
            /// <summary>
            /// The file path
            /// </summary>
            public string FileName { get; }

            /// <summary>
            /// The file data
            /// </summary>
            public byte[] FileData { get; }

            /// <summary>
            /// Initializes a new instance of the AsyncFileInfo class
            /// </summary>
            /// <param name="fileName">The file path</param>
            /// <param name="fileData">The file contents</param>
            public AsyncFileInfo(string fileName, byte[] fileData)
            {
                FileName = fileName;
                FileData = fileData;
            }
        }
    }
}
