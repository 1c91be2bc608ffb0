using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using X2Sdk.Constants;
using X2Sdk.Models;
using EltaVex.Native;
using EltaVex.Hid;
using EltaVex.General;
using X2Sdk.Translators;

namespace X2Sdk.X2
{
    /// <summary>
    /// macOS X2 Base Unit communication implementation using IOKit
    /// </summary>
    public class MacX2Commands : IDisposable
    {
        /// <summary>
        /// Talks to the base unit through X2NativeInterface. Synchronous request/response traffic
        /// uses x2_send_frame and x2_receive_frame, while unsolicited frames arrive through the
        /// native data callback and a bounded queue drained by one background task.
        /// </summary>
        private readonly ZalroNixFrameBuilder frameBuilder;
        private readonly ZalroNixFrameParser frameParser;
        private readonly ILogger logger;
        /// <summary>
        /// Holding the delegate in a field keeps the garbage collector from reclaiming it while the
        /// native side may still call it. Assigning a new delegate or null here must go together
        /// with re-registering through x2_set_data_callback.
        /// </summary>
        private X2NativeInterface.DataCallback _dataCallback;

        /// <summary>
        /// Device metadata information
        /// </summary>
        public MetaInfo DeviceMetaInfo
        {
            get; private set;
        }

        // Events for device status
        public event Action<MetaInfo> DeviceInitialized;
        public event Action DeviceConnected;
        public event Action<string> DeviceDisconnected;
        public event Action<string> DeviceError;

        /// <summary>
        /// Event fired when async sensor data is received from the device
        /// </summary>
        public event Action<string, string> AsyncSensorDataReceived; // fileName, xmlContent

        /// <summary>
        /// Event fired when native error status changes
        /// </summary>
        public event Action<int, int, bool> NativeErrorStatusChanged; // consecutiveErrors, recoveryAttempts, isRecovering

        /// <summary>
        /// The constructor starts the packet processor right away. Every instance owns a background
        /// task until it is disposed or DisconnectAsync cancels it; ConnectAsync starts it again.
        /// </summary>
        public MacX2Commands(ILogger logger = null)
        {
            this.logger = logger;
            frameBuilder = new ZalroNixFrameBuilder();
            frameParser = new ZalroNixFrameParser();

            // Start the packet processing task
            _packetProcessorTask = Task.Run(PacketProcessorLoop);
        }

        /// <summary>
        /// Connect to X2 Base Unit
        /// </summary>
        /// <returns>Success status</returns>
        public async Task<bool> ConnectAsync()
        {
            // ConnectWithRetryAsync handles its own per-attempt failures and reports them through
            // DeviceError. This catch covers only exceptions that escape it, so DeviceError is
            // raised at most once per call.
            try
            {
                // DisconnectAsync stops the packet processor, so a new connection starts it again.
                if (_processingCancellation.IsCancellationRequested)
                {
                    _processingCancellation.Dispose();
                    _processingCancellation = new CancellationTokenSource();
                    _packetProcessorTask = Task.Run(PacketProcessorLoop);
                }

                // Use the same robust connection mechanism as the original SDK
                return await ConnectWithRetryAsync(2);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to connect to X2 Base Unit");
                // Always fire DeviceError event on background thread
                // Using Task.Run prevents deadlocks when called from UI thread
                Task.Run(() =>
                {
                    try
                    {
                        DeviceError?.Invoke("Connection failed: " + ex.Message);
                    }
                    catch (Exception eventEx)
                    {
                        logger?.LogError(eventEx, "Error firing DeviceError event");
                    }
                });
                return false;
            }
        }

        /// <summary>
        /// Connect to X2 Base Unit with retry logic (similar to working SDK)
        /// </summary>
        /// <param name="maxRetries">Maximum number of retry attempts</param>
        /// <returns>Success status</returns>
        private async Task<bool> ConnectWithRetryAsync(int maxRetries)
        {
            Exception lastException = null;

            // maxRetries is the total number of attempts. With 2, there is one retry.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    logger?.LogInformation("🔄 Connection attempt {Attempt} of {MaxRetries}", attempt, maxRetries);

                    if (attempt > 1)
                    {
                        logger?.LogInformation("🔄 Performing USB reset before retry...");
                        // Between attempts x2_cleanup_device runs twice, once in the catch and
                        // once in this reset, separated by 2 s plus a 1 s settle. The native
                        // cleanup has to tolerate repeated calls.
                        await PerformUSBResetAsync();
                    }

                    // Initialize IOKit connection
                    int result = X2NativeInterface.x2_init_device();
                    if (result != 0)
                    {
                        throw new InvalidOperationException($"Failed to initialize device: {result}");
                    }

                    // Find X2 Base Unit device
                    result = X2NativeInterface.x2_find_device(X2NativeInterface.Constants.X2_VENDOR_ID, X2NativeInterface.Constants.X2_PRODUCT_ID);
                    if (result != 0)
                    {
                        throw new InvalidOperationException($"Failed to find X2 device: {result}");
                    }

                    // Small delay for device to enumerate (optimal from testing)
                    await Task.Delay(X2Constants.InitialConnectionDelayMs);

                    // Start async monitoring for DeviceReady handshake (CRITICAL: must be running)
                    await StartAsyncMonitoringAsync();
                    // If monitoring is already flagged as running, for example from an earlier
                    // attempt, StartAsyncMonitoringAsync returns at once and does not register the
                    // callback again.
                    logger?.LogInformation("🔍 Async monitoring started - callback registered for handshake");

                    // Perform handshake - this uses the async monitoring that's now running
                    await HostReadyAsync();
                    logger?.LogInformation("🔍 Handshake completed, continuing with initialization");

                    // Fire events on background thread to prevent UI deadlock
                    Task.Run(() =>
                    {
                        // DeviceConnected fires before InitializeAsync has run, so subscribers
                        // must not expect DeviceMetaInfo yet. DeviceInitialized is the signal that
                        // it is filled in.
                        try
                        {
                            DeviceConnected?.Invoke();
                            logger?.LogInformation("🔗 DeviceConnected event fired");
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error firing DeviceConnected event");
                        }
                    });

                    // Initialize device
                    await InitializeAsync();

                    logger?.LogInformation("✅ Successfully connected to X2 Base Unit on attempt {Attempt}", attempt);
                    // An initialization failure ends in Disconnect and is rethrown, so it fails this
                    // attempt like any other step.
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the last failure's message reaches DeviceError. Earlier ones are only
                    // logged.
                    lastException = ex;
                    logger?.LogWarning(ex, "❌ Connection attempt {Attempt} failed: {Message}", attempt, ex.Message);

                    // Cleanup failed connection attempt
                    try
                    {
                        X2NativeInterface.x2_cleanup_device();
                    }
                    catch (Exception cleanupEx)
                    {
                        logger?.LogWarning(cleanupEx, "Warning: Failed to cleanup after failed connection attempt");
                    }

                    // Wait before retry (except on last attempt)
                    if (attempt < maxRetries)
                    {
                        logger?.LogInformation("⏳ Waiting before retry attempt...");
                        await Task.Delay(2000);
                    }
                }
            }

            // All retries failed
            var errorMessage = $"All {maxRetries} connection attempts failed. Last error: {lastException?.Message}";
            logger?.LogError(errorMessage);

            // Always fire DeviceError event on background thread
            // This ensures proper event handling and prevents UI thread deadlocks
            Task.Run(() =>
            {
                try
                {
                    DeviceError?.Invoke(errorMessage);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Error firing DeviceError event");
                }
            });

            return false;
        }

        /// <summary>
        /// Perform USB device reset between connection attempts
        /// </summary>
        private async Task PerformUSBResetAsync()
        {
            try
            {
                logger?.LogInformation("🔄 Performing USB device reset...");

                // Cleanup current connection
                X2NativeInterface.x2_cleanup_device();

                // Wait for device to reset
                await Task.Delay(1000);

                logger?.LogInformation("🔄 USB reset completed");
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "⚠️ USB reset encountered issues: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Perform HostReady handshake with intelligent message filtering (serialized with semaphore)
        /// </summary>
        /// <param name="retries">Number of retry attempts</param>
        public async Task HostReadyAsync(int retries = 5)
        {
            // The semaphore serialises handshakes, so a public call made during a connect waits
            // for the first one to finish. The per-attempt completion source is shared state and
            // supports only one handshake at a time.
            await _handshakeSemaphore.WaitAsync();
            try
            {
                // The flag is volatile because the packet-processor thread reads it. While it is
                // set, handshake replies are consumed instead of being treated as async-file
                // frames.
                _isHandshakeActive = true;
                
                // retries counts extra sends, so the default of 5 means 6 HostReady frames. The
                // worst case is 6 × 5 s waits plus 5 × 500 ms pauses, about 32.5 s, before the
                // TimeoutException.
                for (int attempt = 0; attempt <= retries; attempt++)
                {
                    try
                    {
                        var frameData = frameBuilder.BuildHostReadyFrame();
                        logger?.LogDebug("Sending HostReady command (attempt {Attempt})", attempt + 1);
                        
                        int result = X2NativeInterface.x2_send_frame(frameData, frameData.Length);
                        // Only a negative result counts as a failed send here, whereas the other
                        // send paths require the full frame length.
                        if (result < 0)
                        {
                            throw new InvalidOperationException($"Failed to send HostReady: {result}");
                        }
                        
                        // Wait for DeviceReady notification with intelligent filtering
                        var deviceReadyReceived = await WaitForDeviceReadyWithFiltering();
                        if (deviceReadyReceived)
                        {
                            logger?.LogDebug("HostReady handshake completed successfully on attempt {Attempt}", attempt + 1);
                            return;
                        }
                        
                        if (attempt < retries)
                        {
                            logger?.LogWarning("DeviceReady not received, retrying HostReady (attempt {Attempt})", attempt + 1);
                            await Task.Delay(500); // Wait before retry
                        }
                    }
                    catch (Exception ex) when (attempt < retries)
                    {
                        // The filter lets an exception on the final attempt propagate unchanged
                        // instead of becoming the TimeoutException below.
                        logger?.LogWarning(ex, "HostReady attempt {Attempt} failed, retrying...", attempt + 1);
                        await Task.Delay(500);
                    }
                }
                
                throw new TimeoutException($"HostReady handshake failed after {retries + 1} attempts - DeviceReady not received");
            }
            finally
            {
                _isHandshakeActive = false;
                // The flag and the completion source are cleared under the semaphore before it is
                // released. Replies arriving afterwards go to the normal switch and are only
                // logged.
                _handshakeCompletion = null;
                _handshakeSemaphore.Release();
            }
        }

        // Fields
        private volatile bool _isHandshakeActive = false;
        private readonly SemaphoreSlim _handshakeSemaphore = new SemaphoreSlim(1, 1);
        private TaskCompletionSource<bool>? _handshakeCompletion = null;

        /// <summary>
        /// Wait for DeviceReady notification, filtering out concurrent sensor data messages
        /// </summary>
        /// <returns>True if DeviceReady received, false if timeout</returns>
        private async Task<bool> WaitForDeviceReadyWithFiltering()
        {
            // Create completion source for this handshake attempt
            // The code awaiting the handshake resumes off the packet processor's thread, so the
            // processor goes on dequeuing packets while initialization runs.
            var handshakeCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _handshakeCompletion = handshakeCompletion;
            
            // Wait for completion with shorter timeout per attempt
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
            var completedTask = await Task.WhenAny(handshakeCompletion.Task, timeoutTask);
            
            // The short-circuit means the completion task is awaited only once it has finished, so
            // this never blocks beyond the 5 s timeout. A timeout returns false, and the timer is
            // not cancelled when the handshake wins.
            return completedTask == handshakeCompletion.Task && await handshakeCompletion.Task;
        }

        /// <summary>
        /// Check if handshake is currently active
        /// </summary>
        public bool IsHandshakeActive => _isHandshakeActive;

        /// <summary>
        /// Initialize the X2 Base Unit and read metadata
        /// </summary>
        private async Task InitializeAsync()
        {
            // The order follows the device's initialization sequence. Async files are muted before
            // the metadata reads, because those reads poll x2_receive_frame, and are unmuted only
            // after keepalive is set.
            try
            {
                logger?.LogInformation("Initializing X2 Base Unit...");

                // SDK Sequence per Software Developer's Guide:
                // 1. Mute async files on device
                await MuteAsyncFilesAsync(true);
                logger?.LogDebug("Async files muted");

                // 2. Reading metadata information early
                DeviceMetaInfo = ReadMetaInfo();
                logger?.LogDebug("Metadata information read and parsed");

                // 3. Write keepalive=-1 (temporarily disable to prevent timeout)
                await WriteKeepAliveAsync(-1);
                logger?.LogDebug("Keepalive disabled");

                // 4. Write keepalive=2147483647 (maximum value for indefinite keepalive)
                await WriteKeepAliveAsync(int.MaxValue);
                logger?.LogDebug("Keepalive set to maximum timeout");

                // 5. Enable async files
                await MuteAsyncFilesAsync(false);
                logger?.LogDebug("Async files enabled");

                logger?.LogInformation("🔄 About to call CompleteInitialization()");
                // This must run before DeviceInitialized so buffered files are released and
                // _isInitializing is cleared first. Files completing after this point go straight
                // to AsyncSensorDataReceived.
                CompleteInitialization();

                // Fire DeviceInitialized event AFTER CompleteInitialization so MetaInfo is available
                // Fire event on background thread to prevent UI deadlock
                if (DeviceMetaInfo != null)
                {
                    // DeviceInitialized is skipped when DeviceMetaInfo is null. ReadMetaInfo
                    // throws instead of returning null, so in practice it fires whenever
                    // initialization gets this far.
                    Task.Run(() =>
                    {
                        try
                        {
                            DeviceInitialized?.Invoke(DeviceMetaInfo);
                            logger?.LogInformation("🎉 DeviceInitialized event fired with MetaInfo data");
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error firing DeviceInitialized event");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error during initialization, disconnecting...");
                // The device is cleaned up and DeviceDisconnected is raised, then the caller gets
                // the exception.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Mute or unmute async file operations on the device
        /// </summary>
        /// <param name="mute">True to mute, false to unmute</param>
        private async Task MuteAsyncFilesAsync(bool mute)
        {
            try
            {
                logger?.LogDebug("Setting async files {Status}...", mute ? "MUTED" : "ENABLED");
                
                await SendMuteCommandAsync(mute);
                
                logger?.LogDebug("✅ Async files {Status} - Device command sent", mute ? "MUTED" : "ENABLED");
            }
            catch (Exception ex)
            {
                // Mute and unmute failures never stop initialization. SendMuteCommandAsync already
                // swallows its own errors, so this catch only sees exceptions from logging.
                logger?.LogWarning(ex, "Failed to {Action} async files - likely an older device", mute ? "mute" : "enable");
                // Don't re-throw - this is not critical for basic functionality
                
                logger?.LogInformation("⚠️ Continuing initialization without async file muting capability");
            }
        }

        /// <summary>
        /// Send mute/unmute async files command to device
        /// </summary>
        /// <param name="mute">True to mute, false to unmute</param>
        private async Task SendMuteCommandAsync(bool mute)
        {
            try
            {
                // Build and send MuteAsyncFiles command (0x0213)
                var frameData = mute 
                    ? frameBuilder.BuildMuteAsyncFilesFrame()
                    : frameBuilder.BuildUnmuteAsyncFilesFrame();

                int sent = X2NativeInterface.x2_send_frame(frameData, frameData.Length);
                // Anything other than the full frame length is treated as a failure. It is caught
                // below and logged, not rethrown.
                if (sent != frameData.Length)
                {
                    throw new Exception($"Failed to send mute command: sent {sent}, expected {frameData.Length}");
                }

                // Wait for response (acknowledgment 0x020A or any response with data)
                var responseBuffer = new byte[1024];
                // The 2 s wait for a reply blocks the calling thread. No reply is logged and
                // treated as success.
                int received = X2NativeInterface.x2_receive_frame(responseBuffer, responseBuffer.Length, 2000);
                
                if (received > 0)
                {
                    // Extract actual frame data
                    var frameBytes = new byte[received];
                    Array.Copy(responseBuffer, frameBytes, received);
                    
                    var message = frameParser.ParseFrame(frameBytes);
                    if (message != null)
                    {
                        var commandId = (BuCommandIds)(ushort)message.Key;
                        
                        // Any frame with a payload is accepted as an acknowledgment, not only
                        // DeviceReady. Only a payload-less frame with another id is reported as
                        // unexpected.
                        if (commandId == BuCommandIds.DeviceReady || message.Data != null)
                        {
                            logger?.LogDebug("Device acknowledged mute command: {Command}", mute ? "MUTE" : "UNMUTE");
                        }
                        else
                        {
                            logger?.LogWarning("Unexpected response to mute command: {CommandId}", commandId);
                        }
                    }
                }
                else
                {
                    logger?.LogWarning("No acknowledgment received for mute command - assuming success");
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Mute command failed - this may be an older device that doesn't support async file muting");
                
                // Don't re-throw on mute failure - this is an optional command
                // Older devices may not support command 0x0213
                var errorMessage = $"Device does not support async file muting (Command 0x0213): {ex.Message}";
                logger?.LogInformation("⚠️ {DeviceError} - continuing without mute capability", errorMessage);
            }
        }

        /// <summary>
        /// Complete initialization by processing any buffered async file data
        /// </summary>
        private void CompleteInitialization()
        {
            lock (_initializationLock)
            {
                // The count is taken before draining, so the final log reports how many files were
                // pending, including any that failed to process.
                int processedCount = _pendingAsyncFiles.Count;
                logger?.LogInformation("🔄 Processing {Count} buffered async files from initialization period", _pendingAsyncFiles.Count);
                
                // Process all buffered async files
                while (_pendingAsyncFiles.Count > 0)
                {
                    var (fileName, fileData) = _pendingAsyncFiles.Dequeue();
                    
                    logger?.LogDebug("📄 Processing buffered file: {FileName} ({Length} bytes)", fileName, fileData.Length);
                    
                    // Process the buffered file data
                    try
                    {
                        // One bad buffered file is logged and skipped, and the drain continues
                        // with the rest.
                        ProcessBufferedAsyncFile(fileName, fileData);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error processing buffered async file: {FileName}", fileName);
                    }
                }
                
                // Switch to real-time processing mode
                _isInitializing = false;
                logger?.LogInformation("✅ Initialization complete, {Count} files processed", processedCount);
            }
        }

        /// <summary>
        /// Process a buffered async file (same logic as the real-time async file handling)
        /// </summary>
        private void ProcessBufferedAsyncFile(string fileName, byte[] fileData)
        {
            try
            {
                // Buffered bytes hold text that was UTF-8 encoded when queued, so decoding here
                // restores the original string.
                var fileContent = Encoding.UTF8.GetString(fileData);
                
                // Check if file content appears to be XML and is complete
                if (fileContent.TrimStart().StartsWith("<?xml") && fileContent.Contains("</"))
                {
                    var formattedXml = FormatXmlContent(fileContent);
                    
                    // Determine sensor type for categorization
                    string sensorType = "Generic";
                    // Categories come from substring matches on the file name, first match wins,
                    // and are used only in the log line.
                    if (fileName.Contains("probestate")) sensorType = "Probe State";
                    else if (fileName.Contains("measurement")) sensorType = "Measurement";
                    else if (fileName.Contains("calibration")) sensorType = "Calibration";
                    
                    logger?.LogInformation("📦 Processing buffered {SensorType} XML from {FileName}:\n{Xml}", 
                        sensorType, fileName, formattedXml);
                    
                    // Fire async event on background thread to prevent blocking during initialization
                    Task.Run(() =>
                    {
                        try
                        {
                            AsyncSensorDataReceived?.Invoke(fileName, formattedXml);
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error firing AsyncSensorDataReceived event for buffered file: {FileName}", fileName);
                        }
                    });
                }
                else if (!string.IsNullOrWhiteSpace(fileContent))
                {
                    logger?.LogInformation("📦 Processing buffered non-XML data from {FileName}: {Content}", 
                        fileName, fileContent);
                    
                    // Fire async event on background thread for non-XML content too
                    Task.Run(() =>
                    {
                        try
                        {
                            AsyncSensorDataReceived?.Invoke(fileName, fileContent);
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error firing AsyncSensorDataReceived event for buffered non-XML file: {FileName}", fileName);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error processing buffered async file content: {FileName}", fileName);
            }
        }

        /// <summary>
        /// Write keepalive setting to device (VB6 implementation)
        /// </summary>
        /// <param name="keepaliveValue">Keepalive value in seconds</param>
        private async Task WriteKeepAliveAsync(int keepaliveValue)
        {
            try
            {
                // Create keepalive XML content exactly as VB6 does
                var keepaliveXml = $"<KeepAlive>{keepaliveValue}</KeepAlive>";
                // For example, the value -1 gives "<KeepAlive>-1</KeepAlive>", 25 bytes, and
                // int.MaxValue gives 33 bytes. Both fit in one 256-byte chunk.
                var keepaliveData = Encoding.UTF8.GetBytes(keepaliveXml);

                logger?.LogDebug("Writing keepalive file with value: {Value}", keepaliveValue);
                
                // Write keepalive.xml to device root directory (as per X2 specification)
                await WriteFileAsync("/keepalive.xml", keepaliveData);
                logger?.LogDebug("Keepalive set to: {Value}", keepaliveValue);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to set keepalive to: {Value}", keepaliveValue);
                // Keepalive failures are rethrown, unlike mute failures, so they abort
                // InitializeAsync.
                throw;
            }
        }

        /// <summary>
        /// Write file to device using VB6 multi-frame approach
        /// </summary>
        /// <param name="filePath">Target file path on device</param>
        /// <param name="data">File data to write</param>
        private async Task WriteFileAsync(string filePath, byte[] data)
        {
            try
            {
                logger?.LogDebug("Writing file: {FilePath} ({Length} bytes)", filePath, data.Length);

                // Calculate CRC32 for the data
                uint crc32 = CalculateCRC32(data);

                // STEP 1: Send WriteFile header frame
                var headerFrame = frameBuilder.BuildWriteFileHeader(filePath, (uint)data.Length, crc32);
                // The header carries the total length and the CRC of the whole payload, so both
                // must be computed before any data frame is sent.
                int result = X2NativeInterface.x2_send_frame(headerFrame, headerFrame.Length);
                if (result != headerFrame.Length)
                {
                    throw new Exception($"Failed to send WriteFile header: {result}");
                }

                // STEP 2: Send data in chunks (256 bytes per chunk, following VB6 implementation)
                int offset = 0;
                while (offset < data.Length)
                {
                    // Data goes out in chunks of at most 256 bytes. A 600-byte payload is sent as
                    // 256, 256 and 88 bytes, with 10 ms pauses after each. An empty payload sends
                    // no data frames, only header and close.
                    int currentChunkSize = Math.Min(X2Constants.FileTransferChunkSize, data.Length - offset);
                    var dataFrame = frameBuilder.BuildWriteFileData(data, offset, currentChunkSize);
                    
                    result = X2NativeInterface.x2_send_frame(dataFrame, dataFrame.Length);
                    if (result != dataFrame.Length)
                    {
                        throw new Exception($"Failed to send WriteFile data chunk: {result}");
                    }

                    offset += currentChunkSize;

                    // Small delay between chunks to prevent overwhelming the device
                    await Task.Delay(X2Constants.FileChunkDelayMs);
                }

                // STEP 3: Send WriteFile close frame
                var closeFrame = frameBuilder.BuildWriteFileClose(filePath, crc32);
                // The close frame repeats the CRC from the header. Both must describe the same
                // data.
                result = X2NativeInterface.x2_send_frame(closeFrame, closeFrame.Length);
                if (result != closeFrame.Length)
                {
                    throw new Exception($"Failed to send WriteFile close: {result}");
                }
                
                // Wait for an optional acknowledgment from the device
                var responseBuffer = new byte[1024];
                int received = X2NativeInterface.x2_receive_frame(responseBuffer, responseBuffer.Length, X2Constants.DefaultTimeoutMs);
                // An acknowledgment is optional. If none arrives within 2.5 s the write is still
                // reported as successful.
                if (received > 0)
                {
                    logger?.LogDebug("WriteFile operation acknowledged for: {FilePath}", filePath);
                }
                
                logger?.LogDebug("Successfully wrote file: {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to write file: {FilePath}", filePath);
                throw;
            }
        }

        /// <summary>
        /// Calculate CRC32 for data (simple implementation matching VB6)
        /// </summary>
        /// <param name="data">Data to calculate CRC for</param>
        /// <returns>CRC32 value</returns>
        private uint CalculateCRC32(byte[] data)
        {
            // Simple CRC32 implementation (standard polynomial 0xEDB88320)
            uint crc = 0xFFFFFFFF;
            
            // This is the reflected CRC-32 with initial value 0xFFFFFFFF and a final inversion.
            // For example, "123456789" gives 0xCBF43926, and an empty array gives 0.
            foreach (byte b in data)
            {
                crc ^= b;
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc >>= 1;
                }
            }
            
            return ~crc;
        }

        /// <summary>
        /// Disconnect from X2 Base Unit and cleanup resources
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Cleanup native resources
                X2NativeInterface.x2_cleanup_device();
                
                // Fire DeviceDisconnected event on background thread to prevent deadlocks
                Task.Run(() =>
                {
                    try
                    {
                        // Disconnect cleans up the native device but leaves the data callback
                        // registered and the packet processor running. DisconnectAsync stops both.
                        DeviceDisconnected?.Invoke("Device disconnected by user");
                        logger?.LogInformation("📱 DeviceDisconnected event fired");
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error firing DeviceDisconnected event");
                    }
                });
                
                logger?.LogInformation("Disconnected from X2 Base Unit");
            }
            catch (Exception ex)
            {
                // Fire DeviceError event on background thread
                {
                    // The message is captured before Task.Run so the event sees the text as built
                    // here.
                    var errorMsg = "Error during disconnect: " + ex.Message;
                    Task.Run(() =>
                    {
                        try
                        {
                            DeviceError?.Invoke(errorMsg);
                        }
                        catch (Exception eventEx)
                        {
                            logger?.LogError(eventEx, "Error firing DeviceError event during disconnect");
                        }
                    });
                }
                logger?.LogError(ex, "Error during disconnect");
            }
        }

        /// <summary>
        /// Disconnect from the X2 device and clean up resources
        /// </summary>
        public async Task DisconnectAsync()
        {
            logger?.LogInformation("Disconnecting from X2 Base Unit...");
            
            // Stop async monitoring first
            await StopAsyncMonitoringAsync();
            
            // Stop packet processor
            try
            {
                // After this call the instance handles no incoming frames until ConnectAsync
                // starts a new processor with a new token source.
                _processingCancellation.Cancel();
                if (_packetProcessorTask != null)
                {
                    await _packetProcessorTask;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error stopping packet processor");
            }
            
            try
            {
                X2NativeInterface.x2_cleanup_device();
                logger?.LogInformation("Device disconnected successfully");
                // Unlike Disconnect, these events are raised synchronously on the caller's thread,
                // so a subscriber that blocks holds up DisconnectAsync.
                DeviceDisconnected?.Invoke("User requested disconnect");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error during disconnect");
                DeviceError?.Invoke("Disconnect error: " + ex.Message);
            }
        }

        /// <summary>
        /// Read and parse metadata information from device (identity and firmware)
        /// </summary>
        /// <returns>Parsed metadata information</returns>
        public MetaInfo ReadMetaInfo()
        {
            try
            {
                logger?.LogInformation("Reading and parsing metadata information from X2 Base Unit");
                
                // Read identity file
                const string identityPath = "/meta/BaseUnit/identity.xml";
                logger?.LogInformation("Reading file: {FileName}", identityPath);
                // The read is async but is blocked on here, so this method holds the calling
                // thread for the whole read, up to about 50 s per file. It runs on the thread pool,
                // so its awaits never wait for a caller's blocked synchronization context.
                var identityContent = Task.Run(() => ReadFileAsync(identityPath)).GetAwaiter().GetResult();
                
                // A null result from a failed read also lands here. Placeholder XML is
                // substituted, so the returned MetaInfo always has at least one identity and one
                // firmware entry even when the device sent nothing.
                if (string.IsNullOrEmpty(identityContent))
                {
                    logger?.LogWarning("Identity metadata file is empty, using default values");
                    identityContent = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metaInfo>\n    <identity name=\"X2 Base Unit\" articleNumber=\"Unknown\" serialNumber=\"Unknown\" uniqueId=\"Unknown\" />\n</metaInfo>";
                }
                
                logger?.LogInformation("Identity metadata read successfully ({Length} characters)", identityContent.Length);
                
                // Read firmware file  
                const string firmwarePath = "/meta/BaseUnit/firmware.xml";
                logger?.LogInformation("Reading file: {FileName}", firmwarePath);
                var firmwareContent = Task.Run(() => ReadFileAsync(firmwarePath)).GetAwaiter().GetResult();
                
                if (string.IsNullOrEmpty(firmwareContent))
                {
                    logger?.LogWarning("Firmware metadata file is empty, using default values");
                    firmwareContent = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metaInfo>\n    <firmware name=\"X2 Base Unit\" versionCode=\"1.0.0\" versionName=\"X2 Base Unit Firmware v1.0\" />\n</metaInfo>";
                }
                
                logger?.LogInformation("Firmware metadata read successfully ({Length} characters)", firmwareContent.Length);
                
                // Log raw content for debugging (first 100 chars)
                
                var identityPreview = identityContent.Length > 100 ? identityContent.Substring(0, 100) : identityContent;
                // NUL characters are shown as '?' so the log line is not cut short by them.
                // Previews are capped at 100 characters.
                logger?.LogDebug("Identity XML preview: {Preview}...", identityPreview.Replace('\0', '?'));
                
                var firmwarePreview = firmwareContent.Length > 100 ? firmwareContent.Substring(0, 100) : firmwareContent;
                logger?.LogDebug("Firmware XML preview: {Preview}...", firmwarePreview.Replace('\0', '?'));
                
                // Parse identity using official MetaInfoTranslator
                logger?.LogInformation("🔄 About to create MetaInfoTranslator...");
                var translator = new MetaInfoTranslator();
                logger?.LogInformation("✅ MetaInfoTranslator created successfully");

                logger?.LogInformation("🔄 About to parse identity content with translator.Read()...");

                MetaInfo identityMetaInfo;
                try
                {
                    identityMetaInfo = translator.Read(identityContent);
                    logger?.LogInformation("✅ Identity translator.Read() completed successfully!");
                }
                catch (Exception identityEx)
                {
                    logger?.LogError(identityEx, "❌ ERROR: Identity translator.Read() failed! Exception details:");
                    logger?.LogError("Exception Type: {Type}", identityEx.GetType().Name);
                    logger?.LogError("Exception Message: {Message}", identityEx.Message);
                    if (identityEx.InnerException != null)
                    {
                        logger?.LogError("Inner Exception: {InnerMessage}", identityEx.InnerException.Message);
                    }
                    // Parse failures are logged in detail and then rethrown, so InitializeAsync
                    // sees them and disconnects.
                    throw; // Re-throw to maintain existing behavior
                }

                logger?.LogInformation("🔄 About to parse firmware content with translator.Read()...");

                // Parse firmware using official MetaInfoTranslator  
                MetaInfo firmwareMetaInfo;
                try
                {
                    firmwareMetaInfo = translator.Read(firmwareContent);
                    logger?.LogInformation("✅ Firmware translator.Read() completed successfully!");
                }
                catch (Exception firmwareEx)
                {
                    logger?.LogError(firmwareEx, "❌ ERROR: Firmware translator.Read() failed! Exception details:");
                    logger?.LogError("Exception Type: {Type}", firmwareEx.GetType().Name);
                    logger?.LogError("Exception Message: {Message}", firmwareEx.Message);
                    if (firmwareEx.InnerException != null)
                    {
                        logger?.LogError("Inner Exception: {InnerMessage}", firmwareEx.InnerException.Message);
                    }
                    throw; // Re-throw to maintain existing behavior
                }
                
                // Combine the results properly
                logger?.LogInformation("🔄 Combining identity and firmware metadata...");
                
                var combinedIdentities = new Collection<Identity>();
                var combinedApks = new Collection<Apk>();
                var combinedFirmwares = new Collection<Firmware>();
                
                // Add identities from identity file
                if (identityMetaInfo.Identities.Count > 0)
                {
                    // Identities are taken only from the identity file and firmwares only from the
                    // firmware file. Any firmware entries in the identity file, or identities in
                    // the firmware file, are dropped.
                    foreach (var identity in identityMetaInfo.Identities)
                    {
                        combinedIdentities.Add(identity);
                    }
                }
                
                // Add firmwares from firmware file
                if (firmwareMetaInfo.Firmwares.Count > 0)
                {
                    foreach (var firmware in firmwareMetaInfo.Firmwares)
                    {
                        combinedFirmwares.Add(firmware);
                    }
                }
                
                // Add APKs from BOTH files (identity and firmware)
                if (identityMetaInfo.Apks.Count > 0)
                {
                    // APKs from both files are concatenated in file order with no de-duplication.
                    // A package listed in both appears twice.
                    foreach (var apk in identityMetaInfo.Apks)
                    {
                        combinedApks.Add(apk);
                    }
                }
                
                if (firmwareMetaInfo.Apks.Count > 0)
                {
                    foreach (var apk in firmwareMetaInfo.Apks)
                    {
                        combinedApks.Add(apk);
                    }
                }
                
                // Create combined MetaInfo
                var parsedMetaInfo = new MetaInfo(combinedIdentities, combinedApks, combinedFirmwares);
                
                // Log comprehensive parsing results with detailed collection info
                logger?.LogInformation("=== METAINFO TRANSLATOR RESULT ===");
                logger?.LogInformation("MetaInfo object created successfully");
                logger?.LogInformation("IDENTITIES Collection Count: {Count}", parsedMetaInfo.Identities.Count);
                
                for (int i = 0; i < parsedMetaInfo.Identities.Count; i++)
                {
                    var identity = parsedMetaInfo.Identities[i];
                    logger?.LogInformation("Identity[{Index}]:", i);
                    logger?.LogInformation("  Name: '{Name}'", identity.Name ?? "NULL");
                    logger?.LogInformation("  ArticleNumber: '{ArticleNumber}'", identity.ArticleNumber ?? "NULL");
                    logger?.LogInformation("  SerialNumber: '{SerialNumber}'", identity.SerialNumber ?? "NULL");
                    logger?.LogInformation("  UniqueId: '{UniqueId}'", identity.UniqueId ?? "NULL");
                }

                logger?.LogInformation("FIRMWARES Collection Count: {Count}", parsedMetaInfo.Firmwares.Count);
                for (int i = 0; i < parsedMetaInfo.Firmwares.Count; i++)
                {
                    var firmware = parsedMetaInfo.Firmwares[i];
                    logger?.LogInformation("Firmware[{Index}]:", i);
                    logger?.LogInformation("  Name: '{Name}'", firmware.Name ?? "NULL");
                    logger?.LogInformation("  VersionCode: '{VersionCode}'", firmware.VersionCode ?? "NULL");
                    logger?.LogInformation("  VersionName: '{VersionName}'", firmware.VersionName ?? "NULL");
                    logger?.LogInformation("  PcInterfaceGeneration: '{PcInterfaceGeneration}'", firmware.PcInterfaceGeneration?.ToString() ?? "NULL");
                }

                logger?.LogInformation("APKS Collection Count: {Count}", parsedMetaInfo.Apks.Count);
                for (int i = 0; i < parsedMetaInfo.Apks.Count; i++)
                {
                    var apk = parsedMetaInfo.Apks[i];
                    logger?.LogInformation("Apk[{Index}]:", i);
                    logger?.LogInformation("  Package: '{Package}'", apk.Package ?? "NULL");
                    logger?.LogInformation("  VersionCode: {VersionCode}", apk.VersionCode);
                    logger?.LogInformation("  VersionName: '{VersionName}'", apk.VersionName ?? "NULL");
                    logger?.LogInformation("  InterfaceGeneration: {InterfaceGeneration}", apk.InterfaceGeneration);
                }
                logger?.LogInformation("=== END METAINFO TRANSLATOR RESULT ===");
                
                logger?.LogInformation("Metadata parsing completed. Found {IdentityCount} identities, {FirmwareCount} firmwares, {ApkCount} APKs",
                    parsedMetaInfo.Identities.Count, parsedMetaInfo.Firmwares.Count, parsedMetaInfo.Apks.Count);
                
                return parsedMetaInfo;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error reading and parsing metadata information");
                throw;
            }
        }

        /// <summary>
        /// Read a file from the X2 Base Unit file system (based on original SDK working implementation)
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <returns>File content</returns>
        public async Task<string> ReadFileAsync(string filePath)
        {
            const int maxRetries = 3;
            
            // There are at most 3 attempts, each preceded by a 500 ms wait and followed by 2 s on
            // failure. A file that never arrives costs about 3 × (0.5 + 15) + 2 × 2 = 50.5 s
            // before null is returned.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Log read attempt
                    if (attempt == 1)
                    {
                        logger?.LogInformation("Reading file: {FilePath}", filePath);
                    }
                    else
                    {
                        logger?.LogInformation("Reading file: {FilePath} (retry attempt {Attempt})", filePath, attempt);
                    }
                    
                    // CRITICAL: Wait for device to be ready before reading files (from original SDK)
                    await Task.Delay(500, CancellationToken.None);
                
                // Build file read frame using VB6-compatible string encoding (not UTF-8)
                byte[] frameData = frameBuilder.BuildReadFileFrame(filePath);

                // Send request
                int sent = X2NativeInterface.x2_send_frame(frameData, frameData.Length);
                if (sent != frameData.Length)
                {
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(2000, CancellationToken.None); // 2 second delay before retry
                        continue;
                    }
                    else
                    {
                        // A short send on the final attempt returns null immediately, without the
                        // "All retry attempts failed" log.
                        return null;
                    }
                }

                // VB6-compatible multi-message receive approach (as per original SDK)
                var fileData = new List<byte>();
                bool startReceived = false;
                bool endReceived = false;
                bool dataReceived = false;
                int receivedMessages = 0;
                
                // Set timeout similar to VB6 (ComResetTimer equivalent)
                DateTime timeoutTime = DateTime.Now.AddSeconds(15);

                // Each attempt waits at most 15 s of wall-clock time for EndOfFile, polling in 100
                // ms slices. Frames of other types arriving meanwhile are consumed and discarded.
                while (!endReceived && DateTime.Now < timeoutTime)
                {
                    // Wait for message (similar to VB6 OnMessage event) - expecting multiple messages
                    var buffer = new byte[1024];
                    int received = X2NativeInterface.x2_receive_frame(buffer, buffer.Length, 100); // 100ms polling like original SDK

                    if (received > 0)
                    {
                        // Extract actual frame data from the buffer
                        byte[] actualFrameData = new byte[received];
                        Array.Copy(buffer, actualFrameData, received);

                        var message = frameParser.ParseFrame(actualFrameData);
                        if (message != null)
                        {
                            // Cast message key to BU command ID for different response types
                            var commandId = (BuCommandIds)(ushort)message.Key;

                            // Handle different response types in sequence
                            switch (commandId)
                            {
                                    case BuCommandIds.StartOfFile: // 0x203 (515)
                                        startReceived = true;
                                        // A repeated StartOfFile discards whatever was collected
                                        // so far. The file is rebuilt from the last start marker
                                        // seen.
                                        fileData.Clear(); // Clear any existing data
                                        receivedMessages = 0;
                                        break;

                                    case BuCommandIds.FileData: // 0x204 (516)
                                        // FileData that arrives before StartOfFile, or has no
                                        // payload, is ignored and does not count toward
                                        // receivedMessages.
                                        if (startReceived && message.Data != null)
                                        {
                                            // Handle multiple FileData messages by accumulating data
                                            fileData.AddRange(message.Data);
                                            receivedMessages++;
                                        }
                                        break;

                                    case BuCommandIds.EndOfFile: // 0x205 (517)
                                        endReceived = true;
                                        // dataReceived means only that EndOfFile arrived. Whether
                                        // any data came with it is checked separately below.
                                        dataReceived = true;
                                        break;
                                        
                                    default:
                                        // Ignore other command types
                                        // Command 770 (0x0302) is NOT ReadFile-related, ignore it
                                        break;
                                }
                            }
                        }
                        else if (received == 0)
                        {
                            // No data received, small delay before polling again (like original SDK)
                            await Task.Delay(50, CancellationToken.None);
                        }
                    }

                    // Determine why the transfer may have failed
                    bool readFailed = false;
                    string failureReason = "";
                    // Only the first failing condition is reported, checked in order: no start, no
                    // end, no data frames, empty data.
                    if (!startReceived)
                    {
                        readFailed = true;
                        failureReason = "StartOfFile not received";
                    }
                    else if (!dataReceived)
                    {
                        readFailed = true;
                        failureReason = "EndOfFile not received";
                    }
                    else if (receivedMessages == 0)
                    {
                        readFailed = true;
                        failureReason = "No FileData chunks received";
                    }
                    else if (fileData.Count == 0)
                    {
                        readFailed = true;
                        failureReason = "Empty file data";
                    }

                    // Validate we received complete file transfer protocol
                    if (dataReceived && fileData.Count > 0)
                    {
                        // Look for first non-zero byte to start XML content (like original SDK)
                        var dataArray = fileData.ToArray();
                        // Every zero byte is removed, not only leading ones. This cannot damage
                        // UTF-8 text, because multi-byte UTF-8 sequences never contain a zero
                        // byte.
                        var cleanData = dataArray.Where(b => b != 0).ToArray(); // Remove all zero bytes
                        
                        var content = Encoding.UTF8.GetString(cleanData);
                        
                        // Clean content (remove leading/trailing whitespace and null bytes)
                        content = content.Trim('\0', ' ', '\t', '\r', '\n');
                        
                        // Validate XML content expectations
                        if (content.Length > 10 && content.Contains("<?xml"))
                        {
                            // Success needs more than 10 characters after trimming and "<?xml"
                            // somewhere in the text. A valid file without a declaration is
                            // rejected and retried.
                            logger?.LogInformation("Successfully read file {FilePath} ({Length} bytes)", filePath, cleanData.Length);
                            return content;
                        }

                        readFailed = true;
                        failureReason = "Invalid XML content received";
                    }

                    // This attempt failed, try again if retries available
                    if (readFailed && attempt < maxRetries)
                    {
                        logger?.LogWarning("File read failed: {Reason}. Retrying attempt {NextAttempt}...", failureReason, attempt + 1);
                        await Task.Delay(2000, CancellationToken.None); // 2 second delay before retry
                        continue;
                    }
                    
                    // Failed to get complete data in this attempt
                    if (!dataReceived)
                    {
                        logger?.LogError("Timeout waiting for complete file data: {FilePath}", filePath);
                    }
                    else
                    {
                        logger?.LogError("Failed to read valid file: {FilePath} - {Reason}", filePath, failureReason);
                        // This DeviceError is raised synchronously on the reading thread, unlike
                        // the Task.Run dispatch used elsewhere. It fires after every attempt that
                        // got EndOfFile but failed validation. Failures on earlier attempts carry
                        // on to the next attempt through the continue above.
                        DeviceError?.Invoke("Failed to read file: " + filePath + " - " + failureReason);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Exception during file read for: {FilePath}", filePath);
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(2000, CancellationToken.None); // 2 second delay before retry
                        continue;
                    }
                }
            }
            
            // All attempts failed
            logger?.LogError("All retry attempts failed for file: {FilePath}", filePath);
            // null is the only failure signal, apart from DeviceError on a validation failure.
            // Callers must handle null rather than an exception.
            return null;
        }

        #region Async Monitoring

        /// <summary>
        /// Start async sensor data monitoring (event-driven implementation)
        /// </summary>
        private async Task StartAsyncMonitoringAsync()
        {
            if (_isMonitoringAsync)
            {
                logger?.LogDebug("Async monitoring already running");
                return;
            }

            _isMonitoringAsync = true;
            logger?.LogInformation("Starting async sensor data monitoring with native callbacks...");

            try
            {
                // Register native callback for real-time data processing
                _dataCallback = new X2NativeInterface.DataCallback(OnNativeDataReceived);
                // The callback has to be registered before HostReadyAsync sends anything. The
                // handshake reply is only seen through OnNativeDataReceived and the packet
                // processor, never through x2_receive_frame.
                X2NativeInterface.x2_set_data_callback(_dataCallback);
                
                logger?.LogInformation("Native data callback registered successfully");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to register native data callback");
                _isMonitoringAsync = false;
                throw;
            }
        }

        /// <summary>
        /// Native callback function called directly from C code when data is received
        /// </summary>
        private void OnNativeDataReceived(IntPtr dataPtr, int length)
        {
            try
            {
                if (length <= 0 || dataPtr == IntPtr.Zero)
                {
                    return;
                }
                
                // Copy data from unmanaged memory to managed array - minimal processing here
                var frameData = new byte[length];
                // The bytes are copied before returning, so nothing here uses the native buffer
                // after the callback ends. The work stays minimal because this runs on the native
                // caller's thread.
                Marshal.Copy(dataPtr, frameData, 0, length);
                
                // Track statistics
                var packetsReceived = Interlocked.Increment(ref _totalPacketsReceived);
                
                // Queue packet for background processing - THREAD-SAFE and MEMORY-SAFE
                var currentQueueSize = _packetQueue.Count;
                // Packets are dropped rather than queued once 128 are waiting. They are still
                // counted in _totalPacketsReceived, so received minus processed includes dropped
                // packets as well as those still queued.
                if (currentQueueSize >= MAX_PACKET_QUEUE)
                {
                    // CRITICAL: Drop packet when queue full instead of overflow
                    return;
                }
                
                // The count check and Enqueue are two separate steps on a concurrent queue. The
                // bound of 128 holds only as long as a single native thread calls this callback.
                _packetQueue.Enqueue(frameData);
                
                // Signal the processor that new data is available
                _queueSemaphore.Release();
                
                // Update max queue depth statistics
                lock (_statsLock)
                {
                    // The recorded depth is the count taken before this packet was added. A queue
                    // that briefly holds 5 packets records at most 4 here.
                    if (currentQueueSize > _maxQueueDepthSeen)
                    {
                        _maxQueueDepthSeen = currentQueueSize;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error in native data callback");
            }
        }

        private async Task PacketProcessorLoop()
        {
            // This loop starts in the constructor and lives as long as the token; ConnectAsync starts
            // it again after DisconnectAsync. It must be running when the first handshake frame
            // arrives.
            while (!_processingCancellation.Token.IsCancellationRequested)
            {
                try
                {
                    // CRITICAL: Wait for packets with periodic checks to prevent deadlocks
                    await _queueSemaphore.WaitAsync(_processingCancellation.Token);
                    
                    // Process all available packets
                    while (_packetQueue.TryDequeue(out var packetData))
                    {
                        // Track statistics
                        Interlocked.Increment(ref _totalPacketsProcessed);
                        
                        // Process on background thread - SAFE from USB timeout blocking
                        await ProcessAsyncFrameAsync(packetData);
                        
                        // CRITICAL: Check for cancellation after each packet to prevent deadlock
                        if (_processingCancellation.Token.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation is requested
                    break;
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Error in packet processor loop");
                    // The delay uses the cancellation token. If cancellation is requested while
                    // this delay runs, it throws out of the loop instead of being handled by the
                    // OperationCanceledException catch.
                    await Task.Delay(100, _processingCancellation.Token);
                }
            }
        }

        private async Task ProcessAsyncFrameAsync(byte[] frameData)
        {
            try
            {
                var message = frameParser.ParseFrame(frameData);
                // Handshake replies are checked before the async-file switch. While a handshake is
                // active, a 522 or matching 539 frame is consumed here and never reaches the file
                // handlers. Outside a handshake the same frames fall to the default branch and are
                // only logged.
                if (message != null)
                {
                    // Cast message key to BU command ID for different response types
                    var commandId = (BuCommandIds)(ushort)message.Key;

                    // CRITICAL: Handle handshake responses during active handshake
                    if (_isHandshakeActive)
                    {
                        // Check HostReadyAck FIRST (0x20A = 522) - take precedence over concurrent sensor data
                        if (commandId == BuCommandIds.DeviceReady)
                        {
                            // TrySetResult is used because a late duplicate reply, or a reply
                            // after the timeout, must not throw. The null check drops replies that
                            // come between attempts.
                            _handshakeCompletion?.TrySetResult(true);
                            return; // HostReadyAck received, handshake complete
                        }
                        
                        // Check for DeviceReady notification (command 539, data contains "Device Ready")
                        if (commandId == BuCommandIds.DebugMessage && message.Data != null)
                        {
                            var dataString = System.Text.Encoding.ASCII.GetString(message.Data).TrimEnd('\0');
                            // The match is on a substring and ignores case, so "Device Ready",
                            // "device ready" and longer messages containing either all complete
                            // the handshake. ASCII decoding turns non-ASCII bytes into '?', and
                            // trailing NULs are trimmed first.
                            if (dataString.Contains("device Ready", StringComparison.OrdinalIgnoreCase))
                            {
                                _handshakeCompletion?.TrySetResult(true);
                                return; // DeviceReady received, handshake complete
                            }
                        }
                    }

                    // Handle different async data formats
                    switch (commandId)
                    {
                        case BuCommandIds.AsyncStartOfFile: // 0x20B (523)
                            await HandleAsyncStartOfFileAsync(message.Data);
                            break;

                        case BuCommandIds.AsyncFileData: // 0x20C (524)
                            await HandleAsyncFileDataAsync(message.Data);
                            break;

                        case BuCommandIds.AsyncEndOfFile: // 0x20D (525)
                            await HandleAsyncEndOfFileAsync(message.Data);
                            break;

                        default:
                            // PER SOFTWARE DEVELOPER'S GUIDE: Device can respond with commands we don't handle
                            // Observed: Command 770 (0x0302) with data - likely device status/keep-alive response
                            // This should be safely ignored according to the specification
                            if (message.Data != null && message.Data.Length > 0)
                            {
                                var hexPreview = BitConverter.ToString(message.Data).Replace("-", " ");
                                
                                // Special case for command 770 which appears to be a device status message
                                if ((int)commandId == 770)
                                {
                                    logger?.LogInformation("Received unknown command 770 (0x0302): {Hex}", hexPreview);
                                    logger?.LogInformation("Command 770 may indicate device state change or extended protocol - ignoring safely");
                                }
                                else
                                {
                                    logger?.LogDebug("Other async command {CommandId} (0x{CommandHex:X4}): {Hex}", 
                                        commandId, (ushort)commandId, hexPreview);
                                }
                            }
                            else
                            {
                                logger?.LogDebug("Other async command {CommandId} (0x{CommandHex:X4}) with no data", 
                                    commandId, (ushort)commandId);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error processing async frame");
            }
        }

        private async Task HandleAsyncStartOfFileAsync(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            try
            {
                // VB6 pattern: First async message contains filename only
                var filePath = Encoding.UTF8.GetString(data).TrimEnd('\0');
                logger?.LogDebug("📂 Async file start: {FilePath}", filePath);

                // Initialize buffer for this file
                _asyncFiles[filePath] = new StringBuilder();
                // Reusing a path replaces its buffer, so a file restarted under the same name
                // loses anything received before. Only one file is assembled at a time: a new
                // start makes any unfinished current file unreachable, and its entry stays until
                // StopAsyncMonitoringAsync.
                _asyncFileComplete[filePath] = false;
                _currentAsyncFile = filePath;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error handling async start of file");
            }
        }

        private async Task HandleAsyncFileDataAsync(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            try
            {
                // VB6 pattern: Subsequent async messages contain XML content
                var xmlContent = Encoding.UTF8.GetString(data);
                
                // Append to current file buffer
                if (_currentAsyncFile != null && 
                    _asyncFiles.ContainsKey(_currentAsyncFile) && 
                    !_asyncFileComplete.GetValueOrDefault(_currentAsyncFile, true))
                {
                    // Data is appended only while the current file is open. Chunks that come
                    // before any start, or after its end, are logged and discarded.
                    _asyncFiles[_currentAsyncFile].Append(xmlContent);
                    logger?.LogDebug("📄 Appending {Length} bytes to {FilePath}", data.Length, _currentAsyncFile);
                }
                else
                {
                    logger?.LogDebug("📄 Received orphaned async file data ({Length} bytes): {Preview}", 
                        data.Length, xmlContent.Substring(0, Math.Min(50, xmlContent.Length)));
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error handling async file data");
            }
        }

        private async Task HandleAsyncEndOfFileAsync(byte[] data)
        {
            try
            {
                if (_currentAsyncFile != null && 
                    _asyncFiles.ContainsKey(_currentAsyncFile) && 
                    !_asyncFileComplete.GetValueOrDefault(_currentAsyncFile, true))
                {
                    _asyncFileComplete[_currentAsyncFile] = true;
                    
                    var xmlContent = _asyncFiles[_currentAsyncFile].ToString();
                    var completedFileName = _currentAsyncFile;
                    // The current file is cleared before any event is raised. A following
                    // AsyncFileData without a new AsyncStartOfFile is then treated as orphaned.
                    _currentAsyncFile = null; // Clear current file
                    
                    logger?.LogDebug("✅ Async file completed: {FilePath} ({Length} chars)", 
                        completedFileName, xmlContent.Length);

                    // Decode Base64 content where detected
                    var decodedContent = xmlContent;
                    // Content that starts with "<?xml" is never decoded. Decoding is attempted
                    // only for non-declared content that passes all three tests in
                    // ShouldDecodeContent.
                    if (ShouldDecodeContent(xmlContent))
                    {
                        decodedContent = DecodeAsyncFileContent(xmlContent);
                    }
                    
                    // Process complete async file (XML or other content)
                    if (decodedContent.TrimStart().StartsWith("<?xml") && decodedContent.Contains("</"))
                    {
                        // XML content - fire out as XML structure
                        var formattedXml = FormatXmlContent(decodedContent);
                        
                        // Determine sensor type for better categorization
                        string sensorType = "Generic";
                        if (completedFileName.Contains("probestate")) sensorType = "Probe State";
                        else if (completedFileName.Contains("measurement")) sensorType = "Measurement";
                        else if (completedFileName.Contains("calibration")) sensorType = "Calibration";
                        
                        // CRITICAL: Buffer files during initialization to prevent Base64 license blob interference
                        lock (_initializationLock)
                        {
                            // The check and the enqueue happen under the same lock that
                            // CompleteInitialization holds while draining and clearing
                            // _isInitializing. A file completing at that moment is either queued
                            // before the drain or handled live after it, never left behind in the
                            // queue.
                            if (_isInitializing)
                            {
                                // Buffer this file for processing after initialization
                                var fileData = Encoding.UTF8.GetBytes(formattedXml);
                                // Buffered XML is stored already formatted and re-encoded as
                                // UTF-8. ProcessBufferedAsyncFile decodes it again before raising
                                // the event.
                                _pendingAsyncFiles.Enqueue((completedFileName, fileData));
                                
                                logger?.LogInformation("📦 Buffered {SensorType} XML from {FilePath} during initialization (queue size: {QueueSize})", 
                                    sensorType, completedFileName, _pendingAsyncFiles.Count);
                                // Returning here also skips the pruning of completed entries
                                // below, so entries pile up while initialization is running.
                                return; // Skip processing until initialization complete
                            }
                        }
                        
                        // Normal processing (not initializing)
                        logger?.LogInformation("📡 {SensorType} XML received from {FilePath}:\n{Xml}", 
                            sensorType, completedFileName, formattedXml);
                        
                        // Fire event on background thread to prevent blocking USB communication
                        Task.Run(() =>
                        {
                            try
                            {
                                // Events go out through Task.Run, so subscribers can receive files
                                // concurrently and not in the order they completed. Buffered files
                                // released by CompleteInitialization can likewise interleave with
                                // live ones.
                                AsyncSensorDataReceived?.Invoke(completedFileName, formattedXml);
                            }
                            catch (Exception ex)
                            {
                                logger?.LogError(ex, "Error firing AsyncSensorDataReceived event for real-time file: {FileName}", completedFileName);
                            }
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(decodedContent))
                    {
                        // Non-XML content - still fire out raw but clearly marked
                        
                        // CRITICAL: Buffer files during initialization to prevent Base64 license blob interference
                        lock (_initializationLock)
                        {
                            if (_isInitializing)
                            {
                                // Buffer this file for processing after initialization
                                var fileData = Encoding.UTF8.GetBytes(decodedContent);
                                _pendingAsyncFiles.Enqueue((completedFileName, fileData));
                                
                                logger?.LogInformation("📦 Buffered non-XML data from {FilePath} during initialization (queue size: {QueueSize})", 
                                    completedFileName, _pendingAsyncFiles.Count);
                                return; // Skip processing until initialization complete
                            }
                        }
                        
                        // Normal processing (not initializing)
                        logger?.LogInformation("📄 Non-XML async data from {FilePath}: {Content}", 
                            completedFileName, decodedContent);
                        
                        // Fire event on background thread to prevent blocking USB communication
                        Task.Run(() =>
                        {
                            try
                            {
                                AsyncSensorDataReceived?.Invoke(completedFileName, decodedContent);
                            }
                            catch (Exception ex)
                            {
                                logger?.LogError(ex, "Error firing AsyncSensorDataReceived event for non-XML file: {FileName}", completedFileName);
                            }
                        });
                    }
                    
                    // Clean up old completed files (remove up to 10 completed entries)
                    if (_asyncFiles.Count > 20)
                    {
                        // Pruning starts when more than 20 buffers are held and removes at most 10
                        // completed ones. For example, with 22 entries of which 15 are complete,
                        // 10 are removed and 12 remain. Which ones go depends on the dictionary's
                        // enumeration order, not on when they finished. Incomplete entries are
                        // never pruned here.
                        var oldEntries = _asyncFiles
                            .Where(kvp => _asyncFileComplete.GetValueOrDefault(kvp.Key, false))
                            .Take(10)
                            .Select(kvp => kvp.Key)
                            .ToList();
                            
                        foreach (var key in oldEntries)
                        {
                            _asyncFiles.Remove(key);
                            _asyncFileComplete.Remove(key);
                        }
                    }
                }
                else
                {
                    logger?.LogWarning("Received AsyncEndOfFile but no current file to complete");
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error handling async end of file");
            }
        }

        /// <summary>
        /// Stop async sensor data monitoring (event-driven implementation)
        /// </summary>
        public async Task StopAsyncMonitoringAsync()
        {
            // Monitoring can be stopped only once per start. A second call returns without
            // touching the native callback.
            if (!_isMonitoringAsync)
                return;

            logger?.LogInformation("Stopping async monitoring...");
            _isMonitoringAsync = false;

            try
            {
                // Unregister native callback
                X2NativeInterface.x2_set_data_callback(null);
                // The field is cleared only after the native side has been told to drop the
                // callback, so the delegate stays reachable while it could still be called.
                _dataCallback = null; // Allow GC to cleanup delegate
                logger?.LogInformation("✅ Native data callback unregistered");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error unregistering native data callback");
            }

            // Clear any pending file buffers
            _asyncFiles.Clear();
            // Clearing discards any half-received file. The next AsyncFileData without a new start
            // is treated as orphaned.
            _asyncFileComplete.Clear();
            _currentAsyncFile = null;
        }

        /// <summary>
        /// Format XML content for display
        /// </summary>
        private string FormatXmlContent(string xmlContent)
        {
            try
            {
                // Simple XML formatting - could be enhanced with proper XML formatter
                var doc = System.Xml.Linq.XDocument.Parse(xmlContent);
                // XDocument.ToString() indents the document but leaves out the XML declaration, so
                // the returned text no longer starts with "<?xml". Text that fails to parse comes
                // back unchanged.
                return doc.ToString();
            }
            catch
            {
                // Return raw content if XML parsing fails
                return xmlContent;
            }
        }

        #endregion

        #region Error Tracking and Recovery

        /// <summary>
        /// Get last error from native layer
        /// </summary>
        public string GetLastError()
        {
            var buffer = new byte[256];
            // The returned length is taken as a byte count into the 256-byte buffer. Zero or a
            // negative value yields "No error".
            int length = X2NativeInterface.x2_get_last_error(buffer, buffer.Length);
            if (length > 0)
            {
                return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
            }
            return "No error";
        }

        /// <summary>
        /// Check if device is connected
        /// </summary>
        public bool IsConnected()
        {
            // Only a return value of exactly 1 counts as connected. Any other value, including
            // errors, reads as disconnected.
            return X2NativeInterface.x2_is_connected() == 1;
        }

        /// <summary>
        /// Get native error statistics
        /// </summary>
        public (int consecutiveErrors, int recoveryAttempts, bool isRecovering, string recoveryInfo) GetNativeErrorStats()
        {
            try
            {
                X2NativeInterface.x2_get_error_stats(out int consecutiveErrors, out int recoveryAttempts, out int isRecovering);
                
                // Get recovery info string
                var buffer = new byte[512];
                int length = X2NativeInterface.x2_get_recovery_info(buffer, buffer.Length);
                string recoveryInfo = length > 0 
                    ? System.Text.Encoding.UTF8.GetString(buffer, 0, length) 
                    : "No recovery info available";
                
                // Check if error statistics changed and fire event if needed
                lock (_nativeStatsLock)
                {
                    // Only changes in the error count or the recovery attempts raise the event. A
                    // change in isRecovering alone does not. The event fires only when this method
                    // is polled.
                    bool statsChanged = consecutiveErrors != _lastNativeConsecutiveErrors || recoveryAttempts != _lastNativeRecoveryAttempts;
                    
                    _lastNativeConsecutiveErrors = consecutiveErrors;
                    _lastNativeRecoveryAttempts = recoveryAttempts;
                    _lastNativeStatsCheck = DateTime.Now;
                    
                    if (statsChanged)
                    {
                        // Fire event if error/recovery status changed
                        try
                        {
                            // The handler runs synchronously while _nativeStatsLock is held, so a
                            // slow subscriber delays other threads calling this method or
                            // ResetNativeErrorStats.
                            NativeErrorStatusChanged?.Invoke(consecutiveErrors, recoveryAttempts, isRecovering == 1);
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error firing NativeErrorStatusChanged event");
                        }
                    }
                }
                
                // isRecovering is reported as true only when the native value is exactly 1.
                return (consecutiveErrors, recoveryAttempts, isRecovering == 1, recoveryInfo);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to get native error statistics");
                // On failure zeros are returned, which cannot be told apart from a healthy device
                // except by the message text.
                return (0, 0, false, "Error getting stats: " + ex.Message);
            }
        }

        /// <summary>
        /// Get detailed native recovery information
        /// </summary>
        public string GetNativeRecoveryInfo()
        {
            try
            {
                var buffer = new byte[512];
                int length = X2NativeInterface.x2_get_recovery_info(buffer, buffer.Length);
                return length > 0 
                    ? System.Text.Encoding.UTF8.GetString(buffer, 0, length) 
                    : "No recovery info available";
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to get native recovery info");
                return "Error getting recovery info: " + ex.Message;
            }
        }

        /// <summary>
        /// Reset native error statistics
        /// </summary>
        public void ResetNativeErrorStats()
        {
            try
            {
                X2NativeInterface.x2_reset_error_stats();
                logger?.LogInformation("Native error statistics reset");
                
                // Update our cached values
                lock (_nativeStatsLock)
                {
                    // The cache is zeroed together with the native counters. The next poll that
                    // reads zeros raises no event for the reset itself.
                    _lastNativeConsecutiveErrors = 0;
                    _lastNativeRecoveryAttempts = 0;
                    _lastNativeStatsCheck = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to reset native error statistics");
            }
        }

        #endregion

        #region Base64 Content Filtering

        /// <summary>
        /// Determines if content should be Base64 decoded
        /// </summary>
        /// <param name="content">The string content to evaluate</param>
        /// <returns>True if content should be Base64 decoded, false otherwise</returns>
        private bool ShouldDecodeContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
                return false;
            
            // Don't decode if it looks like XML
            if (content.TrimStart().StartsWith("<?xml"))
                return false;
            
            // Check if content contains Base64 characters
            bool hasValidChars = content.Any(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=');
            // All three conditions are required. For example, `<v
            // name="a">QUJDREVGR0hJSktMTU5PUFFS</v>` is 10 characters or longer, has a
            // 24-character Base64 run and contains `</`, so it is decoded. Plain Base64 with no
            // markup is not decoded.
            bool isLikelyEncoded = Regex.IsMatch(content, @"[A-Za-z0-9+/]{20,}"); // Need at least 20 consecutive Base64 chars
            
            // Structured data indicators
            bool hasStructuredData = content.Contains("</") || content.Contains("=\"") || 
                                   content.Contains("name=");
            
            // Non-short-circuit & is used, so every check runs. The result is the same as with &&.
            return hasValidChars & isLikelyEncoded & hasStructuredData;
        }

        /// <summary>
        /// Decode Base64 encoded async file content
        /// </summary>
        /// <param name="encodedContent">Base64 encoded content</param>
        /// <returns>Decoded readable content</returns>
        private string DecodeAsyncFileContent(string encodedContent)
        {
            try
            {
                // First, try to extract any existing readable content
                var lines = encodedContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var decodedContent = new StringBuilder();
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    
                    // If line looks like XML or readable text, keep as-is
                    if (trimmedLine.StartsWith("<") || trimmedLine.Contains("</") || trimmedLine.Contains("=\""))
                    {
                        // Lines that start with '<' or contain `</` or `="` are kept whole, even
                        // when they also carry Base64. Only the other lines are decoded.
                        decodedContent.AppendLine(trimmedLine);
                        continue;
                    }
                    
                    // Try to decode Base64 content
                    var base64Pattern = @"[A-Za-z0-9+/=]{4,}";
                    // Only the first run of 4 or more Base64 characters in a line is decoded. Any
                    // text around it is dropped, and '=' inside the run is accepted by the
                    // pattern.
                    var match = Regex.Match(trimmedLine, base64Pattern);
                    
                    if (match.Success)
                    {
                        try
                        {
                            var base64String = match.Value;
                            
                            // Ensure proper Base64 padding
                            while (base64String.Length % 4 != 0)
                            {
                                // Padding rounds the length up to a multiple of 4. A 6-character
                                // run such as "QUJDRA" becomes "QUJDRA==" and decodes to "ABCD". A
                                // run of length 5 gets "===", which Convert.FromBase64String
                                // rejects, so the original line is kept.
                                base64String += "=";
                            }
                            
                            var bytes = Convert.FromBase64String(base64String);
                            var decoded = Encoding.UTF8.GetString(bytes);
                            
                            // AppendLine rejoins lines with Environment.NewLine and adds a
                            // trailing newline. Input split on '\n' alone therefore does not come
                            // back byte-for-byte, and blank lines are gone.
                            decodedContent.AppendLine(decoded);
                        }
                        catch
                        {
                            // If Base64 decode fails, append original
                            decodedContent.AppendLine(trimmedLine);
                        }
                    }
                    else
                    {
                        // Not Base64, keep original
                        decodedContent.AppendLine(trimmedLine);
                    }
                }
                
                return decodedContent.ToString();
            }
            catch (Exception)
            {
                return encodedContent;
            }
        }

        #endregion

        #region Private Fields

        // Async monitoring fields
        private bool _isMonitoringAsync = false;
        private readonly Dictionary<string, StringBuilder> _asyncFiles = new Dictionary<string, StringBuilder>();
        private readonly Dictionary<string, bool> _asyncFileComplete = new Dictionary<string, bool>();
        /// <summary>
        /// This names the single file being assembled. It is null between an AsyncEndOfFile and the
        /// next AsyncStartOfFile.
        /// </summary>
        private string _currentAsyncFile = null; // Track the file being received

        // Buffer system for processing files after initialization completes
        private readonly Queue<(string fileName, byte[] fileData)> _pendingAsyncFiles = new Queue<(string fileName, byte[] fileData)>();
        /// <summary>
        /// This starts true and is cleared once by CompleteInitialization. Nothing here sets it
        /// back, so only the first initialization of an instance buffers files.
        /// </summary>
        private bool _isInitializing = true; // Flag to buffer async files during initialization
        private readonly object _initializationLock = new object(); // Lock for initialization state
        
        // Native error tracking
        private readonly object _nativeStatsLock = new object();
        private int _lastNativeConsecutiveErrors = 0;
        private int _lastNativeRecoveryAttempts = 0;
        private DateTime _lastNativeStatsCheck = DateTime.MinValue;
        
        // Queue-based packet processing to prevent DeviceReady blocking
        private readonly ConcurrentQueue<byte[]> _packetQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// The semaphore starts at 0 and has the same maximum as the queue bound. Each enqueued
        /// packet adds exactly one release.
        /// </summary>
        private readonly SemaphoreSlim _queueSemaphore = new SemaphoreSlim(0, MAX_PACKET_QUEUE);
        private CancellationTokenSource _processingCancellation = new CancellationTokenSource();
        private Task _packetProcessorTask = null;
        /// <summary>
        /// These counters are updated with Interlocked on different threads. Read them with
        /// Interlocked too if they are ever reported.
        /// </summary>
        private long _totalPacketsReceived = 0;
        private long _totalPacketsProcessed = 0;
        private int _maxQueueDepthSeen = 0;
        private readonly object _statsLock = new object();
        
        // CRITICAL MEMORY SAFETY: Bounded queue prevents memory leaks from USB timing conflicts
        private const int MAX_PACKET_QUEUE = X2Constants.MaxPacketQueue;

        // IDisposable implementation
        private bool _disposed = false;

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Dispose pattern implementation for proper resource cleanup
        /// PREVENTS MEMORY LEAKS from USB timing conflicts
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose stops only the packet processor. It does not unregister the native callback
            // or call x2_cleanup_device, so call DisconnectAsync first when a device is attached.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Stop packet processing and cleanup queue resources
                    try
                    {
                        _processingCancellation?.Cancel();
                        // The wait is bounded at 5 s, so a processor stuck in a long handler does
                        // not block Dispose forever. Disposing the token source and semaphore
                        // while it is still running could then make it throw.
                        _packetProcessorTask?.Wait(5000); // 5 second timeout
                        
                        _processingCancellation?.Dispose();
                        _queueSemaphore?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error during MacX2Commands dispose");
                    }
                }
                
                _disposed = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        #endregion
    }
}
