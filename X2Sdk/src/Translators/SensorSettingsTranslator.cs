/*
 * Converts sensor settings between XML and the SensorSettings model in both directions. Read walks
 * the children of the Settings root, records every child's key in document order, and hands
 * boolean, enum and range elements to their helpers. Write loops over the model's keys and emits
 * one element per key that has a setting of a known kind, laid out the way Read expects. Doubles
 * pass through the invariant-culture helpers of the base class.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class SensorSettingsTranslator : XmlTranslator<SensorSettings>
{
    private const string tagSettings = "Settings";
    private const string tagBooleansetting = "BooleanSetting";
    private const string tagEnumsetting = "EnumSetting";
    private const string tagRangesetting = "RangeSetting";
    private const string tagValue = "Value";
    private const string tagEntry = "Entry";
    private const string tagEntries = "Entries";

    private const string attrKey = "key";
    private const string attrName = "name";
    private const string attrProbekey = "probeKey";
    private const string attrMin = "min";
    private const string attrStep = "step";
    private const string attrMax = "max";
    private const string attrUnit = "unit";

    public override bool CanRead => true;
    public override bool CanWrite => true;

    public override SensorSettings Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        try
        {
            document.LoadXml(xml);
            // Extract information
            var keys = new Collection<string>();
            var booleanSettings = new Collection<BooleanSetting>();
            var enumSettings = new Collection<EnumSetting>();
            var rangeSettings = new Collection<RangeSetting>();
            var node = document.SelectSingleNode("/Settings")!;
            // The root must carry probeKey; a missing root or attribute ends in a
            // NullReferenceException, which is turned into an XmlException below.
            var probeKey = node.Attributes[attrProbekey].Value;
            foreach (XmlNode entry in node.ChildNodes)
            {
                // Every child needs key and name, even one of an unknown kind, and its key is
                // still added to the key list though no setting is created for it.
                var key = entry.Attributes[attrKey].Value;
                var name = entry.Attributes[attrName].Value;

                keys.Add(key);
                if (entry.Name == tagBooleansetting)
                    booleanSettings.Add(ReadBooleanSetting(key, name, entry));
                else if (entry.Name == tagEnumsetting)
                    enumSettings.Add(ReadEnumSetting(key, name, entry));
                else if (entry.Name == tagRangesetting)
                    rangeSettings.Add(ReadRangeSetting(key, name, entry));
            }

            return new SensorSettings(probeKey, keys, booleanSettings, enumSettings, rangeSettings);
        }
        catch (Exception ex)
        {
            throw new XmlException("Exception thrown when reading sensor settings.", ex);
        }
    }

    public override string Write(SensorSettings obj)
    {
        var document = new XmlDocument();
        var node = document.CreateElement(tagSettings);
        CreateAttribute(document, node, attrProbekey, obj.SensorKey);

        foreach (var key in obj.Keys)
        {
            XmlNode? child = null;
            // The kinds are checked in a fixed order, boolean then enum then range; a key with
            // none of them yields no element.
            if (obj.HasBooleanSetting(key))
                child = WriteBooleanSetting(obj.BooleanSetting(key), document);
            else if (obj.HasEnumSetting(key))
                child = WriteEnumSetting(obj.EnumSetting(key), document);
            else if (obj.HasRangeSetting(key))
                child = WriteRangeSetting(obj.RangeSetting(key), document);
            if (child != null)
            {
                // The key attribute is added here rather than in the helpers, so it follows the
                // kind-specific attributes in the output.
                CreateAttribute(document, child, attrKey, key);
                node.AppendChild(child);
            }
        }

        // The root is attached only after all children are built, and InnerXml returns it without
        // an XML declaration.
        document.AppendChild(node);
        return document.InnerXml;
    }

    private static XmlNode WriteBooleanSetting(BooleanSetting setting, XmlDocument document)
    {
        var node = document.CreateElement(tagBooleansetting);
        CreateAttribute(document, node, attrName, setting.Name);
        var valueNode = document.CreateElement(tagValue);
        // bool.ToString gives True or False, which bool.Parse in ReadBooleanSetting accepts.
        valueNode.InnerText = setting.Value.ToString();
        node.AppendChild(valueNode);
        return node;
    }

    private static XmlNode WriteEnumSetting(EnumSetting setting, XmlDocument document)
    {
        var node = document.CreateElement(tagEnumsetting);
        CreateAttribute(document, node, attrName, setting.Name);

        var entriesNode = document.CreateElement(tagEntries);
        foreach (var entry in setting.Entries)
        {
            var entryNode = document.CreateElement(tagEntry);
            CreateAttribute(document, entryNode, attrKey, entry.Key);
            CreateAttribute(document, entryNode, attrName, entry.Name);
            entriesNode.AppendChild(entryNode);
        }
        node.AppendChild(entriesNode);

        var valueNode = document.CreateElement(tagValue);
        // Only the selected entry's key is stored; the reader matches it back against the entry
        // keys.
        valueNode.InnerText = setting.Value.Key;
        node.AppendChild(valueNode);
        return node;
    }

    /// <summary>
    /// Not static, unlike its siblings, because DoubleToString is an instance member of the base
    /// class.
    /// </summary>
    private XmlNode WriteRangeSetting(RangeSetting setting, XmlDocument document)
    {
        var node = document.CreateElement(tagRangesetting);
        CreateAttribute(document, node, attrName, setting.Name);
        CreateAttribute(document, node, attrMin, DoubleToString(setting.Min));
        CreateAttribute(document, node, attrStep, DoubleToString(setting.Step));
        CreateAttribute(document, node, attrMax, DoubleToString(setting.Max));
        CreateAttribute(document, node, attrUnit, setting.Unit);

        // Value
        var valueNode = document.CreateElement(tagValue);
        // Value is the only child, which ReadRangeSetting relies on by reading FirstChild.
        valueNode.InnerXml = DoubleToString(setting.Value);
        node.AppendChild(valueNode);

        return node;
    }

    private static void CreateAttribute(XmlDocument document, XmlNode node, string attr, string value)
    {
        // The attribute is appended empty and then looked up again by name to set its value.
        node.Attributes.Append(document.CreateAttribute(attr));
        node.Attributes[attr].Value = value;
    }

    private static BooleanSetting ReadBooleanSetting(string key, string name, XmlNode node)
    {
        // The value is taken from the first child, whatever its name, so the Value element must
        // come first.
        var value = node.FirstChild.InnerText;
        return new BooleanSetting(key, name, bool.Parse(value));
    }

    private static EnumSetting ReadEnumSetting(string key, string name, XmlNode node)
    {
        // Parse selected key
        var selectedKey = node.SelectSingleNode(tagValue)!.InnerText;

        // Parse entries
        var entries = new Collection<EnumSettingEntry>();
        EnumSettingEntry? selected = null;

        // Entries are read in order from the children of the Entries element. The entry whose key
        // equals the Value text becomes the selection, and if several share that key the last one
        // wins. If none matches, the selection stays null when passed on.
        foreach (var child in node.SelectNodes("./Entries/*"))
        {
            var entryNode = (XmlNode)child;

            var entryKey = entryNode.Attributes[attrKey].Value;
            var entryName = entryNode.Attributes[attrName].Value;
            var entry = new EnumSettingEntry(entryKey, entryName);
            entries.Add(entry);

            if (entryKey == selectedKey)
                selected = entry;
        }

        return new EnumSetting(key, name, selected!, entries);
    }

    private RangeSetting ReadRangeSetting(string key, string name, XmlNode node)
    {
        // Bounds and step use the invariant culture, so "0.5" parses as one half on any machine.
        var min = StringToDouble(node.Attributes[attrMin].Value);
        var step = StringToDouble(node.Attributes[attrStep].Value);
        var max = StringToDouble(node.Attributes[attrMax].Value);
        // As with booleans, the value is the first child's text.
        var value = StringToDouble(node.FirstChild.InnerText);
        var unit = node.Attributes[attrUnit].Value;
        return new RangeSetting(key, name, value, min, step, max, unit);
    }
}
