/*
 * Tests DeviceEventRouter: subscription by exact event type, dispatch after Start, the published,
 * dispatched and failed counters and stats, isolation of failing handlers, and the lifecycle of
 * Start, Stop and Dispose. Delivery is asynchronous, so each test polls EventsDispatched before
 * asserting. The GC.KeepAlive calls keep the handler delegates reachable until the end of the
 * test.
 */
using EltaVex.Events;
using Microsoft.Extensions.Logging.Abstractions;

namespace X2ExcelExport.Tests.EltaVex;

public class EventRouterTests : IDisposable
{
    /// <summary>
    /// A new router per test, disposed through IDisposable after each one.
    /// </summary>
    private readonly DeviceEventRouter _router = new(NullLogger<DeviceEventRouter>.Instance);

    public void Dispose() => _router.Dispose();

    [Fact]
    public void PublishedEventsReachHandlersOfTheirExactType()
    {
        var connected = new List<DeviceConnectedEvent>();
        var baseEvents = new List<DeviceEvent>();
        var removed = new List<DeviceDisconnectedEvent>();
        Action<DeviceConnectedEvent> onConnected = e => connected.Add(e);
        Action<DeviceEvent> onAny = e => baseEvents.Add(e);
        Action<DeviceDisconnectedEvent> onRemoved = e => removed.Add(e);
        _router.Subscribe(onConnected);
        _router.Subscribe(onAny);
        _router.Subscribe(onRemoved);
        // Handlers subscribed before Start still receive the events published afterwards.
        _router.Start();

        _router.PublishEvent(new DeviceConnectedEvent("SN1", "BaseUnit"));
        _router.PublishEvent(new DeviceDisconnectedEvent("SN1", "unplugged"), EventPriority.High);
        // EventsDispatched counts events, not handler calls; two events means both have been
        // handled.
        Wait.Until(() => _router.EventsDispatched == 2);

        Assert.Equal("SN1", Assert.Single(connected).DeviceId);
        Assert.Equal("unplugged", Assert.Single(removed).Reason);
        // A handler for the base DeviceEvent receives nothing, because routing matches the exact
        // runtime type only.
        Assert.Empty(baseEvents);
        var stats = _router.GetStats();
        Assert.Equal(2, stats.EventsPublished);
        // SuccessRate is a percentage, so all events succeeding gives 100.
        Assert.Equal(100, stats.SuccessRate);
        // SubscriberCounts is keyed by the event type's name.
        Assert.Equal(1, stats.SubscriberCounts[nameof(DeviceConnectedEvent)]);
        GC.KeepAlive(onConnected);
        GC.KeepAlive(onAny);
        GC.KeepAlive(onRemoved);
    }

    [Fact]
    public void FailingHandlerIsCountedOthersStillRunAndUnsubscribedHandlersStop()
    {
        var received = 0;
        // Subscribed first, so the test shows that its exception does not stop the later handler.
        Action<MeasurementReceivedEvent> failing = _ => throw new InvalidOperationException("handler");
        Action<MeasurementReceivedEvent> counting = _ => Interlocked.Increment(ref received);
        _router.Subscribe(failing);
        _router.Subscribe(counting);
        _router.Start();

        _router.PublishEvent(new MeasurementReceivedEvent("SN1", "data"));
        Wait.Until(() => _router.EventsDispatched == 1);

        Assert.Equal(1, received);
        // The event still counts as dispatched; the handler failure is counted separately, in
        // EventsFailed.
        Assert.Equal(1, _router.EventsFailed);

        _router.Unsubscribe(failing);
        _router.PublishEvent(new MeasurementReceivedEvent("SN1", "data"));
        Wait.Until(() => _router.EventsDispatched == 2);
        // Once the failing handler is removed, received rises to 2 while EventsFailed stays at 1.
        Assert.Equal((2, 1L), (received, _router.EventsFailed));
        GC.KeepAlive(failing);
        GC.KeepAlive(counting);
    }

    [Fact]
    public void InlineHandlersSubscribedWhileTheRouterRunsAllKeepReceiving()
    {
        var received = 0;
        _router.Start();
        // The 3000 lambdas are referenced only by the router; the forced collection checks that
        // the subscriptions survive it.
        for (var i = 0; i < 3000; i++)
            _router.Subscribe<DeviceConnectedEvent>(_ => Interlocked.Increment(ref received));
        GC.Collect();
        GC.WaitForPendingFinalizers();

        _router.PublishEvent(new DeviceConnectedEvent("SN1", "BaseUnit"));
        Wait.Until(() => _router.EventsDispatched == 1);
        // One event reaches every handler exactly once.
        Assert.Equal(3000, received);
    }

    [Fact]
    public void StoppedRouterCannotStartAgainAndDisposedRouterRefusesSubscriptions()
    {
        _router.Start();
        Assert.True(_router.IsRunning);

        _router.Stop();
        Assert.False(_router.IsRunning);
        // A stopped router cannot be restarted; Start throws ThreadStateException.
        Assert.Throws<ThreadStateException>(() => _router.Start());

        _router.Dispose();
        Assert.Throws<ObjectDisposedException>(() => _router.Subscribe<DeviceConnectedEvent>(_ => { }));
        _router.PublishEvent(new DeviceConnectedEvent("SN1", "BaseUnit"));
        // Publishing to a disposed router is silently ignored and not counted.
        Assert.Equal(0, _router.EventsPublished);
    }
}
