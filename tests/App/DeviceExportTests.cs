/*
 * Drives a connected base unit end to end and checks where its data lands. Files dropped into the
 * device folder flow through MacBaseUnit to the Excel export controller, to the main page view
 * model and, at a lower level, through the raw SDK connection. All tests share the fields built in
 * the constructor and released in Dispose: an ExcelState, a DeviceFolder, and a MacX2Commands
 * wrapped by MacBaseUnit. ConnectWithSensorAsync has to run before any measurement is dropped,
 * because it is what starts monitoring and waits for the sensor.
 */
using System.Collections.Concurrent;
using EltaVex.Hid;
using Microsoft.Extensions.Logging.Abstractions;
using priritia.Controllers;
using priritia.Services;
using priritia.Services.Export;
using priritia.ViewModels;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.X2;

namespace X2ExcelExport.Tests.App;

[Collection(StandInCollection.Name)]
public class DeviceExportTests : IDisposable
{
    private const string Book = "Measurements.xlsx";
    private const string ProbeStatePath = "async/probestate/probestate.xml";
    private const string MeasurementPath = "async/measurement/measurement.xml";
    private readonly ExcelState _excel = new();
    /// <summary>
    /// Built with withAsyncFiles false, so the tests drop the probe state and measurement files
    /// themselves at the moment they want them to arrive.
    /// </summary>
    private readonly DeviceFolder _unit = new(withAsyncFiles: false);
    private readonly MacX2Commands _commands = new();
    private readonly MacBaseUnit _baseUnit;

    public DeviceExportTests()
    {
        // Started before anything else, because the controllers and view models created in the
        // tests need a running main-thread dispatcher.
        UIKit.MainThreadDispatcher.Start();
        _baseUnit = new MacBaseUnit(_commands);
    }

    public void Dispose()
    {
        // Runs in reverse order of construction. The base unit that uses the commands goes first,
        // then the commands are disconnected, blocking because Dispose is synchronous, and only
        // then disposed.
        _baseUnit.Dispose();
        _commands.DisconnectAsync().GetAwaiter().GetResult();
        _commands.Dispose();
        _unit.Dispose();
        _excel.Dispose();
    }

    /// <summary>Connects the unit and lets the sensor's panel layout be cached.</summary>
    private async Task ConnectWithSensorAsync()
    {
        // TrySetResult is used because SensorConnected may fire more than once; later calls are
        // ignored instead of throwing.
        var sensor = new TaskCompletionSource<SensorState>();
        // Subscribed before monitoring starts and before the probe state file is dropped, so the
        // first SensorConnected cannot be missed.
        _baseUnit.SensorConnected += state => sensor.TrySetResult(state);
        _baseUnit.StartMonitoring();
        _unit.Drop(ProbeStatePath, DeviceFolder.SampleText(ProbeStatePath));
        await Wait.For(sensor.Task);
        // A fixed pause, not an event, gives the layout caching time to finish after
        // SensorConnected has fired.
        await Task.Delay(2000);
    }

    [Fact]
    public async Task ControllerExportsCompletedMeasurementsAndMovesDown()
    {
        var controller = new MacExcelController(new ExcelCommunicator(), new X2FormatService());
        var cell = "B3";
        var moved = new BlockingCollection<string>();
        var failed = new TaskCompletionSource<string>();
        // The provider captures the local cell. Once CurrentCellChanged stores B4 in it, the next
        // export targets B4.
        controller.SetLocationProvider(() => (Book, "Results", cell));
        controller.CurrentCellChanged += next => { cell = next; moved.Add(next); };
        controller.ExcelWriteFailed += message => failed.TrySetResult(message);
        controller.ConnectToMeasurementSource(_baseUnit);
        controller.ConnectToExcel();
        controller.SetExportEnabled(true);
        await ConnectWithSensorAsync();

        // The same measurement, marked Progressed, is dropped first. B4 stays empty and only one
        // move is recorded, which shows that only the Completed measurement is written.
        _unit.Drop(MeasurementPath, DeviceFolder.SampleText(MeasurementPath).Replace("type=\"Completed\"", "type=\"Progressed\""));
        _unit.Drop(MeasurementPath, DeviceFolder.SampleText(MeasurementPath));

        // Take throws OperationCanceledException if no move arrives within 20 seconds.
        Assert.Equal("B4", moved.Take(new CancellationTokenSource(20000).Token));
        var row = new[] { "B", "C", "F", "G", "H", "I", "L", "M", "N" }.Select(c => _excel.Cell(Book, "Results", c + "3"));
        // The values are rounded and converted. For example, 254.37 uGy becomes 0.00025437 Gy and
        // is written as 0.0002544, and 102.5 ms becomes 0.103 s.
        Assert.Equal(new[] { "M-0001", "R/F", "80.1", "kV", "0.0002544", "Gy", "0.103", "s", "SN20261 / RF4711" }, row);
        Assert.Null(_excel.Cell(Book, "Results", "B4"));

        // With editing set, the write of M-0002 to B4 must fail. The failure message names the
        // cell, B4 stays empty and no move is raised, so a failed write does not advance the cell.
        _excel.Change(state => state["editing"] = true);
        _unit.Drop(MeasurementPath, DeviceFolder.SampleText(MeasurementPath).Replace("M-0001", "M-0002"));
        Assert.Contains("cell B4", await Wait.For(failed.Task));
        Assert.Null(_excel.Cell(Book, "Results", "B4"));
        Assert.Empty(moved);
    }

    [Fact]
    public async Task ViewModelShowsMeasurementAndLiveValues()
    {
        var keepAlive = new KeepAliveController(new KeepAliveManagerService(NullLogger<KeepAliveManagerService>.Instance));
        var communicator = new ExcelCommunicator();
        var viewModel = new MainPageViewModel(_baseUnit, keepAlive, communicator, new ExcelViewModel(keepAlive, communicator));
        // A concurrent queue, because PropertyChanged may be raised on a thread other than the
        // test's.
        var changed = new ConcurrentQueue<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Enqueue(e.PropertyName);
        await ConnectWithSensorAsync();
        Assert.Equal(("Rf", "R/F Sensor", "Ready"), (viewModel.ProbeKey, viewModel.ProbeName, viewModel.ProbeReadyStatus));
        Assert.Equal("SN20261", viewModel.DeviceSerial);

        _unit.Drop(MeasurementPath, DeviceFolder.SampleText(MeasurementPath));
        // The MeasurementStatus change is used as the signal that the whole measurement has been
        // applied.
        Wait.Until(() => changed.Contains(nameof(MainPageViewModel.MeasurementStatus)), 10000);
        Assert.Equal(("80.12", "kV"), (viewModel.TubeVoltageValue, viewModel.TubeVoltageUnit));
        Assert.Equal(("254.37", "uGy"), (viewModel.DoseValue, viewModel.DoseUnit));
        Assert.Equal(("102.5", "ms"), (viewModel.ExposureTimeValue, viewModel.ExposureTimeUnit));
        Assert.Equal(("Measurement completed", "Completed"), (viewModel.MeasurementStatus, viewModel.MeasurementType));
        // The sample measurement has no half-value-layer item, so that reading shows the
        // placeholder.
        Assert.Equal("---", viewModel.HalfValueLayerValue);

        _unit.Drop("async/measurement/livevalue.xml",
            "<?xml version=\"1.0\"?><LiveValue probeKey=\"Rf\" itemKey=\"DoseRate\"><Value>1.25</Value><Unit>mGy/s</Unit></LiveValue>");
        Wait.Until(() => viewModel.DoseRateValue == "1.25", 10000);
        Assert.Equal("mGy/s", viewModel.DoseRateUnit);
        // A live value updates only its own item; the tube voltage still holds the value from the
        // measurement.
        Assert.Equal("80.12", viewModel.TubeVoltageValue);

        // Reading the light sensor's label leaves no file behind.
        File.Delete("/tmp/light_sensor_unit.txt");
        _unit.Drop("async/measurement/livevalue.xml",
            "<?xml version=\"1.0\"?><LiveValue probeKey=\"Rf\" itemKey=\"Illuminance\"><Value>12</Value><Unit>lx</Unit></LiveValue>");
        Wait.Until(() => viewModel.LuminousValue == "12", 10000);
        // The label equals the live value's itemKey.
        Assert.Equal("Illuminance", viewModel.LuminousLabel);
        Assert.False(File.Exists("/tmp/light_sensor_unit.txt"));

        // The device strings shown last after a reset are the disconnected ones.
        var serials = new List<string>();
        // Subscribed only now, so serials records just the values raised during the reset. Each
        // one is kept, and only the final one is checked.
        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainPageViewModel.DeviceSerial)) serials.Add(viewModel.DeviceSerial); };
        viewModel.DeviceStatus.ResetDeviceInfo();
        Assert.Equal("Not Connected", serials.Last());
    }

    [Fact]
    public void SdkConnectionReadsFramesAndAsyncFilesAndCloses()
    {
        var connection = new MacSdkConnection();
        var received = new BlockingCollection<(string Name, byte[] Data)>();
        var events = new List<string>();
        connection.Opened += _ => events.Add("opened");
        connection.Closed += _ => events.Add("closed");
        connection.FileReceived += (name, data) => received.Add((name, data));

        connection.Open();
        Assert.True(connection.IsOpen);
        connection.WriteFile("request", new ZalroNixFrameBuilder().BuildReadFileFrame("/meta/BaseUnit/identity.xml"));

        // The read reply comes back through FileReceived under the generic async name rather than
        // the requested path.
        var frame = received.Take(new CancellationTokenSource(5000).Token);
        Assert.Equal("unknown_async_file.xml", frame.Name);
        // Bytes 4 and 5 of a frame hold the command id, high byte first.
        Assert.Equal((ushort)BuCommandIds.FileData, (ushort)(frame.Data[4] << 8 | frame.Data[5]));
        Assert.Contains("<metaInfo>", System.Text.Encoding.UTF8.GetString(frame.Data));

        // After HostReady, the dropped probe state arrives as frames. Their payloads, read from
        // offset 6 after the header, are joined because the XML may span several frames.
        connection.WriteFile("HostReady", new ZalroNixFrameBuilder().BuildHostReadyFrame());
        _unit.Drop(ProbeStatePath, DeviceFolder.SampleText(ProbeStatePath));
        var text = "";
        Wait.Until(() =>
        {
            while (received.TryTake(out var next))
                text += System.Text.Encoding.UTF8.GetString(next.Data[6..]);
            return text.Contains("<ProbeState key=\"Rf\" name=\"R/F Sensor\"");
        }, 5000);

        // A Close while the loop backs off after a failing handler still closes the connection.
        var failing = false;
        // This handler throws while failing is true. The BackgroundException handler clears the
        // flag, so the wait below ends once the connection has reported the exception.
        connection.FileReceived += (_, _) => { if (failing) throw new IOException("handler"); };
        connection.BackgroundException += (_, _) => failing = false;
        failing = true;
        connection.WriteFile("request", new ZalroNixFrameBuilder().BuildReadFileFrame("/meta/BaseUnit/identity.xml"));
        Wait.Until(() => !failing);

        connection.Close();
        Assert.False(connection.IsOpen);
        // Each event is expected exactly once, in order.
        Assert.Equal(new[] { "opened", "closed" }, events);
        // Reading from a closed connection throws instead of waiting out the timeout.
        Assert.Throws<InvalidOperationException>(() => connection.ReadFile("late", timeout: 100));
    }
}
