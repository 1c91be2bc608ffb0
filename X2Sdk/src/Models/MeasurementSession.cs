using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents X-Plore sensor measurement session.
    /// </summary>
    public class MeasurementSession : IEnumerable<string>
    {
        /// <summary>
        /// Unique session identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Unique sensor identifier for wich this session was recored e.g. "dos".
        /// </summary>
        public string SensorKey { get; private set; }

        /// <summary>
        /// Sensor name for wich this session was recorded e.g. "Dosimeter".
        /// </summary>
        public string SensorName { get; private set; }

        /// <summary>
        /// Date when session started.
        /// </summary>
        public DateTime StartDate { get; private set; }

        /// <summary>
        /// Date when session ended.
        /// </summary>
        public DateTime StopDate { get; private set; }

        /// <summary>
        /// List of measurement item IDs recorded in this session.
        /// </summary>
        public ReadOnlyCollection<string> Measurements { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="id">Unique session identifier.</param>
        /// <param name="sensorKey">Unique sensor identifier for wich this session was recored e.g. "dos"</param>
        /// <param name="sensorName">Sensor name for wich this session was recorded e.g. "Dosimeter"</param>
        /// <param name="startDate">Date when session started.</param>
        /// <param name="stopDate">Date when session ended.</param>
        /// <param name="measurements">List of measurement items IDs.</param>
        internal MeasurementSession(string id,
            string sensorKey,
            string sensorName,
            DateTime startDate,
            DateTime stopDate,
            Collection<string> measurements)
        {
            // All text fields are required; dates are value types and are taken as given, with no
            // check that start precedes stop.
            if (id == null) throw new ArgumentNullException("id");
            if (sensorKey == null) throw new ArgumentNullException("sensorKey");
            if (sensorName == null) throw new ArgumentNullException("sensorName");
            // A null entry is rejected as a null argument too, so every listed ID can be compared
            // with ==.
            if (measurements == null || measurements.Contains(null)) throw new ArgumentNullException("measurements");

            Id = id;
            SensorKey = sensorKey;
            SensorName = sensorName;
            StartDate = startDate;
            StopDate = stopDate;
            // The wrapper is a live read-only view of the caller's collection, not a copy; later
            // changes to that collection show through.
            Measurements = new ReadOnlyCollection<string>(measurements);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<string> GetEnumerator()
        {
            // Enumerating the session yields the measurement IDs in recorded order.
            return Measurements.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var m = obj as MeasurementSession;
            if (m == null) return false;
            var idEquals = m.Id == Id;
            var sensorKeyEquals = m.SensorKey == SensorKey;
            var sensorNameEquals = m.SensorName == SensorName;
            var startDateEquals = m.StartDate.Equals(StartDate);
            var stopDateEquals = m.StopDate.Equals(StopDate);
            // Order matters: the same IDs in another order make the sessions unequal.
            var measurementsEquals = m.Measurements.SequenceEqual(Measurements);
            return idEquals && sensorKeyEquals && sensorNameEquals && startDateEquals && stopDateEquals && measurementsEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Only the ID feeds the hash, so sessions equal by Equals always hash alike.
            return Id.GetHashCode();
        }
    }
}
