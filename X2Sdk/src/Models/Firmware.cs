/*
 * Describes one firmware by name, version code, version name and an optional PC interface
 * generation, all set through the assembly-internal constructor. Equality requires all four to
 * match, while the hash combines only name and version code.
 */
using System;

namespace X2Sdk.Models;

public class Firmware
{
    public string Name { get; private set; }
    public string VersionCode { get; private set; }
    public string VersionName { get; private set; }
    public int? PcInterfaceGeneration { get; private set; }

    /// <summary>
    /// The interface generation defaults to null, which marks it as absent, while the three strings
    /// must be non-null.
    /// </summary>
    internal Firmware(string name, string versionCode, string versionName, int? pcInterfaceGeneration = null)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (versionCode == null) throw new ArgumentNullException(nameof(versionCode));
        if (versionName == null) throw new ArgumentNullException(nameof(versionName));
        
        Name = name;
        VersionCode = versionCode;
        VersionName = versionName;
        PcInterfaceGeneration = pcInterfaceGeneration;
    }

    public override bool Equals(object obj)
    {
        if (obj is not Firmware other)
            return false;

        var result1 = Name.Equals(other.Name);
        var result2 = VersionCode.Equals(other.VersionCode);
        var result3 = VersionName.Equals(other.VersionName);
        // Nullable comparison: two nulls are equal, but a null and any number are not.
        var result4 = PcInterfaceGeneration == other.PcInterfaceGeneration;
        return result1 && result2 && result3 && result4;
    }

    public override int GetHashCode()
    {
        // Note: Not guaranteed to be unique for different instances.
        return Name.GetHashCode() ^ VersionCode.GetHashCode();
    }
}
