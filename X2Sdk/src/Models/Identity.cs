/*
 * Holds the name, article number, serial number and unique id of a device, each required to be
 * non-null by the assembly-internal constructor. Equals compares all four strings ordinally, and
 * the hash is taken from the unique id only, which equal instances share.
 */
using System;

namespace X2Sdk.Models;

public class Identity
{
    public string Name { get; private set; }
    public string ArticleNumber { get; private set; }
    public string SerialNumber { get; private set; }
    public string UniqueId { get; private set; }

    internal Identity(string name, string articleNumber, string serialNumber, string uniqueId)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (articleNumber == null) throw new ArgumentNullException(nameof(articleNumber));
        if (serialNumber == null) throw new ArgumentNullException(nameof(serialNumber));
        if (uniqueId == null) throw new ArgumentNullException(nameof(uniqueId));

        Name = name;
        ArticleNumber = articleNumber;
        SerialNumber = serialNumber;
        UniqueId = uniqueId;
    }

    public override bool Equals(object obj)
    {
        if (obj is not Identity other)
            return false;

        var result1 = Name.Equals(other.Name);
        var result2 = ArticleNumber.Equals(other.ArticleNumber);
        var result3 = SerialNumber.Equals(other.SerialNumber);
        var result4 = UniqueId.Equals(other.UniqueId);
        return result1 && result2 && result3 && result4;
    }

    /// <summary>
    /// Hashing by the unique id alone puts identities with the same id but different other fields
    /// in the same bucket, where Equals then tells them apart.
    /// </summary>
    public override int GetHashCode()
    {
        // Note: Not guaranteed to be unique for different instances.
        return UniqueId.GetHashCode();
    }
}
