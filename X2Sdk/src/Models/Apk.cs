/*
 * Holds the package name, version code, version name and interface generation of one app package,
 * all set once by the assembly-internal constructor and compared by value. Two instances are equal
 * only when all four fields match. The hash mixes just the package name and version code, which
 * equal instances always share.
 */
using System;

namespace X2Sdk.Models;

public class Apk
{
    public string Package { get; private set; }
    public int VersionCode { get; private set; }
    public string VersionName { get; private set; }
    public int InterfaceGeneration { get; private set; }

    internal Apk(string package, int versionCode, string versionName, int interfaceGeneration)
    {
        // Both strings are rejected when null, so Equals and GetHashCode can dereference them
        // without checks.
        if (package == null) throw new ArgumentNullException(nameof(package));
        if (versionName == null) throw new ArgumentNullException(nameof(versionName));        

        Package = package;
        VersionCode = versionCode;
        VersionName = versionName;
        InterfaceGeneration = interfaceGeneration;
    }

    public override bool Equals(object obj)
    {
        if (obj is not Apk other)
            return false;

        var result1 = Package.Equals(other.Package);
        var result2 = VersionCode == other.VersionCode;
        var result3 = VersionName.Equals(other.VersionName);
        var result4 = InterfaceGeneration == other.InterfaceGeneration;
        return result1 && result2 && result3 && result4;
    }

    public override int GetHashCode()
    {
        // Note: Not guaranteed to be unique for different instances.
        return Package.GetHashCode() ^ VersionCode;
    }
}
