/*
 * Write-only translator that turns a keep-alive timeout into a single KeepAlive element holding
 * whole seconds.
 */
using System.Xml;

namespace X2Sdk.Translators;

public class KeepAliveTranslator : XmlTranslator<TimeSpan>
{
    private const string tagKeepAlive = "KeepAlive";

    public override bool CanRead
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return true; }
    }

    public override TimeSpan Read(string xml)
    {
        throw new InvalidOperationException();
    }

    public override string Write(TimeSpan timeOut)
    {
        XmlDocument xmlDocument = new XmlDocument();

        XmlNode node = xmlDocument.CreateElement(tagKeepAlive);
        // Math.Round rounds halves to even, so 2.5 s gives "2", 3.5 s gives "4", and 90.4 s gives
        // "<KeepAlive>90</KeepAlive>".
        node.InnerText = Math.Round(timeOut.TotalSeconds).ToString();
        xmlDocument.AppendChild(node);

        return xmlDocument.InnerXml;
    }
}
