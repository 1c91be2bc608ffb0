namespace X2Sdk.Models
{
    /// <summary>
    /// Represents instant action like: play, pause or reset.
    /// </summary>
    public class SensorAction
    {
        /// <summary>
        /// Unique action identifier.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Display name of the action.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Whether this action can be executed.
        /// </summary>
        public bool Available { get; }

        /// <summary>
        /// Creates a new sensor action.
        /// </summary>
        /// <param name="key">Unique action identifier.</param>
        /// <param name="name">Display name of the action.</param>
        /// <param name="available">Whether this action can be executed.</param>
        public SensorAction(string key, string name, bool available)
        {
            // Unlike the other models, nothing here is checked for null, and no value equality is
            // defined.
            Key = key;
            Name = name;
            Available = available;
        }
    }
}
