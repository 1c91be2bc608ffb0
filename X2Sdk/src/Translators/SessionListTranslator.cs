using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

/// <summary>
/// Reads the session list as id and date pairs in document order.
/// </summary>
public class SessionListTranslator : XmlTranslator
    <SessionList>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override SessionList Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        document.LoadXml(xml);

        // Extract information
        var entries = new Collection<System.Collections.Generic.KeyValuePair<string, DateTime>>();
        // A missing Sessions root yields an empty list rather than an error.
        foreach (XmlNode node in document.SelectNodes("/Sessions/Session")!)
        {
            var id = node.Attributes["id"].Value;
            // Parsed with the invariant culture, like the unit's other dates, so the result does not
            // depend on the machine's culture. No time zone is specified. Failures are not wrapped.
            var date = DateTime.Parse(node.Attributes["date"].Value, CultureInfo.InvariantCulture);
            entries.Add(new(id, date));
        }
        return new SessionList(entries);
    }

    public override string Write(SessionList obj)
        => throw new InvalidOperationException("Writing is not supported.");
}
