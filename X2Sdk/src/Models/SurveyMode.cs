using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents XPira mode in Survey or Horn mode.
    /// </summary>
    public class SurveyMode
    {
        /// <summary>
        /// Whether the X-Plore is in Survey or Horn mode.
        /// </summary>
        public SurveyTrigMode TrigMode { get; private set; }

        /// <summary>
        /// Current Survey state.
        /// </summary>
        public SurveyState State { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="trigMode">Whether the X-Plore is in Survey or Horn mode.</param>
        /// <param name="state">Current Survey state.</param>
        public SurveyMode(SurveyTrigMode trigMode, SurveyState state)
        {
            // Enum values are stored without validation.
            TrigMode = trigMode;
            State = state;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var m = obj as SurveyMode;
            if (m == null) return false;
            var trigModeEquals = TrigMode.Equals(m.TrigMode);
            var stateEquals = State.Equals(m.State);
            return trigModeEquals && stateEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Weights 23 and 37 keep swapped pairs apart: mode 1, state 2 gives 97, mode 2, state
            // 1 gives 83.
            return (int)TrigMode * 23 + (int)State * 37;
        }
    }
}
