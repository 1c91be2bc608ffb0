using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents all sensor settings that XPira can render. Settings without prefixed "key" are not rendered.
    /// </summary>
    public class SensorSettings
    {
        /// <summary>
        /// Unique sensor identifier for settings e.g. "dos".
        /// </summary>
        public string SensorKey { get; private set; }

        /// <summary>
        /// List of sensor setting keys.
        /// </summary>
        public ReadOnlyCollection<string> Keys { get; private set; }

        /// <summary>
        /// List of sensor boolean settings.
        /// </summary>
        public ReadOnlyCollection<BooleanSetting> BooleanSettings { get; private set; }

        /// <summary>
        /// List of sensor enumerated settings.
        /// </summary>
        public ReadOnlyCollection<EnumSetting> EnumSettings { get; private set; }

        /// <summary>
        /// List of sensor range settings.
        /// </summary>
        public ReadOnlyCollection<RangeSetting> RangeSettings { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="sensorKey">Unique sensor identifier for settings e.g. "dos".</param>
        /// <param name="keys">List of setting keys.</param>
        /// <param name="booleanSettings">List of boolean sensor settings.</param>
        /// <param name="enumSettings">List of enumerated sensor settings.</param>
        /// <param name="rangeSettings">List of range sensor settings.</param>
        internal SensorSettings(string sensorKey,
            Collection<string> keys,
            Collection<BooleanSetting> booleanSettings,
            Collection<EnumSetting> enumSettings,
            Collection<RangeSetting> rangeSettings)
        {
            // The per-type lists are checked only for null, not for null elements, unlike keys.
            if (sensorKey == null) throw new ArgumentNullException("sensorKey");
            // Keys may be empty but not contain null, since the hash reads each key.
            if (keys == null || keys.Contains(null)) throw new ArgumentNullException("keys");
            if (booleanSettings == null) throw new ArgumentNullException("booleanSettings");
            if (enumSettings == null) throw new ArgumentNullException("enumSettings");
            if (rangeSettings == null) throw new ArgumentNullException("rangeSettings");

            SensorKey = sensorKey;
            Keys = new ReadOnlyCollection<string>(keys);
            BooleanSettings = new ReadOnlyCollection<BooleanSetting>(booleanSettings);
            EnumSettings = new ReadOnlyCollection<EnumSetting>(enumSettings);
            RangeSettings = new ReadOnlyCollection<RangeSetting>(rangeSettings);
        }

        /// <summary>
        /// Checks if boolean setting with given identifier exists.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Whether the  boolean setting with given identifier exists.</returns>
        public bool HasBooleanSetting(string key)
        {
            // Inherits the throwing behaviour of the lookup below.
            return BooleanSetting(key) != null;
        }

        /// <summary>
        /// Gets the boolean setting with specified key.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Boolean setting, or null if not found.</returns>
        public BooleanSetting BooleanSetting(string key)
        {
            // SingleOrDefault throws if two settings share the key; it returns null when none
            // matches.
            return BooleanSettings.SingleOrDefault(t => t.Key == key);
        }

        /// <summary>
        /// Checks if enumerated setting with given identifier exists.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Whether the  enumerated setting with given identifier exists.</returns>
        public bool HasEnumSetting(string key)
        {
            return EnumSetting(key) != null;
        }

        /// <summary>
        /// Gets the enumerated setting with specified key.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Enumerated setting, or null if not found.</returns>
        public EnumSetting EnumSetting(string key)
        {
            // Throws on duplicate keys, null when absent.
            return EnumSettings.SingleOrDefault(t => t.Key == key);
        }

        /// <summary>
        /// Checks if range setting with given identifier exists.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Whether the  range setting with given identifier exists.</returns>
        public bool HasRangeSetting(string key)
        {
            return RangeSetting(key) != null;
        }

        /// <summary>
        /// Gets the range setting with specified key.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>Range setting, or null if not found.</returns>
        public RangeSetting RangeSetting(string key)
        {
            // Throws on duplicate keys, null when absent.
            return RangeSettings.SingleOrDefault(t => t.Key == key);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var s = obj as SensorSettings;
            if (s == null) return false;

            var sensorKeyEquals = SensorKey.Equals(s.SensorKey);
            var keysEquals = Keys.SequenceEqual(s.Keys);
            // Each list is compared element by element in order, using each setting's own Equals.
            var booleanSettingsEquals = BooleanSettings.SequenceEqual(s.BooleanSettings);
            var enumSettingsEquals = EnumSettings.SequenceEqual(s.EnumSettings);
            var rangeSettingsEquals = RangeSettings.SequenceEqual(s.RangeSettings);            
            return 
                sensorKeyEquals &&
                keysEquals &&
                booleanSettingsEquals &&
                enumSettingsEquals &&
                rangeSettingsEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Only sensor key and keys feed the hash, so current setting values do not change it.
            var hash = SensorKey.GetHashCode();
            // XOR is order-independent, while Equals is order-sensitive; equal objects still hash
            // alike.
            return Keys.Aggregate(hash, (current, key) => current ^ key.GetHashCode());
        }
    }
}
