using System;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Sampled waveform with rate, time origin, unit and optional time axis info; compared by
    /// value.
    /// </summary>
    public class Waveform
    {
        /// <summary>
        /// Gets the samples.
        /// </summary>
        /// <value>The samples.</value>
        public float[] Samples { get; private set; }

        /// <summary>
        /// Gets the sample rate.
        /// </summary>
        /// <value>The sample rate.</value>
        public float SampleRate { get; private set; }

        /// <summary>
        /// Gets the time origin.
        /// </summary>
        /// <value>The time origin.</value>
        public float TimeOrigin { get; private set; }

        /// <summary>
        /// Gets the unit.
        /// </summary>
        /// <value>The unit.</value>
        public string Unit { get; private set; }

        /// <summary>
        /// Gets the time info.
        /// </summary>
        /// <value>The time info.</value>
        public WaveformTimeInfo TimeInfo { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has time info.
        /// </summary>
        /// <value><c>true</c> if this instance has time info; otherwise, <c>false</c>.</value>
        public bool HasTimeInfo => TimeInfo != null;

        internal Waveform(float[] samples, float sampleRate, float timeOrigin, string unit, WaveformTimeInfo timeInfo = null)
        {
            // Samples and unit are required; rate and origin are not range-checked.
            if (samples == null) throw new ArgumentNullException("samples");
            if (unit == null) throw new ArgumentNullException("unit");

            // The array is kept by reference and its elements stay writable, so later changes
            // alter equality.
            Samples = samples;
            SampleRate = sampleRate;
            TimeOrigin = timeOrigin;
            Unit = unit;
            TimeInfo = timeInfo;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            var w = obj as Waveform;
            if (w == null) return false;

            // Samples are compared exactly and in order; only rate and origin use a tolerance.
            var samplesEquals = w.Samples.SequenceEqual(Samples);
            // The 1e-9 float tolerance is below float precision for most non-tiny values, so in
            // practice this is almost exact equality.
            var rateEquals = Math.Abs(w.SampleRate - SampleRate) < 1e-09f;
            var offsetEquals = Math.Abs(w.TimeOrigin - TimeOrigin) < 1e-09f;
            var unitEquals = w.Unit.Equals(Unit);
            // Both absent count as equal; one absent is unequal.
            var timeInfoEquals = w.TimeInfo == null ? TimeInfo == null : w.TimeInfo.Equals(TimeInfo);
            return samplesEquals && rateEquals && offsetEquals && unitEquals && timeInfoEquals;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            // Rate is truncated to int, so 44.1 and 44.9 hash alike; unequal rates may still
            // collide.
            return Samples.Length^(int)SampleRate;
        }
    }
}
