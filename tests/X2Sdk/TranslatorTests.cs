/*
 * Exercises each translator in X2Sdk.Translators by passing XML text to Read, and in places
 * ReadBytes or Write, then asserting on the returned models or on the exact exception raised. Each
 * test builds its own translators, and the only shared inputs are the two constant XML fixtures.
 * Several tests pin whether a failure arrives bare or wrapped in an XmlException with an
 * InnerException, so changing how a translator reports errors will break them. One test swaps the
 * current culture and restores it in a finally block. The last test feeds writer output back to
 * the matching reader and compares the result with the original model.
 */
using System.Xml;
using X2Sdk.Models;
using X2Sdk.Translators;

namespace X2ExcelExport.Tests.X2Sdk;

public class TranslatorTests
{
    /// <summary>
    /// Covers one item with both scaled and unscaled numbers and one item with empty values, a
    /// waveform and an error, plus nested metadata, a setting and a base-unit context.
    /// </summary>
    internal const string MeasurementXml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Measurement id="m-17" dateTime="2026-12-01T10:15:30" type="completed" probeKey="RfProbe" probeName="R/F Probe">
          <Metadata key="root" name="Root" text="r"><Metadata key="child" name="Child" text="c" /></Metadata>
          <Settings><Setting name="Filter">Al</Setting></Settings>
          <Items>
            <Item key="Kvp" name="kVp">
              <ScaledValue unit="kV"><Value digits="3">80.12</Value></ScaledValue>
              <UnscaledValue unit="V"><Value digits="5">80120</Value></UnscaledValue>
            </Item>
            <Item key="Waveform" name="Wave">
              <ScaledValue unit="Gy" /><UnscaledValue unit="Gy" />
              <Waveform sampleRate="1000" timeOrigin="0.5" unit="V"><Samples>P4AAAEAAAAA=</Samples>
                <TimeInfo startOffset="0" stopOffset="1" resolution="0.001" digits="3" /></Waveform>
              <Error name="Underrange">Too low</Error>
            </Item>
          </Items>
          <BaseUnitContext><SessionId>s1</SessionId><SessionIndex>4</SessionIndex><SessionStartDate>2026-12-01T09:00:00</SessionStartDate></BaseUnitContext>
        </Measurement>
        """;

    [Fact]
    public void MeasurementReadsItemsValuesWaveformAndContext()
    {
        var measurement = new MeasurementTranslator().Read(MeasurementXml);

        Assert.Equal("m-17", measurement.Id);
        Assert.Equal(MeasurementType.Completed, measurement.Type);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 15, 30), measurement.DateTime);
        // The probeKey attribute surfaces as SensorKey, so XML names and model names differ.
        Assert.Equal("RfProbe", measurement.SensorKey);
        // The nested child's key is found from the top-level Metadata collection, so lookup
        // reaches below the root element.
        Assert.Equal("c", measurement.Metadata["child"].Text);
        // The XML has no debug metadata, yet DebugMetadata is non-null with an empty Key.
        Assert.Equal("", measurement.DebugMetadata.Key);
        Assert.Equal("Al", Assert.Single(measurement.Settings).Text);
        // The measurement indexer finds items by their key attribute; "kVp" is the name.
        var kvp = measurement["Kvp"];
        Assert.Equal(80.12m, kvp.ScaledValue.Value);
        Assert.Equal(3u, kvp.ScaledValue.Digits);
        // A unit follows the number after one space; compare the "--- kV" form further down when
        // there is no number.
        Assert.Equal("80120 V", kvp.UnscaledValue.ToString());
        var wave = measurement["Waveform"];
        // An empty ScaledValue element still yields an object, with HasValue false.
        Assert.False(wave.ScaledValue.HasValue);
        // The Samples text is decoded into a float array, and this fixture must give exactly the
        // two samples 1 and 2.
        Assert.Equal(new[] { 1f, 2f }, wave.Waveform.Samples);
        Assert.Equal(3u, wave.Waveform.TimeInfo.Digits);
        Assert.Equal("Too low", wave.Error.Text);
        Assert.Equal(4u, measurement.BaseUnitContext.SessionIndex);
        // HasError stays false even though the Waveform item carries an Error element.
        Assert.False(measurement.HasError);
        // Reading the UTF-8 bytes must give a measurement that compares equal to the one read from
        // the string.
        Assert.Equal(measurement, new MeasurementTranslator().ReadBytes(System.Text.Encoding.UTF8.GetBytes(MeasurementXml)));
    }

    [Fact]
    public void MeasurementWithUnknownTypeOrMissingPartsFails()
    {
        // An unrecognised type string does not throw; it falls back to MeasurementType.Template.
        var unknownType = new MeasurementTranslator().Read(MeasurementXml.Replace("type=\"completed\"", "type=\"odd\""));
        Assert.Equal(MeasurementType.Template, unknownType.Type);

        // With Settings present but Metadata, Items and BaseUnitContext absent, the read fails
        // with a bare NullReferenceException, not an XmlException.
        Assert.Throws<NullReferenceException>(() => new MeasurementTranslator().Read(
            "<Measurement id=\"1\" dateTime=\"2026-12-01\" type=\"Completed\" probeKey=\"k\" probeName=\"n\"><Settings /></Measurement>"));
        // Truncated markup comes back from the XML parser as XmlException.
        Assert.Throws<XmlException>(() => new MeasurementTranslator().Read("<Measurement"));
        // The Template measurement read above cannot be written back.
        Assert.Throws<InvalidOperationException>(() => new MeasurementTranslator().Write(unknownType));
    }

    [Fact]
    public void LiveValueReadsANumberOrOnlyTheUnit()
    {
        var translator = new LiveValueTranslator();
        var live = translator.Read("<LiveValue probeKey=\"RfProbe\" itemKey=\"Kvp\"><Value>4.27</Value><Unit>kV</Unit></LiveValue>");
        Assert.Equal(("RfProbe", "Kvp", 4.27m, "kV"), (live.SensorKey, live.ItemKey, live.Value.Value, live.Value.Unit));

        // Non-numeric Value text leaves no number but keeps the unit, and ToString prints three
        // dashes before it.
        var noValue = translator.Read("<LiveValue probeKey=\"RfProbe\" itemKey=\"Kvp\"><Value>Busy</Value><Unit>kV</Unit></LiveValue>");
        Assert.False(noValue.Value.HasValue);
        Assert.Equal("--- kV", noValue.Value.ToString());

        // A missing probeKey attribute fails with a bare NullReferenceException.
        Assert.Throws<NullReferenceException>(() => translator.Read("<LiveValue itemKey=\"Kvp\"><Value>1</Value><Unit>kV</Unit></LiveValue>"));
    }

    [Fact]
    public void SensorStateTakesStatusFromTheFirstChildName()
    {
        var translator = new SensorStateTranslator();
        // The lower-case type attribute still maps to Continuous, and the status comes from the
        // first child element's name.
        var state = translator.Read("<ProbeState key=\"RfProbe\" name=\"R/F Probe\" type=\"continuous\"><NotReady /></ProbeState>");
        Assert.Equal(("RfProbe", "R/F Probe", SensorType.Continuous, SensorStatus.NotReady), (state.Key, state.Name, state.Type, state.Status));

        // The unknown type "x" does not stop the read; only the status is checked.
        Assert.Equal(SensorStatus.Disconnected, translator.Read("<ProbeState key=\"k\" name=\"n\" type=\"x\"><Disconnected /></ProbeState>").Status);
        // A ProbeState with only a key fails wrapped in XmlException, and the cause is kept as
        // InnerException.
        var error = Assert.Throws<XmlException>(() => translator.Read("<ProbeState key=\"k\" />"));
        Assert.NotNull(error.InnerException);
    }

    [Fact]
    public void MetaInfoReadsIdentityApkAndFirmwareInAnyCase()
    {
        // The apk and firmware elements are lower case, and the unrecognised other element is
        // skipped without error.
        var meta = new MetaInfoTranslator().Read("""
            <MetaInfo>
              <Identity name="X2 Base Unit" articleNumber="A-100" serialNumber="SN123" uniqueId="U1" />
              <apk package="app" versionCode="7" versionName="1.7" interfaceGeneration="2" />
              <firmware name="BaseUnit" versionCode="1.4.2" versionName="X2 1.4.2" pcInterfaceGeneration="3" />
              <firmware name="Probe" versionCode="2.0" versionName="Probe 2.0" />
              <other />
            </MetaInfo>
            """);

        Assert.Equal("SN123", Assert.Single(meta.Identities).SerialNumber);
        Assert.Equal(7, Assert.Single(meta.Apks).VersionCode);
        // Firmwares keep document order, and a missing pcInterfaceGeneration reads as null.
        Assert.Equal(new int?[] { 3, null }, meta.Firmwares.Select(f => f.PcInterfaceGeneration));
    }

    [Fact]
    public void MetaInfoWithoutRootOrAttributesFails()
    {
        var translator = new MetaInfoTranslator();
        // A wrong root element name is rejected as XmlException.
        Assert.Throws<XmlException>(() => translator.Read("<Info />"));
        // The identity element here has only a name, and the resulting NullReferenceException is
        // wrapped as InnerException.
        var error = Assert.Throws<XmlException>(() => translator.Read("<metaInfo><identity name=\"x\" /></metaInfo>"));
        Assert.IsType<NullReferenceException>(error.InnerException);
    }

    [Fact]
    public void PanelLayoutKeepsItemKeysInOrder()
    {
        var translator = new PanelLayoutTranslator();
        var layout = translator.Read("<PanelLayout probeKey=\"RfProbe\" name=\"All\" columnsPerRow=\"2\" fontScale=\"1.5\"><Item>Kvp</Item><Item>Dose</Item></PanelLayout>");

        // columnsPerRow parses to an unsigned int and fontScale to a float.
        Assert.Equal(("RfProbe", "All", 2u, 1.5f), (layout.SensorKey, layout.Name, layout.ColumnsPerRow, layout.FontScale));
        // Item texts become Keys in document order.
        Assert.Equal(new[] { "Kvp", "Dose" }, layout.Keys);
        Assert.Throws<XmlException>(() => translator.Read("<Layout />"));
        // A missing probeKey is reported as XmlException.
        Assert.Throws<XmlException>(() => translator.Read("<PanelLayout name=\"All\" />"));
        // A negative columnsPerRow escapes unwrapped as OverflowException from the unsigned
        // conversion.
        Assert.Throws<OverflowException>(() => translator.Read("<PanelLayout probeKey=\"k\" name=\"All\" columnsPerRow=\"-1\" fontScale=\"1\" />"));
    }

    [Fact]
    public void SessionListAndMeasurementSessionRead()
    {
        var sessions = new SessionListTranslator().Read("<Sessions><Session id=\"s1\" date=\"2026-12-01T09:00:00\" /><Session id=\"s2\" date=\"2026-12-02T09:00:00\" /></Sessions>");
        // Sessions read as key/value pairs with the id as Key and the parsed date as Value.
        Assert.Equal(new[] { "s1", "s2" }, sessions.Select(s => s.Key));
        // A root other than Sessions yields an empty list, not an error.
        Assert.Empty(new SessionListTranslator().Read("<Other />"));
        // Saved so the finally block can restore it and later tests on this thread do not run
        // under de-DE.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // A machine whose culture puts the day first reads the same dates.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The slash form must read month first under de-DE too, so date parsing does not
            // follow the current culture.
            Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0), new SessionListTranslator().Read(
                "<Sessions><Session id=\"s1\" date=\"12/01/2026 09:00:00\" /></Sessions>").Single().Value);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // Repeated measurement ids are both kept, and the session enumerates them in order.
        var session = new MeasurementSessionTranslator().Read(
            "<Session id=\"s1\" probeKey=\"RfProbe\" probeName=\"R/F\" startDate=\"2026-12-01T09:00:00\" stopDate=\"2026-12-01T10:00:00\"><Measurement>m1</Measurement><Measurement>m1</Measurement></Session>");
        Assert.Equal(new[] { "m1", "m1" }, session);
        Assert.Equal(TimeSpan.FromHours(1), session.StopDate - session.StartDate);
        // A session with only an id fails with a bare NullReferenceException.
        Assert.Throws<NullReferenceException>(() => new MeasurementSessionTranslator().Read("<Session id=\"s1\" />"));
    }

    [Fact]
    public void SurveyModeAndScaleRead()
    {
        // The child element's name gives the trigger mode, and its lower-case text gives the
        // state.
        var mode = new SurveyModeTranslator().Read("<SurveyMode><ZeroAdjust>measuring</ZeroAdjust></SurveyMode>");
        Assert.Equal((SurveyTrigMode.ZeroAdjust, SurveyState.Measuring), (mode.TrigMode, mode.State));
        // Without a child element the read fails as XmlException.
        Assert.Throws<XmlException>(() => new SurveyModeTranslator().Read("<SurveyMode />"));

        var scale = new SurveyScaleTranslator().Read("<SurveyScale peak=\"2.5\" saturated=\"true\">1.25</SurveyScale>");
        Assert.Equal((2.5f, 1.25f, true), (scale.Peak, scale.Level, scale.Saturated));
        // A missing saturated attribute reads as false.
        Assert.False(new SurveyScaleTranslator().Read("<SurveyScale peak=\"1\">0</SurveyScale>").Saturated);
        // Non-numeric level text is reported as XmlException.
        Assert.Throws<XmlException>(() => new SurveyScaleTranslator().Read("<SurveyScale peak=\"1\">high</SurveyScale>"));
    }

    [Fact]
    public void SensorActionsReadPlainAndToggleActions()
    {
        var actions = new SensorActionsTranslator().Read("""
            <ProbeActions>
              <Action key="Reset" name="Reset" available="true" />
              <ToggleAction key="Log" name="Logging" available="false" state="true"><On>Enable</On><Off>Disable</Off></ToggleAction>
              <Unknown key="x" />
            </ProbeActions>
            """);

        // Only Action and ToggleAction become actions, so the Unknown element is dropped and two
        // remain.
        Assert.Equal(2, actions.Count);
        Assert.True(actions[0].Available);
        // ToggleAction maps to the ToggleSensorAction subtype, with the On and Off texts as its
        // names.
        var toggle = Assert.IsType<ToggleSensorAction>(actions[1]);
        Assert.Equal(("Enable", "Disable", true), (toggle.OnName, toggle.OffName, toggle.State));
        // A wrong root here fails with a bare NullReferenceException rather than an XmlException.
        Assert.Throws<NullReferenceException>(() => new SensorActionsTranslator().Read("<Actions />"));
    }

    /// <summary>
    /// Holds one setting of each kind, and the range value 1.26 lies off the 0.5 step grid.
    /// </summary>
    private const string SettingsXml = """
        <Settings probeKey="RfProbe">
          <BooleanSetting key="AutoReset" name="Auto reset"><Value>True</Value></BooleanSetting>
          <EnumSetting key="Filter" name="Filter"><Entries><Entry key="Al" name="Aluminium" /><Entry key="Cu" name="Copper" /></Entries><Value>Cu</Value></EnumSetting>
          <RangeSetting key="Delay" name="Delay" min="0" step="0.5" max="10" unit="s"><Value>1.26</Value></RangeSetting>
        </Settings>
        """;

    [Fact]
    public void SensorSettingsReadAllKindsAndSnapRanges()
    {
        var settings = new SensorSettingsTranslator().Read(SettingsXml);

        Assert.Equal(new[] { "AutoReset", "Filter", "Delay" }, settings.Keys);
        Assert.True(settings.BooleanSetting("AutoReset").Value);
        Assert.Equal("Copper", settings.EnumSetting("Filter").Value.Name);
        // The read snaps the value to the step: 1.26 / 0.5 = 2.52 rounds to 3 steps, 3 × 0.5 =
        // 1.5.
        Assert.Equal(1.5, settings.RangeSetting("Delay").Value);
        // Assigning 12, above max 10, throws instead of being clamped.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.RangeSetting("Delay").Value = 12);
        // A key that exists but holds an enum setting is not reported as a range setting.
        Assert.False(settings.HasRangeSetting("Filter"));
        // An out-of-range value during reading surfaces as XmlException, with
        // ArgumentOutOfRangeException inside.
        var error = Assert.Throws<XmlException>(() => new SensorSettingsTranslator().Read(SettingsXml.Replace("<Value>1.26</Value>", "<Value>11</Value>")));
        Assert.IsType<ArgumentOutOfRangeException>(error.InnerException);
    }

    [Fact]
    public void WritersProduceXmlTheReadersAccept()
    {
        var translator = new SensorSettingsTranslator();
        var settings = translator.Read(SettingsXml);
        var written = translator.Write(settings);
        // The writer emits name before key and no whitespace between elements.
        Assert.StartsWith("<Settings probeKey=\"RfProbe\"><BooleanSetting name=\"Auto reset\" key=\"AutoReset\"><Value>True</Value>", written);
        // Writer output read back must compare equal to the settings it came from.
        Assert.Equal(settings, translator.Read(written));

        var surveyTranslator = new SurveyModeTranslator();
        var mode = new SurveyMode(SurveyTrigMode.Auto, SurveyState.Idle);
        // The trigger mode is written as the element name and the state as capitalised text.
        Assert.Equal("<SurveyMode><Auto>Idle</Auto></SurveyMode>", surveyTranslator.Write(mode));
        Assert.Equal(mode, surveyTranslator.Read(surveyTranslator.Write(mode)));

        var keepAlive = new KeepAliveTranslator();
        // 90.6 seconds rounds to 91 whole seconds, and WriteBytes gives the same text as UTF-8.
        Assert.Equal("<KeepAlive>91</KeepAlive>", keepAlive.Write(TimeSpan.FromSeconds(90.6)));
        Assert.Equal("<KeepAlive>91</KeepAlive>"u8.ToArray(), keepAlive.WriteBytes(TimeSpan.FromSeconds(90.6)));
        // KeepAlive is write-only: CanRead is false and Read throws InvalidOperationException.
        Assert.False(keepAlive.CanRead);
        Assert.Throws<InvalidOperationException>(() => keepAlive.Read("<KeepAlive>1</KeepAlive>"));
    }
}
