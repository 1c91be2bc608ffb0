/*
 * Exercises MacX2Commands against a temporary device folder that is exposed through the C
 * environment variable X2_DEVICE_DIR. The tests cover connecting, reading metadata and files,
 * receiving async files dropped into the folder, disconnecting and reconnecting, and failing
 * cleanly when the metadata is broken or no unit is set. Events may fire on other threads, so they
 * are captured in concurrent collections and TaskCompletionSources. Every wait on them is bounded
 * by Wait.For or Wait.Until.
 */
using System.Collections.Concurrent;
using X2Sdk.Models;
using X2Sdk.X2;

namespace X2ExcelExport.Tests.Device;

/// <summary>
/// The device folder sets a process-wide environment variable, and this collection disables
/// parallelization, so these tests never overlap with others that touch it.
/// </summary>
[Collection(StandInCollection.Name)]
public class MacX2CommandsTests
{
    [Fact]
    public async Task ConnectReadsTheUnitAndReceivesItsAsyncFiles()
    {
        // Declared before the commands object, so it is disposed after it; disposing unsets
        // X2_DEVICE_DIR and deletes the temporary copy.
        using var unit = new DeviceFolder();
        using var commands = new MacX2Commands();
        // Records the order of the two connect events; a queue keeps arrival order even if the
        // events come from another thread.
        var order = new ConcurrentQueue<string>();
        // TrySetResult lets the event fire again without throwing.
        var initialized = new TaskCompletionSource<MetaInfo>();
        var files = new ConcurrentDictionary<string, string>();
        var disconnected = new TaskCompletionSource<string>();
        commands.DeviceConnected += () => order.Enqueue("connected");
        commands.DeviceInitialized += meta => { order.Enqueue("initialized"); initialized.TrySetResult(meta); };
        // Keyed by the device path, so a file sent twice keeps only its latest content.
        commands.AsyncSensorDataReceived += (name, xml) => files[name] = xml;
        commands.DeviceDisconnected += reason => disconnected.TrySetResult(reason);

        // Awaited from a UI thread, which is busy waiting for the call
        Assert.True(new UiThread().Run(commands.ConnectAsync, 30000));
        // Wait.For fails after 30 s by default and yields first, so the thread raising
        // DeviceInitialized can finish before the asserts run.
        var meta = await Wait.For(initialized.Task);

        // DeviceConnected must come strictly before DeviceInitialized.
        Assert.Equal(new[] { "connected", "initialized" }, order);
        Assert.Equal("SN20261", Assert.Single(meta.Identities).SerialNumber);
        Assert.Equal("1.4.2", Assert.Single(meta.Firmwares).VersionName);
        // DeviceMetaInfo is the same object that DeviceInitialized passed, not a copy.
        Assert.Same(meta, commands.DeviceMetaInfo);
        Assert.True(commands.IsConnected());

        var layout = await commands.ReadFileAsync("/layouts/Rf/All.xml");
        Assert.StartsWith("<?xml", layout);
        Assert.Contains("<Item>DoseRate</Item>", layout);
        // A path the unit does not have yields null rather than an exception.
        Assert.Null(await commands.ReadFileAsync("/layouts/Missing/All.xml"));

        // The async files copied from the sample arrive without being requested; polls for up to
        // 10 s.
        Wait.Until(() => files.ContainsKey("/measurement/measurement.xml") && files.ContainsKey("/probestate/probestate.xml"), 10000);
        Assert.Contains("probeKey=\"Rf\"", files["/measurement/measurement.xml"]);
        // The file is written under "async/", but it is reported as "/measurement/livevalue.xml",
        // without that prefix.
        unit.Drop("async/measurement/livevalue.xml",
            "<?xml version=\"1.0\"?><LiveValue probeKey=\"Rf\" itemKey=\"Kvp\"><Value>70.5</Value><Unit>kV</Unit></LiveValue>");
        Wait.Until(() => files.ContainsKey("/measurement/livevalue.xml"), 10000);
        Assert.Contains("<Value>70.5</Value>", files["/measurement/livevalue.xml"]);

        await commands.DisconnectAsync();
        // A user disconnect reports this fixed reason through DeviceDisconnected.
        Assert.Equal("User requested disconnect", await Wait.For(disconnected.Task));
        Assert.False(commands.IsConnected());

        // The same instance connects again after a disconnect.
        Assert.True(await commands.ConnectAsync());
        // Confirms that the first disconnect left the instance reusable.
        Assert.True(commands.IsConnected());
        await commands.DisconnectAsync();
    }

    [Fact]
    public async Task UnitWhoseMetadataCannotBeReadDoesNotConnect()
    {
        // The async files are left out so that only the connection attempt matters.
        using var unit = new DeviceFolder(withAsyncFiles: false);
        // Replaces identity.xml with truncated XML, so reading the metadata fails.
        unit.Drop("meta/BaseUnit/identity.xml", "<?xml version=\"1.0\"?><metaInfo><identity name=\"X2");
        using var commands = new MacX2Commands();
        var error = new TaskCompletionSource<string>();
        commands.DeviceError += message => error.TrySetResult(message);

        Assert.False(await commands.ConnectAsync());
        // The message shows that two attempts were made before ConnectAsync returned false.
        Assert.StartsWith("All 2 connection attempts failed", await Wait.For(error.Task));
        Assert.False(commands.IsConnected());
        // Disconnecting an instance that never connected completes without throwing.
        await commands.DisconnectAsync();
    }

    [Fact]
    public async Task FailedConnectReportsTheNativeErrorAndStatistics()
    {
        // Removes X2_DEVICE_DIR, so no unit can be found.
        DeviceFolder.Unplug();
        using var commands = new MacX2Commands();
        var error = new TaskCompletionSource<string>();
        commands.DeviceError += message => error.TrySetResult(message);
        // Clears counters that earlier calls in the same process may have left.
        commands.ResetNativeErrorStats();

        Assert.False(await commands.ConnectAsync());

        Assert.StartsWith("All 2 connection attempts failed", await Wait.For(error.Task));
        // GetLastError carries the native side's message.
        Assert.Contains("no X2 base unit present", commands.GetLastError());
        var (_, recoveries, isRecovering, info) = commands.GetNativeErrorStats();
        // After the two failed attempts, one recovery attempt is recorded and none is still
        // running.
        Assert.Equal((1, false), (recoveries, isRecovering));
        Assert.Contains("recovery attempts: 1", info);

        // Resetting brings recoveryAttempts back to zero.
        commands.ResetNativeErrorStats();
        Assert.Equal(0, commands.GetNativeErrorStats().recoveryAttempts);
    }
}
