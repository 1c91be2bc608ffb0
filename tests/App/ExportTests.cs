/*
 * Checks the two row layouts written by X2FormatService and XIViewFormatService by reading cells
 * back from ExcelState. Measurements come either from the sample measurement file or from XML
 * built by MeasurementOf and Item. These helpers set the sensor key, the items with their values,
 * digit counts and errors, and any metadata.
 */
using priritia.Services;
using priritia.Services.Export;
using X2Sdk.Models;
using X2Sdk.Translators;

namespace X2ExcelExport.Tests.App;

[Collection(StandInCollection.Name)]
public class ExportTests : IDisposable
{
    private const string Book = "Measurements.xlsx";
    private readonly ExcelState _excel = new();
    private readonly ExcelCommunicator _communicator = new();

    public void Dispose() => _excel.Dispose();

    private static Measurement SampleMeasurement() =>
        new MeasurementTranslator().Read(DeviceFolder.SampleText("async/measurement/measurement.xml"));

    /// <summary>
    /// The metadata argument is placed inside an outer, empty Metadata element.
    /// </summary>
    private static Measurement MeasurementOf(string sensorKey, string items, string metadata = "") => new MeasurementTranslator().Read($"""
        <Measurement id="T-1" dateTime="2026-12-02T08:05:09" type="Completed" probeKey="{sensorKey}" probeName="Probe">
          <Metadata key="" name="" text="">{metadata}</Metadata><Settings /><Items>{items}</Items>
        </Measurement>
        """);

    /// <summary>
    /// An empty value leaves out the Value element, which gives an item without a reading. Error
    /// markup is appended after UnscaledValue.
    /// </summary>
    private static string Item(string key, string name, string unit, string value = "", string digits = "3", string error = "") =>
        $"""<Item key="{key}" name="{name}"><ScaledValue unit="{unit}">{(value == "" ? "" : $"<Value digits=\"{digits}\">{value}</Value>")}</ScaledValue><UnscaledValue unit="{unit}" />{error}</Item>""";

    /// <summary>
    /// Only the first letter of each column is used, so a range runs over single-letter columns up
    /// to Z. A missing cell reads as an empty string.
    /// </summary>
    private string[] Row(string sheet, string first, string last, int row)
    {
        var state = _excel.Workbook(_excel.Read(), Book)["sheets"]![sheet]!;
        var cells = new List<string>();
        for (var column = first[0]; column <= last[0]; column++)
            cells.Add((string?)state[$"{column}{row}"] ?? "");
        return cells.ToArray();
    }

    [Fact]
    public async Task X2RowHoldsIdSensorDateTimeValuesSerialAndSettings()
    {
        Assert.True(await new X2FormatService().ExportWithX2Format(SampleMeasurement(), Book, "Sheet1", "B3", _communicator));

        Assert.Equal(new[]
        {
            "M-0001", "R/F", "12/1/2026", "10:15:30",
            "0.103", "s", "0.0002544", "Gy", "80.1", "kV", "0.00248", "Gy/s",
            "SN20261 / RF4711", "Filter:Al"
        }, Row("Sheet1", "B", "O", 3));
    }

    [Fact]
    public async Task X2RowSkipsStatusItemsAndShowsErrorsAndGaps()
    {
        // The status item is skipped and does not get columns. The error item shows the error name
        // with its unit, and the item without a value leaves two empty cells. With no serial
        // metadata the serial cell is just the separator.
        var measurement = MeasurementOf("Survey1", Item("Dose", "Dose", "Sv", "0.5", "2")
            + Item("State", "Status message", "", "1")
            + Item("DoseRate", "Rate", "Sv/h", error: "<Error name=\"Overrange\">too high</Error>")
            + Item("Time", "Time", "s"));

        Assert.True(await new X2FormatService().ExportWithX2Format(measurement, Book, "Results", "A1", _communicator));

        // The sensor key Survey1 is shown as Survey. A dose of 0.5 with 2 digits is written as
        // 0.50.
        Assert.Equal(new[] { "T-1", "Survey", "12/2/2026", "08:05:09", "0.50", "Sv", "Overrange", "Sv/h", "", "", " / " },
            Row("Results", "A", "K", 1));
        // Exporting to a sheet that does not exist returns false.
        Assert.False(await new X2FormatService().ExportWithX2Format(measurement, Book, "Missing", "A1", _communicator));
    }

    [Fact]
    public async Task SerialsAfterTheHashLeaveTheClosingParenthesisOut()
    {
        // In each metadata text, the serial is what follows the hash up to the closing
        // parenthesis, giving SR3128 and RF4711. This serial cell is G1 in the X2 layout and V1 in
        // the XIView layout.
        var measurement = MeasurementOf("Rf", Item("Kvp", "kVp", "kV", "80", "2"),
            "<Metadata key=\"BaseUnit\" name=\"Base Unit\" text=\"SR3128- 3003 (3003-000-especial-250520#SR3128)\" />"
            + "<Metadata key=\"Sensor\" name=\"Sensor\" text=\"RF- 300 (300-000-250520#RF4711)\" />");

        Assert.True(await new X2FormatService().ExportWithX2Format(measurement, Book, "Results", "A1", _communicator));
        Assert.True(await new XIViewFormatService().ExportWithXiViewFormat(measurement, Book, "Notes", "A1", _communicator));

        Assert.Equal("SR3128 / RF4711", _excel.Cell(Book, "Results", "G1"));
        Assert.Equal("SR3128 / RF4711", _excel.Cell(Book, "Notes", "V1"));
    }

    [Fact]
    public async Task XiViewColumnsFollowTheSensorsColumnOrder()
    {
        Assert.True(await new XIViewFormatService().ExportWithXiViewFormat(SampleMeasurement(), Book, "Sheet1", "A10", _communicator));

        var row = Row("Sheet1", "A", "Y", 10);
        // The first eight cells follow the sensor's value order: tube voltage, dose, dose rate,
        // then exposure time.
        Assert.Equal(new[] { "80.1", "kV", "0.0002544", "Gy", "0.00248", "Gy/s", "0.103", "s" }, row[..8]);
        // Columns U to Y hold a count, the serials, the date written with dashes, the time and the
        // settings.
        Assert.Equal(new[] { "1", "SN20261 / RF4711", "01-12-2026", "10:15:30", "Filter:Al" }, row[20..]);
    }

    [Fact]
    public async Task XiViewAppliesTheCtAndMasRules()
    {
        var ct = MeasurementOf("Ct", Item("DoseLengthProduct", "DLP", "Gycm2", "2500", "2"),
            "<Metadata key=\"CtInfo\" name=\"CT\" text=\"\"><Metadata key=\"Temperature\" name=\"T\" text=\"19 C\" /></Metadata>");
        Assert.True(await new XIViewFormatService().ExportWithXiViewFormat(ct, Book, "Notes", "A1", _communicator));
        // The CT dose-length product of 2500 in Gycm2 is written as 2.5 in Gycm. The temperature
        // metadata 19 C is split into value and unit.
        Assert.Equal(new[] { "2.5", "Gycm", "19", "C" }, Row("Notes", "A", "D", 1));

        var mas = MeasurementOf("Mas", Item("TubeCurrent", "mA", "mA", "12.345", "3"));
        Assert.True(await new XIViewFormatService().ExportWithXiViewFormat(mas, Book, "Notes", "A2", _communicator));
        // A tube current of 12.345 is written as 12.3 at C:D and again at W:X.
        Assert.Equal(new[] { "12.3", "mA" }, Row("Notes", "C", "D", 2));
        Assert.Equal(new[] { "12.3", "mA" }, Row("Notes", "W", "X", 2));
    }
}
