using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents panel layout of sensor panel for Universal X-Plore.
    /// </summary>
    public class PanelLayout
    {
        /// <summary>
        /// Unique sensor identifier for this layout e.g. "dos".
        /// </summary>
        public string SensorKey { get; private set; }

        /// <summary>
        /// Display name (for user interface) of this layout e.g. "Detailed view".
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Number columns per row in this layout.
        /// </summary>
        public uint ColumnsPerRow { get; private set; }

        /// <summary>
        /// Font scale in percent (e.g. 1.2 = 120% font size).
        /// </summary>
        public float FontScale { get; private set; }

        /// <summary>
        /// List of measurement item keys to render.
        /// </summary>
        public ReadOnlyCollection<string> Keys { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="sensorKey">Unique sensor identifier for this layout e.g."dos"</param>
        /// <param name="name">Display name (for user interface) of this layout e.g. "Detailed view"</param>
        /// <param name="columnsPerRow">Number columns per row in this layout.</param>
        /// <param name="fontScale">Font scale in percent (e.g. 1.2 = 120% font size).</param>
        /// <param name="keys">List of measurement item keys to render.</param>
        internal PanelLayout(string sensorKey,
            string name,
            uint columnsPerRow,
            float fontScale,
            Collection<string> keys)
        {
            // Column count and font scale are taken without range checks; zero columns is
            // accepted.
            if (sensorKey == null) throw new ArgumentNullException("sensorKey");
            if (name == null) throw new ArgumentNullException("name");
            // Keys may be empty but may not contain null, which the hash relies on.
            if (keys == null || keys.Contains(null)) throw new ArgumentNullException("keys");

            SensorKey = sensorKey;
            Name = name;
            ColumnsPerRow = columnsPerRow;
            FontScale = fontScale;
            // Read-only view over the caller's collection, not a copy.
            Keys = new ReadOnlyCollection<string>(keys);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var p = obj as PanelLayout;
            if (p == null) return false;
            var sensorKeyEquals = SensorKey.Equals(p.SensorKey);
            var nameEquals = Name.Equals(p.Name);
            var columnsPerRowEquals = ColumnsPerRow == p.ColumnsPerRow;
            // Font scales within 1e-6 count as equal, absorbing float rounding.
            var fontScaleEquals = Math.Abs(FontScale - p.FontScale) < 1e-06;
            // Key order is significant, as it is the render order.
            var keysEquals = Keys.SequenceEqual(p.Keys);
            return sensorKeyEquals && nameEquals && columnsPerRowEquals && fontScaleEquals && keysEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hash covers sensor key and keys only; font scale is left out because near-equal
            // scales must hash alike.
            int hash = SensorKey.GetHashCode();
            // XOR ignores order, so equal layouts always share a hash even though Equals is
            // order-sensitive.
            return Keys.Aggregate(hash, (current, key) => current ^ key.GetHashCode());
        }
    }
}
