/*
 * Holds one device's connection state and metadata for data binding and raises PropertyChanged
 * when a value changes. Each setter raises events only when the value actually differs.
 * IsConnected, IsInitializing and DeviceMetaInfo also raise events for the four computed device
 * strings, because those strings read them. Callers drive the lifecycle: SetInitializing when a
 * connection starts, UpdateDeviceInfo when metadata arrives, UpdateConnectionStatus for plain
 * messages, and ResetDeviceInfo to go back to the starting values.
 */
using System.ComponentModel;
using priritia.Controllers;
using X2Sdk.Models;
using System.Linq;

namespace priritia.ViewModels
{
    public class DeviceStatusViewModel : INotifyPropertyChanged
    {
        private readonly KeepAliveController _keepAliveController;
        private MetaInfo? _deviceMetaInfo;
        private bool _isConnected;
        private bool _isRecovering;
        private bool _isInitializing;
        /// <summary>
        /// These starting values match what ResetDeviceInfo writes, so a new instance looks the
        /// same as a reset one.
        /// </summary>
        private string _statusText = "No device connected";
        private string _healthStatus = "Disconnected";

        public DeviceStatusViewModel(KeepAliveController keepAliveController)
        {
            _keepAliveController = keepAliveController;
        }

        public MetaInfo? DeviceMetaInfo
        {
            get => _deviceMetaInfo;
            set
            {
                if (_deviceMetaInfo != value)
                {
                    _deviceMetaInfo = value;
                    OnPropertyChanged(nameof(DeviceMetaInfo));
                    // Explicitly set connected state when device info is received
                    if (value != null)
                    {
                        IsInitializing = false;
                        IsConnected = true;
                    }
                    // These are raised even when the flag setters above raised them already,
                    // because new metadata alone changes the strings when the flags were already
                    // set.
                    OnPropertyChanged(nameof(DeviceName));
                    OnPropertyChanged(nameof(DeviceSerial));
                    OnPropertyChanged(nameof(DeviceArticleNumber));
                    OnPropertyChanged(nameof(DeviceVersion));
                }
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                    // Without metadata the device strings depend on this flag as well.
                    OnPropertyChanged(nameof(DeviceName));
                    OnPropertyChanged(nameof(DeviceSerial));
                    OnPropertyChanged(nameof(DeviceArticleNumber));
                    OnPropertyChanged(nameof(DeviceVersion));
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string HealthStatus
        {
            get => _healthStatus;
            set
            {
                if (_healthStatus != value)
                {
                    _healthStatus = value;
                    OnPropertyChanged(nameof(HealthStatus));
                }
            }
        }

        public bool IsRecovering
        {
            get => _isRecovering;
            set
            {
                if (_isRecovering != value)
                {
                    _isRecovering = value;
                    OnPropertyChanged(nameof(IsRecovering));
                }
            }
        }

        public bool IsInitializing
        {
            get => _isInitializing;
            set
            {
                if (_isInitializing != value)
                {
                    _isInitializing = value;
                    OnPropertyChanged(nameof(IsInitializing));
                    OnPropertyChanged(nameof(DeviceName));
                    OnPropertyChanged(nameof(DeviceSerial));
                    OnPropertyChanged(nameof(DeviceArticleNumber));
                    OnPropertyChanged(nameof(DeviceVersion));
                }
            }
        }

        /// <summary>
        /// Metadata wins, then initializing, then connected. For example, with no metadata,
        /// IsInitializing false and IsConnected true, the result is "Connected Device". If metadata
        /// exists but has no identities, the result is "No Device" even while connected, because
        /// DeviceMetaInfo is not null.
        /// </summary>
        public string DeviceName => 
            DeviceMetaInfo?.Identities?.FirstOrDefault()?.Name ?? 
            (IsInitializing ? "Initializing..." : 
             (IsConnected && DeviceMetaInfo == null ? "Connected Device" : "No Device"));

        public string DeviceSerial => 
            DeviceMetaInfo?.Identities?.FirstOrDefault()?.SerialNumber ?? 
            (IsInitializing ? "Initializing..." : 
             (IsConnected && DeviceMetaInfo == null ? "Reading..." : "Not Connected"));

        public string DeviceArticleNumber => 
            DeviceMetaInfo?.Identities?.FirstOrDefault()?.ArticleNumber ?? 
            (IsInitializing ? "Initializing..." : 
             (IsConnected && DeviceMetaInfo == null ? "Reading..." : "Not Connected"));

        /// <summary>
        /// Reads the first firmware entry rather than an identity, but uses the same fallback order
        /// as the other strings.
        /// </summary>
        public string DeviceVersion => 
            DeviceMetaInfo?.Firmwares?.FirstOrDefault()?.VersionName ?? 
            (IsInitializing ? "Initializing..." : 
             (IsConnected && DeviceMetaInfo == null ? "Reading..." : "Not Connected"));

        /// <summary>
        /// If earlier metadata is still set, the device strings keep showing it, since metadata
        /// takes precedence over the initializing placeholder.
        /// </summary>
        public void SetInitializing()
        {
            IsConnected = true;  // Immediately set as connected
            IsInitializing = true;
            StatusText = "Initializing device...";
            HealthStatus = "Initializing";
        }

        /// <summary>
        /// StatusText is built after the flags settle, so each part comes from the metadata or from
        /// the connected fallbacks. With an empty identity list it reads "No Device", then Serial
        /// and Article as "Not Connected".
        /// </summary>
        public void UpdateDeviceInfo(MetaInfo metaInfo)
        {
            DeviceMetaInfo = metaInfo;
            IsConnected = true;
            IsInitializing = false;
            StatusText = $"{DeviceName}\nSerial: {DeviceSerial}\nArticle: {DeviceArticleNumber}\nVersion: {DeviceVersion}";
            HealthStatus = "Connected";
        }

        /// <summary>
        /// This is the only method here that clears IsRecovering.
        /// </summary>
        public void ResetDeviceInfo()
        {
            DeviceMetaInfo = null;
            IsConnected = false;
            IsInitializing = false;
            StatusText = "No device connected";
            HealthStatus = "Disconnected";
            IsRecovering = false;
        }

        /// <summary>
        /// When isConnected is true, it leaves metadata and IsInitializing untouched. When false,
        /// it also clears IsInitializing, so the strings fall to their disconnected placeholders
        /// unless metadata is still set.
        /// </summary>
        public void UpdateConnectionStatus(string statusMessage, bool isConnected = true)
        {
            StatusText = statusMessage;
            IsConnected = isConnected;
            if (!isConnected)
            {
                IsInitializing = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a subclass can intercept or extend every change notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
} 
