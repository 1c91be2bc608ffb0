/*
 * Parses a Measurement XML document into the Measurement model by descending through helpers for
 * items, measured values, waveforms, metadata trees, settings, base-unit context and errors.
 * Optional parts are treated differently. A missing Waveform, TimeInfo, Error or BaseUnitContext
 * gives null. A missing Metadata gives an empty Metadata. Items, Settings, ScaledValue,
 * UnscaledValue and Samples are required, and their absence throws. Write always throws.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class MeasurementTranslator : XmlTranslator<Measurement>
{
    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override Measurement Read(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        XmlNode measNode = doc.SelectSingleNode("/Measurement");

        Measurement measurement = ParseMeasurement(measNode);
        return measurement;
    }

    public override string Write(Measurement obj) => throw new InvalidOperationException();

    private Measurement ParseMeasurement(XmlNode measNode)
    {
        string id = measNode.Attributes["id"].Value;
        DateTime dateTime = DateTime.Parse(measNode.Attributes["dateTime"].Value, CultureInfo.InvariantCulture);
        // The TryParse result is ignored and matching is case-insensitive, so an unrecognised type
        // name leaves type at the enum's zero value without any error.
        Enum.TryParse(measNode.Attributes["type"].Value, true, out MeasurementType type);
        string probeKey = measNode.Attributes["probeKey"].Value;
        string probeName = measNode.Attributes["probeName"].Value;

        // ParseMetadata returns a non-null object on both paths, so the null-forgiving operator
        // only quiets the nullable analysis.
        Metadata metadata = ParseMetadata(measNode.SelectSingleNode("Metadata"))!;
        Metadata debugMetadata = ParseMetadata(measNode.SelectSingleNode("DebugMetadata"))!;
        Collection<MeasurementItem> items = ParseItems(measNode.SelectSingleNode("Items"));
        // A missing Settings element throws inside ParseSettings, because that method dereferences
        // the node without a null check.
        Collection<NamedString>? settings = ParseSettings(measNode.SelectSingleNode("Settings"));

        BaseUnitContext? baseUnitContext = ParseBaseUnitContext(measNode.SelectSingleNode("BaseUnitContext"));

        NamedString? error = ParseNamedString(measNode.SelectSingleNode("Error"));
        return new Measurement(id, dateTime, type, probeKey, probeName, metadata, debugMetadata, settings, items, baseUnitContext, error);
    }

    private Collection<MeasurementItem> ParseItems(XmlNode itemsNode)
    {
        Collection<MeasurementItem> items = new Collection<MeasurementItem>();
        // An Items element with no Item children gives an empty collection.
        XmlNodeList itemNodes = itemsNode.SelectNodes("Item");
        foreach (XmlNode itemNode in itemNodes)
        {
            items.Add(ParseItem(itemNode));
        }
        return items;
    }

    private static MeasurementItem ParseItem(XmlNode itemNode)
    {
        string key = itemNode.Attributes["key"].Value;
        string name = itemNode.Attributes["name"].Value;
        MeasuredValue scaledValue = ParseMeasuredValue(itemNode.SelectSingleNode("ScaledValue"))!;
        MeasuredValue unscaledValue = ParseMeasuredValue(itemNode.SelectSingleNode("UnscaledValue"))!;
        Waveform? waveform = ParseWaveform(itemNode.SelectSingleNode("Waveform"));
        NamedString? error = ParseNamedString(itemNode.SelectSingleNode("Error"));
        Metadata metadata = ParseMetadata(itemNode.SelectSingleNode("Metadata"))!;
        return new MeasurementItem(key, name, scaledValue, unscaledValue, metadata, waveform, error);
    }

    private static MeasuredValue ParseMeasuredValue(XmlNode valueNode)
    {
        // The unit attribute is always required, even when no Value child is present.
        string unit = valueNode.Attributes["unit"].Value;
        XmlNode valueElement = valueNode.SelectSingleNode("Value");

        // A value without a Value child is kept as unit-only rather than treated as an error.
        if (valueElement == null) return new MeasuredValue(unit);

        // Uses the default Number style, so "4.27" parses but an exponent such as "1e3" throws a
        // FormatException. LiveValueTranslator does accept exponents.
        decimal value = decimal.Parse(valueElement.InnerText, CultureInfo.InvariantCulture);
        // The digits attribute becomes required once a Value element exists.
        uint digits = uint.Parse(valueElement.Attributes["digits"].Value, CultureInfo.InvariantCulture);
        return new MeasuredValue(value, digits, unit);
    }

    private static Waveform? ParseWaveform(XmlNode waveformNode)
    {
        if (waveformNode == null) return null;
        float sampleRate = float.Parse(waveformNode.Attributes["sampleRate"].Value, CultureInfo.InvariantCulture);
        float timeOrigin = float.Parse(waveformNode.Attributes["timeOrigin"].Value, CultureInfo.InvariantCulture);
        string unit = waveformNode.Attributes["unit"].Value;

        float[] samples = ParseSamples(waveformNode.SelectSingleNode("Samples"));
        WaveformTimeInfo? timeInfo = ParseTimeInfo(waveformNode.SelectSingleNode("TimeInfo"));

        return new Waveform(samples, sampleRate, timeOrigin, unit, timeInfo);
    }

    /// <summary>
    /// Samples are stored as base64 big-endian 32-bit floats.
    /// </summary>
    private static float[] ParseSamples(XmlNode samplesNode)
    {
        // Invalid base64 throws a FormatException.
        byte[] data = Convert.FromBase64String(samplesNode.InnerText);
        // Integer division drops any trailing bytes, so 10 bytes give 2 floats.
        var floats = new float[data.Length / 4];
        for (int i = 0; i < floats.Length; i++)
        {
            // Reverses each 4-byte group in place so that BitConverter on a little-endian host
            // reads it correctly. For example, 3F 80 00 00 becomes 00 00 80 3F, which is 1.0f.
            Array.Reverse(data, i * 4, 4);
            floats[i] = BitConverter.ToSingle(data, i * 4);
        }
        return floats;
    }

    private static WaveformTimeInfo? ParseTimeInfo(XmlNode timeInfoNode)
    {
        if (timeInfoNode == null) return null;

        float startOffset = float.Parse(timeInfoNode.Attributes["startOffset"].Value, CultureInfo.InvariantCulture);
        float stopOffset = float.Parse(timeInfoNode.Attributes["stopOffset"].Value, CultureInfo.InvariantCulture);
        float resolution = float.Parse(timeInfoNode.Attributes["resolution"].Value, CultureInfo.InvariantCulture);
        uint digits = uint.Parse(timeInfoNode.Attributes["digits"].Value, CultureInfo.InvariantCulture);

        return new WaveformTimeInfo(startOffset, stopOffset, resolution, digits);
    }

    private static NamedString? ParseNamedString(XmlNode node)
    {
        if (node == null) return null;
        // The name attribute becomes the key and the element text becomes the value.
        string key = node.Attributes["name"].Value;
        string value = node.InnerText;
        return new NamedString(key, value);
    }

    private static Metadata? ParseMetadata(XmlNode metadataNode)
    {
        // An absent Metadata element becomes an entry with empty key, name and text instead of
        // null.
        if (metadataNode == null) return new Metadata("", "", "");
        string key = metadataNode.Attributes["key"].Value;
        string name = metadataNode.Attributes["name"].Value;
        string text = metadataNode.Attributes["text"].Value;

        var children = new Collection<Metadata>();
        // Recurses into nested Metadata children, so the tree is rebuilt to any depth present in
        // the XML.
        XmlNodeList childNodes = metadataNode.SelectNodes("Metadata");
        foreach (XmlNode childNode in childNodes)
            children.Add(ParseMetadata(childNode));
        return new Metadata(key, name, text, children);
    }

    private static Collection<NamedString> ParseSettings(XmlNode settingsNode)
    {
        var settings = new Collection<NamedString>();
        XmlNodeList settingNodes = settingsNode.SelectNodes("Setting");
        foreach (XmlNode settingNode in settingNodes)
            settings.Add(ParseNamedString(settingNode));
        return settings;
    }

    private static BaseUnitContext? ParseBaseUnitContext(XmlNode contextNode)
    {
        if (contextNode == null) return null;
        // SessionId, SessionIndex and SessionStartDate are all required once the context element
        // exists. SessionIndex must be a non-negative integer for uint.Parse to succeed.
        string sessionId = contextNode.SelectSingleNode("SessionId").InnerText;
        uint sessionIndex = uint.Parse(contextNode.SelectSingleNode("SessionIndex").InnerText, CultureInfo.InvariantCulture);
        DateTime sessionStartDate = DateTime.Parse(contextNode.SelectSingleNode("SessionStartDate").InnerText, CultureInfo.InvariantCulture);
        return new BaseUnitContext(sessionId, sessionIndex, sessionStartDate);
    }
}
