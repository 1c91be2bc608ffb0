/*
 * Turns a ProbeActions XML document into a list of sensor actions in document order. Each Action
 * child becomes a plain action, and each ToggleAction becomes a toggle action with on and off
 * texts and a current state. No exceptions are wrapped here, and writing is not supported.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class SensorActionsTranslator : XmlTranslator<Collection<SensorAction>>
{   
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override Collection<SensorAction> Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        document.LoadXml(xml);

        // Extract information
        var ret = new Collection<SensorAction>();
        var node = document.SelectSingleNode("/ProbeActions")!;
        foreach (XmlNode child in node)
        {
            // Tag matching is case-sensitive, and children with other names are ignored.
            switch (child.Name)
            {
                case "Action":
                    ret.Add(ParseAction(child));
                    break;
                case "ToggleAction":
                    ret.Add(ParseToggleAction(child));
                    break;
            }
        }
        return ret;
    }

    public override string Write(Collection<SensorAction> obj)
        => throw new InvalidOperationException();

    private static SensorAction ParseAction(XmlNode node)
    {
        var key = node.Attributes["key"].Value;
        var name = node.Attributes["name"].Value;
        // bool.Parse accepts true or false in any letter case and throws FormatException for any
        // other text.
        var available = bool.Parse(node.Attributes["available"].Value);
        return new SensorAction(key, name, available);
    }

    private static ToggleSensorAction ParseToggleAction(XmlNode node)
    {
        // Reuses the plain parser for key, name and availability, then adds the toggle-only parts.
        var action = ParseAction(node);
        var on = node.SelectSingleNode("On")!.InnerText;
        var off = node.SelectSingleNode("Off")!.InnerText;
        var state = bool.Parse(node.Attributes["state"].Value);
        return new ToggleSensorAction(action.Key, action.Name, action.Available, on, off, state);
    }
}
