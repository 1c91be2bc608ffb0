using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Contains meta information about X-Plore device.
    /// </summary>
    public class MetaInfo
    {
        /// <summary>
        /// List of device identity informations (Serial number, revision, etc.).
        /// </summary>
        public ReadOnlyCollection<Identity> Identities { get; private set; }

        /// <summary>
        /// List of installed Application (APK) versions.
        /// </summary>
        public ReadOnlyCollection<Apk> Apks { get; private set; }

        /// <summary>
        /// List of installed sensor firmware versions.
        /// </summary>
        public ReadOnlyCollection<Firmware> Firmwares { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="identities">List of device identity informations (Serial number, revision, etc.).</param>
        /// <param name="apks">List of installed Application (APK) versions.</param>
        /// <param name="firmwares">List of installed sensor firmware versions.</param>
        internal MetaInfo(Collection<Identity> identities, Collection<Apk> apks, Collection<Firmware> firmwares)
        {
            // Each list must exist and hold no null, since Equals compares elements with their own
            // Equals.
            if (identities == null || identities.Contains(null)) throw new ArgumentNullException("identities");
            if (apks == null || apks.Contains(null)) throw new ArgumentNullException("apks");
            if (firmwares == null || firmwares.Contains(null)) throw new ArgumentNullException("firmwares");

            // Read-only views over the passed collections; they are not copied.
            Identities = new ReadOnlyCollection<Identity>(identities);
            Apks = new ReadOnlyCollection<Apk>(apks);
            Firmwares = new ReadOnlyCollection<Firmware>(firmwares);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var m = obj as MetaInfo;
            if (m == null) return false;
            // Element-wise and order-sensitive for all three lists.
            var identities = Identities.SequenceEqual(m.Identities);
            var apks = Apks.SequenceEqual(m.Apks);
            var firmwares = Firmwares.SequenceEqual(m.Firmwares);
            return identities && apks && firmwares;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Uses only list sizes, so equal instances hash alike; for example counts 2, 1, 3 give
            // 2^1^3 = 0, same as empty lists.
            return Identities.Count^Apks.Count^Firmwares.Count;
        }
    }
}
