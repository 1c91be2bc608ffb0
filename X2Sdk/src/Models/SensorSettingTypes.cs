using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Base class of all settings.
    /// Implements <see cref="INotifyPropertyChanged"/> and exposes read-only "Key" and "Name" properties.
    /// </summary>
    /// <typeparam name="T">Type of the underlying value.</typeparam>
    public class SettingBase<T> : INotifyPropertyChanged, ISettingBase
    {
        /// <summary>
        /// Occurs when property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds default(T) until the first assignment; subclasses set it in their constructors.
        /// </summary>
        private T value;
        /// <summary>
        /// Unique setting identifier (name suffix).
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Display name of the setting.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Value of the setting.
        /// </summary>
        public virtual T Value
        {
            get
            {
                return value;
            }
            set
            {
                // For value types such as bool or double this check never fires; it only guards
                // reference types.
                if (value == null) throw new ArgumentNullException("value");
                this.value = value;
                // The event is raised on every assignment, even when the value did not change.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
        }

        /// <summary>
        /// Creates a new class instance
        /// </summary>
        /// <param name="key">Unique setting identifier (name suffix).</param>
        /// <param name="name">Display name of the setting.</param>
        internal SettingBase(string key,string name)
        {
            // Key and name are required so subclasses can compare them without null checks.
            if (key == null) throw new ArgumentNullException("key");
            if (name == null) throw new ArgumentNullException("name");
            Key = key;
            Name = name;
        }
    }

    /// <summary>
    /// Represents sensor boolean setting. Typically this setting is rendered as checkbox in XPira.
    /// </summary>
    public class BooleanSetting : SettingBase<bool>
    {
        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="key">Unique setting identifier (name suffix).</param>
        /// <param name="name">Display name of the setting.</param>
        /// <param name="value">Initial setting value.</param>
        internal BooleanSetting(string key, string name,  bool value)
            : base(key, name)
        {
            // Goes through the property so the initial value follows the same path as later sets.
            Value = value;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            // Name is not compared; settings with the same key and value are equal under different
            // names.
            var s = obj as BooleanSetting;
            return
                s != null &&
                Key.Equals(s.Key) &&
                Value == s.Value;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
    }

    /// <summary>
    /// Represents a sensor setting, which has a range of values. XPira renders this setting as steps.
    /// </summary>
    public class RangeSetting : SettingBase<double>
    {
        /// <summary>
        /// Minimal value in range.
        /// </summary>
        public double Min { get; private set; }

        /// <summary>
        /// Increment from one to another value in range. 
        /// </summary>
        public double Step { get; private set; }

        /// <summary>
        /// Maximal value in range.
        /// </summary>
        public double Max { get; private set; }

        /// <summary>
        /// Measurement unit of the value.
        /// </summary>
        public string Unit { get; private set; }

        /// <summary>
        /// Value in a range.
        /// </summary>
        public override double Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Rounds to the nearest multiple of Step before the range check. Example: Step
                // 0.5, input 1.26 gives 2.52 full steps, rounded to 3, so 1.5.
                var snapped = RoundToResolution(value, Step);
                // The check uses the snapped value, so an input slightly beyond Max that rounds
                // onto Max is accepted.
                if (snapped < Min || snapped > Max) 
                    throw new ArgumentOutOfRangeException("value");

                // Stores the snapped value, never the raw input.
                base.Value = RoundToResolution(value, Step);
            }
        }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="key">Unique setting identifier (name suffix).</param>
        /// <param name="name">Display name of the setting.</param>
        /// <param name="value">Initial setting value.</param>
        /// <param name="min">Minimal value in range.</param>
        /// <param name="step">Increment from one to another value in range.</param>
        /// <param name="max">Maximal value in range.</param>
        /// <param name="unit">Measurement unit of the value.</param>
        internal RangeSetting(string key, string name, double value, double min, double step, double max, string unit)
            : base(key, name)
        {
            // Min must not exceed Max; Step itself is not checked.
            if (unit == null) throw new ArgumentNullException("unit");
            if (min > max) throw new ArgumentOutOfRangeException("min and max");
            // Min and Max are snapped before Value is assigned, since the setter checks against
            // them. Example: min 0.3, step 0.25 gives 0.25.
            Min = RoundToResolution(min, step); 
            Step = step; 
            Max = RoundToResolution(max, step);
            Unit = unit;             
            // Must come last: the setter reads Step, Min and Max, which must already be set.
            Value = value; 
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var s = obj as RangeSetting;
            if(s == null) return false;
            var keyEquals = Key.Equals(s.Key);
            // All numeric fields match within 1e-6, absorbing rounding from snapping.
            var valueEquals = Math.Abs(Value-s.Value) < 1e-06;
            var minEquals = Math.Abs(Min-s.Min) < 1e-06;
            var stepEquals = Math.Abs(Step-s.Step) < 1e-06;
            var maxEquals = Math.Abs(Max-s.Max) < 1e-06;
            var unitEquals = Unit.Equals(s.Unit);
            return keyEquals && valueEquals && minEquals && stepEquals && maxEquals && unitEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // The value is truncated toward zero, so 2.9 and 2.1 hash alike.
            return Key.GetHashCode()^(int)Value;
        }

        private static double RoundToResolution(double value, double resolution)
        {
            // Division by a zero step gives infinity or NaN, and the int cast of that is
            // undefined; the int cast also limits the step count to the int range.
            var fullSteps = (int)Math.Round(value / resolution);
            return fullSteps * resolution;
        }
    }

    /// <summary>
    /// Represents list of values in enumerated setting.
    /// </summary>
    public class EnumSettingEntry
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>The key.</value>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        internal EnumSettingEntry(string key, string name)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (name == null) throw new ArgumentNullException("name");
            Key = key;
            Name = name;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            var e = obj as EnumSettingEntry;
            // Only the key decides equality; the display name is ignored, so Entries.Contains
            // matches by key.
            return e != null && Key.Equals(e.Key);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
    }

    /// <summary>
    /// Represents enumerated sensor setting, which has a list of values to select from. XPira renders this setting as combo box or similar control.
    /// </summary>
    public class EnumSetting : SettingBase<EnumSettingEntry>
    {
        /// <summary>
        /// List of entries.
        /// </summary>
        public ReadOnlyCollection<EnumSettingEntry> Entries { get; private set; }

        /// <summary>
        /// Selected setting value.
        /// </summary>
        public override EnumSettingEntry Value
        {
            get { return base.Value; }
            set
            {
                // Entries are matched by key, so a different instance with a listed key is
                // accepted.
                if (!Entries.Contains(value))
                    throw new ArgumentException("value is not in the list of entries.");
                base.Value = value;
            }
        }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="key">Unique setting identifier (name suffix).</param>
        /// <param name="name">Display name of the setting.</param>
        /// <param name="value">Initial setting value.</param>
        /// <param name="entries">List of entries.</param>
        internal EnumSetting(string key,
            string name,
            EnumSettingEntry value,
            Collection<EnumSettingEntry> entries)
            : base(key, name)
        {
            // Entries must be set before Value, because the setter checks membership in them.
            if (entries == null || entries.Contains(null)) throw new ArgumentNullException("entries");
            Entries = new ReadOnlyCollection<EnumSettingEntry>(entries);
            // A null value is rejected here, because Entries holds no null and Contains(null)
            // fails.
            Value = value;
        }


        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var s = obj as EnumSetting;
            if (s == null) return false;
            var keyEquals = Key.Equals(s.Key);
            // Value is never null after construction, so it is compared directly.
            var valueEquals = Value.Equals(s.Value);
            // Entry order counts.
            var entriesEquals = Entries.SequenceEqual(s.Entries);
            return keyEquals && valueEquals && entriesEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Key.GetHashCode()^Value.GetHashCode();
        }
    }
}
