/*
 * Read-only translator that parses a LiveValue element into the LiveValue model; Write always
 * throws.
 */
using System.Globalization;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

/// <summary>
/// Liest einen LiveValue aus XML
/// <?xml version="1.0" encoding="ISO-8859-1"?>
/// <LiveValue probeKey="Sensor1" itemKey="item1">
/// <Value>4.27</Value>
/// <Unit>bar</Unit>
/// </LiveValue>
/// </summary>
public class LiveValueTranslator : XmlTranslator<LiveValue>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override LiveValue Read(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // The root element must be LiveValue; any other root yields null here, and ParseLiveValue
        // then throws.
        XmlNode liveNode = doc.SelectSingleNode("/LiveValue");
        LiveValue liveValue = ParseLiveValue(liveNode);
        return liveValue;
    }

    public override string Write(LiveValue obj) => throw new InvalidOperationException();

    private static LiveValue ParseLiveValue(XmlNode liveNode)
    {
        // Both attributes are required, and a missing one throws a NullReferenceException.
        string probeKey = liveNode.Attributes["probeKey"].Value;
        string itemKey = liveNode.Attributes["itemKey"].Value;
        XmlNode value = liveNode.SelectSingleNode("Value");
        XmlNode unit = liveNode.SelectSingleNode("Unit");
        string unitString = unit.InnerText;
        MeasuredValue mvalue;
        // Float style with the invariant culture accepts "4.27" and "1e3" (1000) but not thousands
        // separators. Text that fails to parse, such as "---", yields a value with only a unit.
        if (decimal.TryParse(value.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result))
        {
            // Digits are passed as null because only the value and unit are read from live XML.
            mvalue = new MeasuredValue(result, null, unitString);
        }
        else
        {
            mvalue = new MeasuredValue(unitString);
        }
        LiveValue live = new LiveValue(probeKey, itemKey, mvalue);
        return live;
    }
}
