using System.ComponentModel;
using X2Sdk.Services;

namespace X2ExcelExport.Tests.X2Sdk;

public class DeviceServiceTests
{
    [Fact]
    public async Task InitializeAndDisconnectRaiseTheirEvents()
    {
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
        Assert.Equal(new[] { "connected", "status Connected", "disconnected User requested disconnection", "status Disconnected" }, log);
    }

    [Fact]
    public void ProbeStateAndMeasurementUpdateStateCountsAndNotifications()
    {
        var service = new X2DeviceService();
        var changed = new List<string?>();
        var errors = new List<string>();
        ((INotifyPropertyChanged)service).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        service.DeviceError += errors.Add;

        service.HandleProbeStateData("/probestate/probestate.xml", "<ProbeState />");
        Assert.Equal(1, service.ProbeStateChanges);
        Assert.Equal(("X2 Probe", "Ready"), (service.ProbeName, service.ProbeReadyStatus));
        Assert.NotEqual("Never", service.LastSensorDataTimeText);
        Assert.Contains(nameof(service.LastSensorDataTimeText), changed);

        service.HandleMeasurementData("/measurement/measurement.xml", "<Measurement />");
        service.HandleMeasurementData("/measurement/measurement.xml", "<Measurement />");
        Assert.Empty(errors);
        Assert.Equal(2, service.MeasurementCount);
        Assert.Equal(2, service.SensorDataCount);
        Assert.Equal("unknown", service.SensorData[0].SensorKey);
        Assert.True(service.HasValidSensorData);
        Assert.Equal(("Active", "Survey"), (service.MeasurementStatus, service.MeasurementType));
        Assert.Single(changed, nameof(service.MeasurementStatus));
    }
}
