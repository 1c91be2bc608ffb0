using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents item of sensor measurement.
    /// </summary>
    public class MeasurementItem
    {
        /// <summary>
        /// Unique value identifier (e.g. Time-weighted exposure).
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Display name of the value (e.g. T-EX).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the scaled value.
        /// </summary>
        /// <value>The scaled value.</value>
        public MeasuredValue ScaledValue { get; private set; }

        /// <summary>
        /// Gets the unscaled value.
        /// </summary>
        /// <value>The unscaled value.</value>
        public MeasuredValue UnscaledValue { get; private set; }

        /// <summary>
        /// Gets the meta information about this value.
        /// </summary>
        /// <value>The meta information.</value>
        public Metadata Metadata { get; private set; }

        /// <summary>
        /// Gets the waveform.
        /// </summary>
        /// <value>The waveform.</value>
        public Waveform Waveform { get; private set; }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public NamedString Error { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has a waveform.
        /// </summary>
        /// <value><c>true</c> if this instance has waveform; otherwise, <c>false</c>.</value>
        public bool HasWaveform => Waveform != null;

        /// <summary>
        /// Gets a value indicating whether this instance has an error.
        /// </summary>
        /// <value><c>true</c> if this instance has an error; otherwise, <c>false</c>.</value>
        public bool HasError => Error != null;

        /// <summary>
        /// Creates a new instance of the <see cref="MeasurementItem"/> class.
        /// </summary>
        /// <param name="key">Unique value identifier (e.g. Time-weighted exposure).</param>
        /// <param name="name">Display name of the value (e.g. T-EX).</param>
        /// <param name="scaledValue">The scaled measured value.</param>
        /// <param name="unscaledValue">The unscaled measured value.</param>
        /// <param name="metadata">The meta information.</param>
        /// <param name="waveform">The waveform data.</param>
        /// <param name="error">Optional information about errors that occurred during the measurement.</param>
        internal MeasurementItem(
            string key, string name,
            MeasuredValue scaledValue, MeasuredValue unscaledValue, Metadata metadata,
            Waveform waveform = null, NamedString error = null)
        {
            // Key, name, both values and metadata are required; waveform and error stay optional,
            // which is what HasWaveform and HasError report.
            if (key == null) throw new ArgumentNullException("key");
            if (name == null) throw new ArgumentNullException("name");
            if (scaledValue == null) throw new ArgumentNullException("scaledValue");
            if (unscaledValue == null) throw new ArgumentNullException("unscaledValue");
            if (metadata == null) throw new ArgumentNullException("metadata");
            Key = key;
            Name = name;
            ScaledValue = scaledValue;
            UnscaledValue = unscaledValue;
            Metadata = metadata;
            Waveform = waveform;
            Error = error;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            // A subclass instance passes this cast, so equality also holds across derived types
            // with the same fields.
            var m = obj as MeasurementItem;
            if (m == null) return false;

            bool keyEquals = m.Key == Key;
            bool nameEquals = m.Name == Name;
            // The required members are never null after construction, so they are compared without
            // null guards.
            bool scaledValueEquals = m.ScaledValue.Equals(ScaledValue);
            bool unscaledValueEquals = m.UnscaledValue.Equals(UnscaledValue);
            bool metadataEquals = m.Metadata.Equals(Metadata);
            // Two missing waveforms count as equal; a missing one never equals a present one.
            bool waveformEquals = m.Waveform == null ? Waveform == null : m.Waveform.Equals(Waveform);
            // Same null rule as the waveform: both absent is equal, one absent is unequal.
            bool errorEquals = m.Error == null ? Error == null : m.Error.Equals(Error);

            return keyEquals && nameEquals && scaledValueEquals && unscaledValueEquals && metadataEquals && waveformEquals && errorEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes only key and scaled value, so items equal by Equals always share a hash;
            // items differing only in other fields collide.
            return Key.GetHashCode()^ScaledValue.GetHashCode();
        }
    }
}
