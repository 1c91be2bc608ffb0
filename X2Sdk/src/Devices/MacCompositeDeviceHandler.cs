/*
 * Turns a native composite-device notification into a managed .NET event. Initialize stores a
 * delegate to OnCompositeDeviceDetected in a field, and GetCompositeCallback hands that delegate
 * out, so Initialize must run first. When the delegate is invoked with a pointer, the device
 * structure is copied out synchronously. The event is then raised on a thread-pool task with a
 * fixed reconnect message. Failures at each stage are logged and never propagate to the caller.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using static X2Sdk.Devices.MacBaseUnit;

namespace X2Sdk.Devices;

public class MacCompositeDeviceHandler
{
    private readonly ILogger _logger;
    
    public event EventHandler<CompositeDeviceEventArgs> CompositeDeviceDetected;
    
    /// <summary>
    /// Keeping the delegate in a field means every GetCompositeCallback call returns this same
    /// instance for as long as the handler lives.
    /// </summary>
    private CompositeDeviceDetectedCallback _compositeCallback;
    
    public MacCompositeDeviceHandler(ILogger logger = null)
    {
        _logger = logger;
    }
    
    public void Initialize()
    {
        try
        {
            _compositeCallback = OnCompositeDeviceDetected;
            
            // DO NOT register until connection actually fails
            _logger?.LogInformation("Composite device handler initialized (will activate on connection failure)");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize composite device handler");
        }
    }
    
    public CompositeDeviceDetectedCallback GetCompositeCallback()
    {
        // Throws if Initialize has not run yet.
        return _compositeCallback ?? throw new InvalidOperationException("Handler not initialized");
    }
    
    private void OnCompositeDeviceDetected(IntPtr deviceInfo)
    {
        try
        {
            // The structure is copied out of native memory here, on the calling thread, and the
            // task below captures only this copy, never the pointer.
            var info = Marshal.PtrToStructure<X2DeviceInfo>(deviceInfo);
            _logger?.LogWarning("Composite device detected - device needs reconnection");
            
            // Raise event to notify UI
            Task.Run(async () =>
            {
                // Subscribers run on a thread-pool thread, not the caller's or the UI thread, and
                // any exception a subscriber throws is caught and logged here.
                try
                {
                    var eventArgs = new CompositeDeviceEventArgs
                    {
                        DeviceName = info.name,
                        Message = "Device detected but not accessible. Please disconnect and reconnect the USB cable to enable communication.",
                        Timestamp = DateTime.Now
                    };
                    
                    _logger?.LogWarning("Firing CompositeDeviceDetected event to UI");
                    CompositeDeviceDetected?.Invoke(this, eventArgs);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error handling composite device detection");
                }
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error marshaling device info in composite callback");
        }
    }
}

/// <summary>
/// Timestamp is local time, because it is set from DateTime.Now.
/// </summary>
public class CompositeDeviceEventArgs : EventArgs
{
    public string DeviceName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
