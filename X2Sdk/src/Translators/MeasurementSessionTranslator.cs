/*
 * Read-only translator that turns a Session element into a MeasurementSession. It copies the
 * session's attributes and collects the measurement IDs in document order; Write always throws.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

/// <summary>
/// Konvertiert eine MeasurementSession von XML zu einem C# Model
/// <?xml version="1.0" encoding="ISO-8859-1"?>
/// <Session id="" probeKey="" probeName="" startDate="" stopDate="">
/// <Measurement>ID1</Measurement>
/// <Measurement>ID2</Measurement>
/// <Measurement>ID3</Measurement>
/// </Session>
/// </summary>
public class MeasurementSessionTranslator : XmlTranslator<MeasurementSession>
{
    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override MeasurementSession Read(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // The root must be Session; otherwise sessionNode is null and the next line throws.
        XmlNode sessionNode = doc.SelectSingleNode("/Session");
        string id = sessionNode.Attributes["id"].Value;
        string probeKey = sessionNode.Attributes["probeKey"].Value;
        string probeName = sessionNode.Attributes["probeName"].Value;
        // Dates are parsed with the invariant culture. An empty attribute, as in the sample above,
        // throws a FormatException, and a missing one throws a NullReferenceException.
        DateTime startDate = DateTime.Parse(sessionNode.Attributes["startDate"].Value, CultureInfo.InvariantCulture);
        DateTime stopDate = DateTime.Parse(sessionNode.Attributes["stopDate"].Value, CultureInfo.InvariantCulture);

        Collection<string> measurementNodes = new Collection<string>();
        // Only direct Measurement children are read; a session with none gives an empty
        // collection.
        XmlNodeList measurementIds = sessionNode.SelectNodes("Measurement");
        foreach (XmlNode measurementId in measurementIds)
            measurementNodes.Add(measurementId.InnerText);

        return new MeasurementSession(id, probeKey, probeName, startDate, stopDate, measurementNodes);
    }

    public override string Write(MeasurementSession obj) => throw new InvalidOperationException();
}
