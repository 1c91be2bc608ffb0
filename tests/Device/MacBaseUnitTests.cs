/*
 * Runs MacBaseUnit over MacX2Commands against a DeviceFolder and checks the events it raises.
 * These cover initialization, sensors connecting and disconnecting, measurements, live values,
 * unplugging, a composite device, and a connection attempt with no unit present. Handlers are
 * attached before StartMonitoring or StartConnectionAsync so early events are caught, and finally
 * blocks dispose the base unit even when an assertion fails.
 */
using System.Collections.Concurrent;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.X2;

namespace X2ExcelExport.Tests.Device;

[Collection(StandInCollection.Name)]
public class MacBaseUnitTests
{
    private const string ProbeState = "async/probestate/probestate.xml";

    /// <summary>
    /// The probe status is an empty child element named after the status.
    /// </summary>
    private static string ProbeStateXml(string key, string status) =>
        $"<?xml version=\"1.0\"?><ProbeState key=\"{key}\" name=\"Probe {key}\" type=\"Intermittent\"><{status} /></ProbeState>";

    [Fact]
    public async Task MonitoringConnectsAndRoutesTheUnitsFiles()
    {
        // Created with its default files, so a measurement arrives without the test dropping one.
        using var unit = new DeviceFolder();
        using var commands = new MacX2Commands();
        var baseUnit = new MacBaseUnit(commands);
        var initialized = new TaskCompletionSource<MetaInfo>();
        var connected = new ConcurrentQueue<SensorState>();
        var disconnectedSensor = new TaskCompletionSource<SensorState>();
        var cleared = new TaskCompletionSource<bool>();
        var measurement = new TaskCompletionSource<Measurement>();
        var live = new TaskCompletionSource<LiveValue>();
        var unitGone = new TaskCompletionSource<bool>();
        baseUnit.DeviceInitialized += meta => initialized.TrySetResult(meta);
        baseUnit.SensorConnected += connected.Enqueue;
        baseUnit.SensorDisconnected += state => disconnectedSensor.TrySetResult(state);
        baseUnit.ClearLiveMeasurements += () => cleared.TrySetResult(true);
        baseUnit.MeasurementReceived += m => measurement.TrySetResult(m);
        baseUnit.LiveValueReceived += v => live.TrySetResult(v);
        baseUnit.DeviceDisconnected += () => unitGone.TrySetResult(true);
        try
        {
            baseUnit.StartMonitoring();

            var meta = await Wait.For(initialized.Task);
            // Identity is the same object that DeviceInitialized carried.
            Assert.Same(meta, baseUnit.Identity);
            Assert.True(baseUnit.IsInitialized);
            var received = await Wait.For(measurement.Task);
            Assert.Equal(("M-0001", MeasurementType.Completed), (received.Id, received.Type));
            Assert.Equal(4, received.Items.Count);
            // A queue, because SensorConnected may fire several times while the unit settles.
            Wait.Until(() => connected.Any(s => s.Key == "Rf" && s.Status == SensorStatus.Ready), 10000);
            Assert.Equal(("Rf", "R/F Sensor", true), (baseUnit.ActiveSensor.Key, baseUnit.ActiveSensor.Name, baseUnit.ActiveSensor.IsConnected));
            Assert.Same(baseUnit.ActiveSensor, Assert.Single(baseUnit.Sensors));

            // The layout is cached once the sensor connects, so it no longer needs the unit's file.
            await Task.Delay(3000);
            // With the unit's layout file deleted, the order can only come from the cache.
            File.Delete(Path.Combine(unit.Path, "layouts", "Rf", "All.xml"));
            Assert.Equal(new[] { "Kvp", "Dose", "DoseRate", "ExposureTime" }, await baseUnit.GetDeviceValueOrderAsync("Rf"));

            unit.Drop("async/measurement/livevalue.xml",
                "<?xml version=\"1.0\"?><LiveValue probeKey=\"Rf\" itemKey=\"DoseRate\"><Value>1.25</Value><Unit>mGy/s</Unit></LiveValue>");
            var value = await Wait.For(live.Task);
            Assert.Equal(("DoseRate", 1.25m), (value.ItemKey, value.Value.Value));

            // A Ready state for another probe while Rf is active is not reported as a connection.
            unit.Drop(ProbeState, ProbeStateXml("RfMas", "Ready"));
            await Task.Delay(2000);
            Assert.DoesNotContain(connected, s => s.Key == "RfMas");

            unit.Drop(ProbeState, ProbeStateXml("Rf", "Disconnected"));
            Assert.Equal("Rf", (await Wait.For(disconnectedSensor.Task)).Key);
            // A sensor disconnecting also clears live measurements and empties Sensors.
            await Wait.For(cleared.Task);
            Assert.Empty(baseUnit.Sensors);

            // Unplug is static and removes the unit, which raises DeviceDisconnected and clears
            // Identity.
            DeviceFolder.Unplug();
            await Wait.For(unitGone.Task);
            Wait.Until(() => baseUnit.Identity == null);
        }
        finally
        {
            baseUnit.Dispose();
            await commands.DisconnectAsync();
        }
    }

    [Fact]
    public async Task CompositeUnitAsksForReconnection()
    {
        using var unit = new DeviceFolder(withAsyncFiles: false);
        // The composite marker is dropped before monitoring starts.
        unit.Drop("composite", "");
        using var commands = new MacX2Commands();
        var baseUnit = new MacBaseUnit(commands);
        var composite = new TaskCompletionSource<CompositeDeviceEventArgs>();
        var connectedEvents = 0;
        baseUnit.CompositeDeviceNeedsReconnection += (_, e) => composite.TrySetResult(e);
        commands.DeviceConnected += () => Interlocked.Increment(ref connectedEvents);
        try
        {
            baseUnit.StartMonitoring();

            var args = await Wait.For(composite.Task);
            Assert.Equal("X2 Base Unit", args.DeviceName);
            Assert.Contains("reconnect", args.Message);
            // A composite unit asks for reconnection without the commands ever raising
            // DeviceConnected.
            Assert.Equal(0, connectedEvents);
        }
        finally
        {
            baseUnit.Dispose();
        }
    }

    [Fact]
    public async Task ConnectionWithoutAUnitFailsAndAUnitPluggedInLaterIsFound()
    {
        DeviceFolder.Unplug();
        using var commands = new MacX2Commands();
        var baseUnit = new MacBaseUnit(commands);
        var failed = 0;
        var initialized = new TaskCompletionSource<MetaInfo>();
        baseUnit.DeviceConnectionFailed += () => Interlocked.Increment(ref failed);
        baseUnit.DeviceInitialized += meta => initialized.TrySetResult(meta);
        try
        {
            // With no unit, the attempt returns false and raises DeviceConnectionFailed exactly
            // once.
            Assert.False(await baseUnit.StartConnectionAsync());
            Assert.Equal(1, failed);
            Assert.False(baseUnit.IsInitialized);

            using var unit = new DeviceFolder(withAsyncFiles: false);
            // No StartMonitoring call is made in this test; the unit created after the failed
            // attempt is still found and initialized.
            Assert.Equal("SN20261", (await Wait.For(initialized.Task)).Identities[0].SerialNumber);
        }
        finally
        {
            baseUnit.Dispose();
            await commands.DisconnectAsync();
        }
    }
}
