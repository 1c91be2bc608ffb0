using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents sensor in connected X-Plore. Defines it status and type.
    /// </summary>
    public class SensorState
    {
        /// <summary>
        /// Unique sensor identifier e.g. "dos".
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Display name of the sensor e.g. "X-Ray"
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Type of the sensor e.g. digital
        /// </summary>
        public SensorType Type { get; private set; }

        /// <summary>
        /// Status of the sensor e.g. inserted
        /// </summary>
        public SensorStatus Status { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="key">Unique sensor identifier e.g. "dos"</param>
        /// <param name="name">Display name of the sensor e.g. "X-Ray"</param>
        /// <param name="type">Type of the sensor e.g. digital</param>
        /// <param name="status">Status of the sensor e.g. inserted</param>
        internal SensorState(string key, string name, SensorType type, SensorStatus status)
        {
            // Type and status are enums and are taken as given.
            if (key == null) throw new ArgumentNullException("key");
            if (name == null) throw new ArgumentNullException("name");
            Key = key;
            Name = name;
            Type = type;
            Status = status;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var s = obj as SensorState;
            if (s == null) return false;

            var keyEquals = Key.Equals(s.Key);
            var nameEquals = Name.Equals(s.Name);
            var typeEquals = Type.Equals(s.Type);
            var statusEquals = Status.Equals(s.Status);            
            return
                keyEquals &&
                nameEquals &&
                typeEquals &&
                statusEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Key only, so state changes do not change the hash.
            return Key.GetHashCode();
        }

    }
}
