/*
 * Reads a panel layout XML document into a PanelLayout. Probe key, name, column count and font
 * scale come from root attributes, and each child node's inner text supplies one item key. Writing
 * is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class PanelLayoutTranslator : XmlTranslator<PanelLayout>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override PanelLayout Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        // Loading and the root lookup sit outside the try, so malformed XML and a missing root
        // throw XmlException directly.
        document.LoadXml(xml);
        var node = document.SelectSingleNode("/PanelLayout");
        if (node == null)
            throw new XmlException("Could not find PanelLayout root node.");

        try
        {
            // Extract information
            var probeKey = node.Attributes["probeKey"].Value;
            var name = node.Attributes["name"].Value;
            var columnsPerRow = uint.Parse(node.Attributes["columnsPerRow"].Value);
            var fontScale = (float)StringToDouble(node.Attributes["fontScale"].Value);

            var itemKeys = new Collection<string>();
            // Every child node is taken, whatever its name.
            foreach (XmlNode child in node.ChildNodes)
                itemKeys.Add(child.InnerText);

            return new PanelLayout(probeKey, name, columnsPerRow, fontScale, itemKeys);
        }
        catch (NullReferenceException ex)
        {
            throw new XmlException("Exception when parsing panel layout.", ex);
        }
    }

    public override string Write(PanelLayout obj)
        => throw new InvalidOperationException();
}
