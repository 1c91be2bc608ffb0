/*
 * Wraps a sensor state for data binding and derives key, name, type, status and readiness from it,
 * with fallback values when the state is null. Every derived property is computed on read, so the
 * setter raises a change notification for each one whenever a different state is assigned.
 */
using System.ComponentModel;
using X2Sdk.Models;

namespace priritia.ViewModels
{
    public class SensorViewModel : INotifyPropertyChanged
    {
        private SensorState _sensorState;

        public SensorViewModel()
        {
        }

        public SensorViewModel(SensorState sensorState)
        {
            SensorState = sensorState;
        }

        public SensorState SensorState
        {
            get => _sensorState;
            set
            {
                if (_sensorState != value)
                {
                    _sensorState = value;
                    OnPropertyChanged(nameof(SensorState));
                    OnPropertyChanged(nameof(Key));
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(Status));
                    OnPropertyChanged(nameof(Type));
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(IsReady));
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string Key => SensorState?.Key ?? string.Empty;
        public string Name => SensorState?.Name ?? "Unknown Sensor";
        /// <summary>
        /// A null state counts as Disconnected, so IsConnected and IsReady are then false and
        /// StatusText reads "Disconnected".
        /// </summary>
        public SensorStatus Status => SensorState?.Status ?? SensorStatus.Disconnected;
        public SensorType Type => SensorState?.Type ?? SensorType.OtherOrUnknown;
        /// <summary>
        /// NotReady and Failed both count as connected here; only Ready makes IsReady true.
        /// </summary>
        public bool IsConnected => Status != SensorStatus.Disconnected;
        public bool IsReady => Status == SensorStatus.Ready;

        /// <summary>
        /// Maps each listed status to display text; any other value yields "Unknown".
        /// </summary>
        public string StatusText => Status switch
        {
            SensorStatus.Ready => "Ready",
            SensorStatus.NotReady => "Not Ready",
            SensorStatus.Disconnected => "Disconnected",
            SensorStatus.Failed => "Failed",
            _ => "Unknown"
        };

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
