/*
 * Wraps a measurement for data binding. Setting Measurement copies its enumerated items into one
 * reused observable collection, then raises change notifications for the wrapper and every derived
 * property. The derived properties read straight from the current measurement and fall back to
 * fixed defaults when it is null, so no separate state has to be kept in step.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using X2Sdk.Models;

namespace priritia.ViewModels
{
    public class MeasurementViewModel : INotifyPropertyChanged
    {
        private Measurement _measurement;
        private ObservableCollection<MeasurementItem> _measurementItems;

        public MeasurementViewModel()
        {
            _measurementItems = new ObservableCollection<MeasurementItem>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the item collection exists before the
        /// setter's refresh calls Clear on it; otherwise the refresh would throw.
        /// </summary>
        public MeasurementViewModel(Measurement measurement) : this()
        {
            Measurement = measurement;
        }

        public Measurement Measurement
        {
            get => _measurement;
            set
            {
                if (_measurement != value)
                {
                    _measurement = value;
                    // Items are refilled before any notification is raised, so handlers already
                    // see the new contents.
                    UpdateMeasurementItems();
                    OnPropertyChanged(nameof(Measurement));
                    OnPropertyChanged(nameof(Id));
                    OnPropertyChanged(nameof(DateTime));
                    OnPropertyChanged(nameof(Type));
                    OnPropertyChanged(nameof(SensorKey));
                    OnPropertyChanged(nameof(SensorName));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// With no measurement, Id and SensorKey are empty, DateTime is DateTime.MinValue, Type is
        /// Single and SensorName is "Unknown Sensor".
        /// </summary>
        public string Id => Measurement?.Id ?? string.Empty;
        public DateTime DateTime => Measurement?.DateTime ?? DateTime.MinValue;
        public MeasurementType Type => Measurement?.Type ?? MeasurementType.Single;
        public string SensorKey => Measurement?.SensorKey ?? string.Empty;
        public string SensorName => Measurement?.SensorName ?? "Unknown Sensor";
        
        public bool IsValid => Measurement != null;

        public ObservableCollection<MeasurementItem> MeasurementItems
        {
            get => _measurementItems;
            private set
            {
                if (_measurementItems != value)
                {
                    _measurementItems = value;
                    OnPropertyChanged(nameof(MeasurementItems));
                }
            }
        }

        private void UpdateMeasurementItems()
        {
            // Clears and refills the same instance rather than replacing it, so bindings to the
            // collection get per-item change events; a null measurement leaves it empty.
            MeasurementItems.Clear();
            
            if (Measurement != null)
            {
                foreach (var item in Measurement)
                {
                    MeasurementItems.Add(item);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
