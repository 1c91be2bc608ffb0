using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represets a measured sv/h when waiting for the particular radiation.
    /// </summary>
    public class SurveyScale
    {
        /// <summary>
        /// Peak value of measured radiation in sv/h.
        /// </summary>
        public float Peak { get; private set; }

        /// <summary>
        /// Current value of measured radiation in sv/h.
        /// </summary>
        public float Level { get; private set; }

        /// <summary>
        /// Indicates whether the radiation is too high.
        /// </summary>
        public bool Saturated { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="peak">Peak value of measured radiation in sv/h.</param>
        /// <param name="level">Current value of measured radiation in sv/h.</param>
        /// <param name="saturated">Indicates whether the radiation is too high.</param>
        public SurveyScale(float peak, float level, bool saturated)
        {
            // Values are stored as given, with no range checks.
            Peak = peak;
            Level = level;
            Saturated = saturated;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var s = obj as SurveyScale;
            if (s == null) return false;
            // Exact float equality, unlike the tolerance used elsewhere; float.Equals treats NaN
            // as equal to NaN.
            var peakEquals = Peak.Equals(s.Peak);
            var levelEquals = Level.Equals(s.Level);
            var saturatedEquals = Saturated.Equals(s.Saturated);
            return peakEquals && levelEquals && saturatedEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Uses the same exact values as Equals, so equal instances hash alike.
            return Peak.GetHashCode() ^ Level.GetHashCode() ^ Saturated.GetHashCode();
        }
    }
}
