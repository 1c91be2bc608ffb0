/*
 * Tests X2DeviceService: connect and disconnect events with a fixed name and version, and parsing
 * of probe-state and measurement XML from the sample unit into the service's properties, counters
 * and errors. A MainPageViewModel built over the same service is checked to show the same values.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging.Abstractions;
using priritia.Controllers;
using priritia.Services;
using priritia.ViewModels;
using X2Sdk.Services;

namespace X2ExcelExport.Tests.X2Sdk;

public class DeviceServiceTests
{
    [Fact]
    public async Task InitializeAndDisconnectRaiseTheirEvents()
    {
        // No device folder is set up; InitializeDeviceAsync still succeeds and returns no
        // metadata.
        var service = new X2DeviceService();
        var log = new List<string>();
        service.DeviceConnected += () => log.Add("connected");
        service.DeviceStatusChanged += s => log.Add("status " + s);
        service.DeviceDisconnected += r => log.Add("disconnected " + r);

        Assert.True(await service.InitializeDeviceAsync());
        Assert.True(service.IsX2Connected);
        Assert.Equal(("X2 Device", "1.0.0"), (service.DeviceName, service.DeviceVersion));
        Assert.Null(service.GetDeviceMetaInfo());

        await service.DisconnectDeviceAsync();
        Assert.False(service.IsX2Connected);
        // Each connection change is followed by a status event, in the order recorded here.
        Assert.Equal(new[] { "connected", "status Connected", "disconnected User requested disconnection", "status Disconnected" }, log);
    }

    [Fact]
    public void ProbeStateAndMeasurementsAreReadIntoStateAndCounts()
    {
        var service = new X2DeviceService();
        var keepAlive = new KeepAliveController(new KeepAliveManagerService(NullLogger<KeepAliveManagerService>.Instance));
        // Built only to check that the view model reflects the service's values after the
        // measurements.
        var viewModel = new MainPageViewModel(service, keepAlive, new ExcelCommunicator());
        var changed = new List<string?>();
        var errors = new List<string>();
        ((INotifyPropertyChanged)service).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        service.DeviceError += errors.Add;

        service.HandleProbeStateData("/probestate/probestate.xml", DeviceFolder.SampleText("async/probestate/probestate.xml"));
        Assert.Equal(1, service.ProbeStateChanges);
        Assert.Equal(("Rf", "R/F Sensor", "Intermittent", "Ready"), (service.ProbeKey, service.ProbeName, service.ProbeType, service.ProbeReadyStatus));
        // Probe data replaces the "Never" text and raises PropertyChanged for it.
        Assert.NotEqual("Never", service.LastSensorDataTimeText);
        Assert.Contains(nameof(service.LastSensorDataTimeText), changed);

        var xml = DeviceFolder.SampleText("async/measurement/measurement.xml");
        service.HandleMeasurementData("/measurement/measurement.xml", xml);
        Assert.Equal(("Measurement completed", "Completed"), (service.MeasurementStatus, service.MeasurementType));
        // A generic "Time" item placed before "ExposureTime" gives way to it.
        service.HandleMeasurementData("/measurement/measurement.xml", xml.Replace("type=\"Completed\"", "type=\"Progressed\"")
            .Replace("<Item key=\"ExposureTime\"", "<Item key=\"Time\" name=\"T\"><ScaledValue unit=\"s\"><Value digits=\"1\">9</Value></ScaledValue><UnscaledValue unit=\"s\" /></Item><Item key=\"ExposureTime\"")
            .Replace("<Item key=\"Dose\"", "<Item key=\"TF\" name=\"TF\"><ScaledValue unit=\"mm\"><Value digits=\"2\">2.5</Value></ScaledValue><UnscaledValue unit=\"mm\" /></Item><Item key=\"Dose\""));
        // Neither measurement, including the altered one, raised DeviceError.
        Assert.Empty(errors);
        Assert.Equal(2, service.MeasurementCount);
        Assert.Equal(2, service.SensorDataCount);
        // SensorData[0] comes from the first measurement and holds its 4 items.
        Assert.Equal(("M-0001", "Rf", 4), (service.SensorData[0].Id, service.SensorData[0].SensorKey, service.SensorData[0].Items.Count));
        Assert.True(service.HasValidSensorData);
        Assert.Equal(("Measuring...", "Progressed"), (service.MeasurementStatus, service.MeasurementType));
        // These values come from the second, "Progressed" measurement.
        Assert.Equal(("80.12", "kV"), (service.VoltageValue, service.VoltageUnit));
        Assert.Equal(("254.37", "uGy"), (service.DoseValue, service.DoseUnit));
        Assert.Equal(("102.5", "ms"), (service.ExposureTimeValue, service.ExposureTimeUnit));
        // No energy item is present, so value and unit stay empty strings.
        Assert.Equal(("", ""), (service.EnergyValue, service.EnergyUnit));
        // The page's view model shows the service's values.
        Assert.Equal(("80.12", "kV", "2.5", "mm"), (viewModel.VoltageValue, viewModel.VoltageUnit, viewModel.FiltrationValue, viewModel.FiltrationUnit));

        // A probe state without content still counts as a change, but keeps the previous probe key
        // and reports "Probe state error" through DeviceError.
        service.HandleProbeStateData("/probestate/probestate.xml", "<ProbeState />");
        Assert.Equal(2, service.ProbeStateChanges);
        Assert.Equal("Rf", service.ProbeKey);
        Assert.StartsWith("Probe state error", Assert.Single(errors));
    }
}
