using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models;

/// <summary>
/// A collection of values measured with the same sensor.
/// </summary>
public class Measurement : IEnumerable<MeasurementItem>
{
    /// <summary>
    /// The unique id of the measurement.
    /// </summary>
    public string Id { get; private set; }
    /// <summary>
    /// The date and time of data acquisition.
    /// </summary>
    public DateTime DateTime { get; private set; }
    /// <summary>
    /// Describes if the data is consistent with the current settings and is valid.
    /// </summary>
    public MeasurementType Type { get; private set; }
    /// <summary>
    /// The key of the measurement sensor.
    /// </summary>
    public string SensorKey { get; private set; }
    /// <summary>
    /// The name of the measurement sensor.
    /// </summary>
    public string SensorName { get; private set; }
    /// <summary>
    /// The measurement metadata.
    /// </summary>
    public Metadata Metadata { get; private set; }
    /// <summary>
    /// The measurement debug metadata.
    /// </summary>
    public Metadata DebugMetadata { get; private set; }
    /// <summary>
    /// The current measurement settings.
    /// </summary>
    public ReadOnlyCollection<NamedString> Settings { get; private set; }
    /// <summary>
    /// The measurement items.
    /// </summary>
    public ReadOnlyCollection<MeasurementItem> Items { get; private set; }
    /// <summary>
    /// Additional data about the unit that is used for the unit conversions.
    /// </summary>
    public BaseUnitContext BaseUnitContext { get; private set; }
    /// <summary>
    /// If an undefined error occurs during the measurement, the error message.
    /// </summary>
    public NamedString Error { get; private set; }
    /// <summary>
    /// Returns <c>true</c>, if the additional BaseUnitContext data is available.
    /// </summary>
    public bool HasBaseUnitContext => BaseUnitContext != null;
    /// <summary>
    /// Returns <c>true</c>, if an error has occured during the measurement.
    /// </summary>
    public bool HasError => Error != null;

    /// <summary>
    /// Returns the measurement item with the specified key,
    /// otherwise <c>null</c> if no such item was found.
    /// </summary>
    /// <param name="key">The name of the item.</param>
    public MeasurementItem this[string key] => Items.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// Only the constructor validates; every property has a private setter, so the values set here
    /// are fixed for the lifetime of the instance.
    /// </summary>
    internal Measurement(string id, DateTime dateTime, MeasurementType type, string sensorKey, string sensorName, Metadata metadata, Metadata debugMetadata, Collection<NamedString> settings, Collection<MeasurementItem> items, BaseUnitContext baseUnitContext = null, NamedString error = null)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));
        if (sensorKey == null)
            throw new ArgumentNullException(nameof(sensorKey));
        if (sensorName == null)
            throw new ArgumentNullException(nameof(sensorName));
        if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));
        // A null entry is rejected here, so Settings never has to guard against null elements
        // later on.
        if (settings == null || settings.Contains(null))
            throw new ArgumentNullException(nameof(settings));
        // Items are also guaranteed non-null, which is what lets the indexer read t.Key without a
        // null check.
        if (items == null || items.Contains(null))
            throw new ArgumentNullException(nameof(items));

        // DebugMetadata, BaseUnitContext and Error are stored as given and may be null; the
        // HasBaseUnitContext and HasError flags report that null state.
        Id = id;
        DateTime = dateTime;
        Type = type;
        SensorKey = sensorKey;
        SensorName = sensorName;
        Metadata = metadata;
        DebugMetadata = debugMetadata;
        // The read-only wrapper sits over the caller's collection rather than a copy of it.
        Settings = new ReadOnlyCollection<NamedString>(settings);
        Items = new ReadOnlyCollection<MeasurementItem>(items);
        BaseUnitContext = baseUnitContext;
        Error = error;
    }

    /// <summary>
    /// Returns the enumerator to iterate over the measurement items.
    /// </summary>
    public IEnumerator<MeasurementItem> GetEnumerator() => Items.GetEnumerator();
    /// <summary>
    /// The non-generic enumerator forwards to the generic one, so both walk the same Items in
    /// order.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Checks if the specified object has the same values as the current object.
    /// </summary>
    /// <param name="obj">The object to check.</param>
    public override bool Equals(object obj)
    {
        // Any other type, and null, compares unequal.
        if (!(obj is Measurement measurement))
            return false;

        bool eq1 = measurement.Id == Id;
        // DateTime.Equals compares ticks only, so two values with the same ticks but a different
        // Kind count as equal.
        bool eq2 = measurement.DateTime.Equals(DateTime);
        bool eq3 = measurement.Type == Type;
        bool eq4 = measurement.SensorKey == SensorKey;
        bool eq5 = measurement.SensorName == SensorName;
        // Metadata is never null, since the constructor rejects it, so no null branch is needed
        // here, unlike for DebugMetadata, BaseUnitContext and Error.
        bool eq6 = measurement.Metadata.Equals(Metadata);
        bool eq7 = measurement.DebugMetadata == null ?
            DebugMetadata == null : measurement.DebugMetadata.Equals(DebugMetadata);
        // SequenceEqual depends on order, so the same settings in a different order make the
        // measurements unequal.
        bool eq8 = measurement.Settings.SequenceEqual(Settings);
        bool eq9 = measurement.Items.SequenceEqual(Items);
        bool eq10 = measurement.BaseUnitContext == null ?
            BaseUnitContext == null : measurement.BaseUnitContext.Equals(BaseUnitContext);
        bool eq11 = measurement.Error == null ? Error == null : measurement.Error.Equals(Error);
        // All eleven comparisons are evaluated before combining, so nothing short-circuits; every
        // referenced member is non-null or null-checked above.
        return eq1 && eq2 && eq3 && eq4 && eq5 && eq6 && eq7 && eq8 && eq9 && eq10 && eq11;
    }

    /// <summary>
    /// Serves as a hash function for this type.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
