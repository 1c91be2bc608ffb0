/*
 * Reads a SurveyScale XML element into a peak value, a survey value and a saturation flag,
 * wrapping any failure in an XmlException; writing is not supported.
 */
using System;
using System.Globalization;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators;

public class SurveyScaleTranslator : XmlTranslator<SurveyScale>
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override SurveyScale Read(string xml)
    {
        // Validate
        var document = new XmlDocument();
        try
        {
            document.LoadXml(xml);

            // Extract information
            var node = document.SelectSingleNode("/SurveyScale")!;
            // Numbers use the invariant culture, so "12.5" reads as twelve and a half regardless
            // of machine settings.
            var peakValue = float.Parse(node.Attributes["peak"].Value, CultureInfo.InvariantCulture);

            // Backwards-compatible
            bool saturated = false;
            var saturatedAttribute = node.Attributes["saturated"];
            if (saturatedAttribute != null)
                bool.TryParse(saturatedAttribute.Value, out saturated);
            
            var surveyValue = float.Parse(node.InnerText, CultureInfo.InvariantCulture);

            return new SurveyScale(peakValue, surveyValue, saturated);
        }
        catch (Exception ex)
        {
            throw new XmlException("Exception thrown when reading survey scale.", ex);
        }
    }

    public override string Write(SurveyScale surveyScale)
        => throw new InvalidOperationException("Writing is not supported for surveyscale.");
}
