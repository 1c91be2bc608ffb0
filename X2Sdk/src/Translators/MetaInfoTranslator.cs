/*
 * Parses device meta-information XML into a MetaInfo built from collections of identities, app
 * packages and firmwares. Read loads the document, accepts a root named MetaInfo or metaInfo, and
 * walks its direct children. It sends each identity, apk or firmware element to a matching helper,
 * which pulls the required attributes and calls the model constructor. Any failure along the way,
 * from malformed XML to a missing root, a missing attribute or a bad number, surfaces as one
 * XmlException wrapping the original. Writing is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class MetaInfoTranslator : XmlTranslator<MetaInfo>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override MetaInfo Read(string xml)
    {
        var document = new XmlDocument();

        try
        {
            document.LoadXml(xml);

            // Extract the root node ("MetaInfo" or "metaInfo")
            var node = document.SelectSingleNode("/MetaInfo") ?? document.SelectSingleNode("/metaInfo");
            if (node == null)
            {
                throw new XmlException("No MetaInfo or metaInfo root element found in XML.");
            }

            // Extract identity, apks and firmwares
            var identities = new Collection<Identity>();
            var apks = new Collection<Apk>();
            var firmwares = new Collection<Firmware>();
            foreach (XmlNode child in node.ChildNodes)
            {
                // Child names are matched case-insensitively, so Identity and identity both count;
                // any other child is skipped, and repeated elements each add one entry.
                switch (child.Name.ToLowerInvariant())
                {
                    case "identity":
                        identities.Add(ReadIdentity(child));
                        break;

                    case "apk":
                        apks.Add(ReadApk(child));
                        break;

                    case "firmware":
                        firmwares.Add(ReadFirmware(child));
                        break;
                }
            }

            return new MetaInfo(identities, apks, firmwares);
        }
        catch (Exception ex)
        {
            throw new XmlException("Exception thrown when reading identity.", ex);
        }
    }

    public override string Write(MetaInfo obj)
        => throw new InvalidOperationException();

    private static Identity ReadIdentity(XmlNode node)
    {
        // A missing attribute makes the indexer return null, so reading Value throws
        // NullReferenceException, which Read wraps.
        var name = node.Attributes["name"].Value;
        var articleNr = node.Attributes["articleNumber"].Value;
        var serialNr = node.Attributes["serialNumber"].Value;
        var uniqueId = node.Attributes["uniqueId"].Value;
        return new Identity(name, articleNr, serialNr, uniqueId);
    }

    private static Apk ReadApk(XmlNode node)
    {
        var package = node.Attributes["package"].Value;
        // int.Parse uses the current culture and throws on non-integer text such as "1.0".
        var versionCode = int.Parse(node.Attributes["versionCode"].Value);
        var versionName = node.Attributes["versionName"].Value;
        var interfaceGeneration = int.Parse(node.Attributes["interfaceGeneration"].Value);
        return new Apk(package, versionCode, versionName, interfaceGeneration);
    }

    private static Firmware ReadFirmware(XmlNode node)
    {
        var name = node.Attributes["name"].Value;
        var versionCode = node.Attributes["versionCode"].Value;
        var versionName = node.Attributes["versionName"].Value;
        // Only this attribute is optional: when it is absent the firmware gets a null generation
        // instead of throwing.
        var pcInterfaceGenerationAttribute = node.Attributes["pcInterfaceGeneration"];
        var pcInterfaceGeneration = pcInterfaceGenerationAttribute == null
            ? (int?)null
            : int.Parse(pcInterfaceGenerationAttribute.Value);
        return new Firmware(name, versionCode, versionName, pcInterfaceGeneration);
    }

}
