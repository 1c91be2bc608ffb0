using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Contains X-Axis time informations.
    /// </summary>
    public class WaveformTimeInfo
    {
        /// <summary>
        /// Gets the start offset.
        /// </summary>
        /// <value>The start offset.</value>
        public float StartOffset { get; private set; }

        /// <summary>
        /// Gets the stop offset.
        /// </summary>
        /// <value>The stop offset.</value>
        public float StopOffset { get; private set; }

        /// <summary>
        /// Gets the resolution.
        /// </summary>
        /// <value>The resolution.</value>
        public float Resolution { get; private set; }

        /// <summary>
        /// Gets the digits.
        /// </summary>
        /// <value>The digits.</value>
        public uint Digits { get; private set; }

        /// <summary>
        /// All values are stored unchecked; start need not precede stop.
        /// </summary>
        internal WaveformTimeInfo(float startOffset, float stopOffset, float resolution, uint digits)
        {
            StartOffset = startOffset;
            StopOffset = stopOffset;
            Resolution = resolution;
            Digits = digits;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            var w = obj as WaveformTimeInfo;
            if (w == null) return false;

            // 1e-9 is a near-exact float comparison for offsets of ordinary size.
            var startOffsetEquals = Math.Abs(w.StartOffset-StartOffset) < 1e-09f;
            var stopOffsetEquals = Math.Abs(w.StopOffset-StopOffset) < 1e-09f;
            var resolutionEquals = Math.Abs(w.Resolution-Resolution) < 1e-09f;
            var digitsEquals = w.Digits == Digits;
            return startOffsetEquals && stopOffsetEquals && resolutionEquals && digitsEquals;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            // Exact float hashes while Equals allows a tiny tolerance, so values that count as
            // equal may hash differently.
            return StartOffset.GetHashCode()^StopOffset.GetHashCode();
        }
    }
}
