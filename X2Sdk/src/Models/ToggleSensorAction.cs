namespace X2Sdk.Models
{
    /// <summary>
    /// Represents action with ON/OFF states like "Enable logging" or "Disable logging".
    /// </summary>
    public class ToggleSensorAction : SensorAction
    {
        /// <summary>
        /// Textual description of this action in ON state.
        /// </summary>
        public string OnName { get; }

        /// <summary>
        /// Textual description of this action in OFF state.
        /// </summary>
        public string OffName { get; }

        /// <summary>
        /// Whether this action is in ON or OFF state.
        /// </summary>
        public bool State { get; }

        /// <summary>
        /// Creates a new sensor action.
        /// </summary>
        /// <param name="key">Unique action identifier.</param>
        /// <param name="name">Display name of the action.</param>
        /// <param name="available">Whether this action can be executed.</param>
        /// <param name="onName">Textual description of this action in ON state.</param>
        /// <param name="offName">Textual description of this action in OFF state.</param>
        /// <param name="state">Whether this action is in ON or OFF state.</param>
        public ToggleSensorAction(string key, string name, bool available, string onName, string offName, bool state) :
            base(key, name, available)
        {
            // Names are not checked for null, matching the base class; no value equality is
            // defined.
            OnName = onName;
            OffName = offName;
            State = state;
        }
    }
}
