/*
 * Translates a survey mode between XML and a SurveyMode holding a trigger mode and a state. In
 * both Read and Write, the trigger mode is the name of the single child of SurveyMode and the
 * state is that child's text.
 */
using System;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class SurveyModeTranslator : XmlTranslator<SurveyMode>
{

    public override bool CanRead => true;
    public override bool CanWrite => true;

    public override SurveyMode Read(string xml)
    {
        // Parse root document..
        var document = new XmlDocument();
        try
        {
            document.LoadXml(xml);
            // The four names are tried in this order and the first one found wins; if none is
            // present, modeNode is null and the dereference below throws, which is wrapped as an
            // XmlException.
            var modeNode = document.SelectSingleNode("/SurveyMode/Manual")
                        ?? document.SelectSingleNode("/SurveyMode/Auto")
                        ?? document.SelectSingleNode("/SurveyMode/ZeroAdjust")
                        ?? document.SelectSingleNode("/SurveyMode/ZeroReset");
            var trigMode = ParseSurveyTrigMode(modeNode!.Name);
            var state = ParseSurveyState(modeNode.InnerText);

            return new SurveyMode(trigMode, state);
        }
        catch (Exception ex)
        {
            throw new XmlException("Exception thrown when reading survey mode.", ex);
        }
    }

    private static SurveyTrigMode ParseSurveyTrigMode(string trigMode)
    {
        // Matching is case-insensitive, and an unrecognised name yields the enum's default value
        // rather than an error.
        Enum.TryParse<SurveyTrigMode>(trigMode, true, out var ret);
        return ret;
    }

    private static SurveyState ParseSurveyState(string state)
    {
        Enum.TryParse<SurveyState>(state, true, out var ret);
        return ret;
    }

    public override string Write(SurveyMode surveyMode)
    {
        var document = new XmlDocument();
        var document_root = document.CreateElement("SurveyMode");
        // The element is named after the enum member, so Read's case-insensitive parse maps it
        // back when the name is one of the four it looks for.
        var mode = document.CreateElement(surveyMode.TrigMode.ToString());
        mode.InnerText = surveyMode.State.ToString();
        document.AppendChild(document_root);
        document_root.AppendChild(mode);
        return document.InnerXml;
    }
}
