/*
 * Reads a ProbeState XML element into a SensorState. Key and name come from attributes, the sensor
 * type from the type attribute, and the status from the name of the first child element. Every
 * failure is wrapped in an XmlException, and writing is not supported.
 */
using System;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class SensorStateTranslator : XmlTranslator
<SensorState>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override SensorState Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        try
        {
            document.LoadXml(xml);

            // Extract information
            var node = document.SelectSingleNode("/ProbeState")!;
            var key = node.Attributes["key"].Value;
            var name = node.Attributes["name"].Value;
            var type = ParseSensorType(node.Attributes["type"].Value);
            var status = ParseSensorStatus(node.FirstChild!.Name);

            return new SensorState(key, name, type, status);
        }
        catch (Exception ex)
        {
            throw new XmlException("Exception thrown when reading sensor state.", ex);
        }
    }

    public override string Write(SensorState obj)
        => throw new InvalidOperationException();

    private static SensorType ParseSensorType(string type)
    {
        // Matching ignores case; text that names no member leaves the enum's default value, so
        // unknown types do not throw.
        Enum.TryParse<SensorType>(type, true, out var ret);
        return ret;
    }

    private static SensorStatus ParseSensorStatus(string status)
    {
        Enum.TryParse<SensorStatus>(status, true, out var ret);
        return ret;
    }
}
