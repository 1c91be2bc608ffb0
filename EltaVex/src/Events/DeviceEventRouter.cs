using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace EltaVex.Events;

/// <summary>
/// Thread-safe event router for device events with multi-threading support
/// </summary>
public class DeviceEventRouter : IDisposable
{
    private readonly ILogger<DeviceEventRouter> _logger;
    /// <summary>
    /// Keyed by the exact runtime type, so a handler subscribed for a base event type never
    /// receives derived events.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ConcurrentBag<HandlerReference>> _subscribers;
    private readonly ConcurrentQueue<EventItem> _eventQueue;
    /// <summary>
    /// Created once in the constructor; a Thread cannot be restarted, so a stopped router cannot be
    /// started again.
    /// </summary>
    private readonly Thread _dispatchThread;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly object _lockObject = new();
    private readonly ManualResetEventSlim _shutdownEvent;
    private volatile bool _isRunning;
    private volatile bool _disposed;

    // Statistics
    private long _eventsPublished;
    private long _eventsDispatched;
    private long _eventsFailed;
    private long _subscribersCleaned;

    /// <summary>
    /// False after Stop or Dispose even though the object may still accept subscriptions.
    /// </summary>
    public bool IsRunning => _isRunning && !_disposed;
    public long EventsPublished => _eventsPublished;
    public long EventsDispatched => _eventsDispatched;
    public long EventsFailed => _eventsFailed;
    public int QueueCount => _eventQueue.Count;

    public DeviceEventRouter(ILogger<DeviceEventRouter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _subscribers = new ConcurrentDictionary<Type, ConcurrentBag<HandlerReference>>();
        _eventQueue = new ConcurrentQueue<EventItem>();
        _cancellationTokenSource = new CancellationTokenSource();
        _shutdownEvent = new ManualResetEventSlim(false);
        
        // Create dedicated dispatch thread
        _dispatchThread = new Thread(DispatchThreadMain)
        {
            Name = "EltaVex-EventRouter",
            IsBackground = true
        };

        _logger.LogInformation("DeviceEventRouter initialized");
    }

    /// <summary>
    /// Start the event router
    /// </summary>
    public void Start()
    {
        // Start and Stop share this lock so a start cannot interleave with a stop.
        lock (_lockObject)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DeviceEventRouter));

            if (_isRunning)
                return;

            _isRunning = true;
            try
            {
                _dispatchThread.Start();
            }
            catch (ThreadStateException)
            {
                // The thread already ran, which happens when Start is called after Stop.
                _isRunning = false;
                throw;
            }
            
            _logger.LogInformation("DeviceEventRouter started");
        }
    }

    /// <summary>
    /// Stop the event router
    /// </summary>
    /// <param name="timeout">Maximum time to wait for shutdown</param>
    public void Stop(TimeSpan timeout = default)
    {
        // A zero timeout is treated the same as no timeout and becomes five seconds.
        if (timeout == default)
            timeout = TimeSpan.FromSeconds(5);

        lock (_lockObject)
        {
            // Stopping an unstarted router returns immediately, so Dispose never waits on a thread
            // that was never started.
            if (!_isRunning || _disposed)
                return;

            _logger.LogInformation("Stopping DeviceEventRouter...");

            _isRunning = false;
            // Cancelling ends the dispatch loop after its current event or its 10 ms sleep; events
            // still queued are not dispatched.
            _cancellationTokenSource.Cancel();

            // Wait for dispatch thread to finish
            if (!_shutdownEvent.Wait(timeout))
            {
                _logger.LogWarning("DeviceEventRouter shutdown timeout exceeded");
            }

            _logger.LogInformation("DeviceEventRouter stopped. Events published: {Published}, Dispatched: {Dispatched}, Failed: {Failed}", 
                _eventsPublished, _eventsDispatched, _eventsFailed);
        }
    }

    /// <summary>
    /// Subscribe to device events with thread-safe operations
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="handler">Event handler</param>
    public void Subscribe<T>(Action<T> handler) where T : DeviceEvent
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DeviceEventRouter));

        if (handler == null)
            throw new ArgumentNullException(nameof(handler));

        var eventType = typeof(T);
        // Cleanup and Unsubscribe replace a bag under the same lock, so no addition is lost.
        lock (_subscribers)
        {
            var subscribers = _subscribers.GetOrAdd(eventType, _ => new ConcurrentBag<HandlerReference>());

            // Weak reference to the handler's target, so the subscription lasts as long as the subscriber
            subscribers.Add(new HandlerReference(handler));
        }

        _logger.LogDebug("Subscribed to event type: {EventType} - Total subscribers: {SubscriberCount}", 
            eventType.Name, GetSubscriberCount(eventType));
    }

    /// <summary>
    /// Unsubscribe from device events
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="handler">Event handler</param>
    public void Unsubscribe<T>(Action<T> handler) where T : DeviceEvent
    {
        if (_disposed || handler == null)
            return;

        var eventType = typeof(T);
        lock (_subscribers)
        {
            if (_subscribers.TryGetValue(eventType, out var subscribers))
            {
                // Replace with the references to other handlers only
                var remaining = new ConcurrentBag<HandlerReference>(subscribers.Where(wr => !wr.Matches(handler)));
                _subscribers.TryUpdate(eventType, remaining, subscribers);
                _logger.LogDebug("Unsubscribed from event type: {EventType}", eventType.Name);
            }
        }
    }

    /// <summary>
    /// Publish a device event to all subscribers
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="eventData">Event data</param>
    /// <param name="priority">Event priority</param>
    public void PublishEvent<T>(T eventData, EventPriority priority = EventPriority.Normal) where T : DeviceEvent
    {
        if (_disposed)
        {
            _logger.LogWarning("Cannot publish event - router is disposed");
            return;
        }

        if (eventData == null)
        {
            _logger.LogWarning("Cannot publish null event");
            return;
        }

        // Prevent event queue overflow
        if (_eventQueue.Count > 10000)
        {
            _logger.LogWarning("Event queue is full (10000+ items), dropping event: {EventType}", typeof(T).Name);
            return;
        }

        // Priority is stored but the queue is plain FIFO, so a Critical event waits behind every
        // earlier event.
        var eventItem = new EventItem(eventData, priority);
        _eventQueue.Enqueue(eventItem);
        Interlocked.Increment(ref _eventsPublished);

        _logger.LogDebug("Event published: {EventType} with priority {Priority} - Queue size: {QueueSize}", 
            typeof(T).Name, priority, _eventQueue.Count);
    }

    /// <summary>
    /// Main thread for event dispatch
    /// </summary>
    private void DispatchThreadMain()
    {
        _logger.LogInformation("Event dispatch thread started");

        try
        {
            // Either flag ends the loop; Stop clears both.
            while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // Process events in queue order
                    if (_eventQueue.TryDequeue(out var eventItem))
                    {
                        DispatchEvent(eventItem);
                    }
                    else
                    {
                        // No events available, sleep briefly to avoid busy waiting
                        Thread.Sleep(10);
                    }

                    // Periodic cleanup of dead references
                    if (_eventsDispatched % 100 == 0)
                    {
                        CleanupDeadReferences();
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything escaping one iteration so the thread keeps running;
                    // failures here count as failed events.
                    _logger.LogError(ex, "Unexpected error in event dispatch thread");
                    Interlocked.Increment(ref _eventsFailed);
                    
                    // Brief pause to prevent tight error loop
                    Thread.Sleep(100);
                }
            }
        }
        finally
        {
            _logger.LogInformation("Event dispatch thread ending");
            _shutdownEvent.Set();
        }
    }

    /// <summary>
    /// Dispatch an event to all subscribers
    /// </summary>
    private void DispatchEvent(EventItem eventItem)
    {
        // Uses the runtime type, matching the exact type used as key in Subscribe.
        var eventType = eventItem.EventData.GetType();
        
        try
        {
            if (_subscribers.TryGetValue(eventType, out var subscribers))
            {
                var dispatchedCount = 0;
                var failedCount = 0;

                foreach (var weakRef in subscribers)
                {
                    // A handler whose target was collected is skipped without being counted as a
                    // failure.
                    if (weakRef.GetHandler() is Delegate handler)
                    {
                        try
                        {
                            // DynamicInvoke wraps a handler's exception in
                            // TargetInvocationException, which is what gets logged.
                            handler.DynamicInvoke(eventItem.EventData);
                            dispatchedCount++;
                        }
                        catch (Exception ex)
                        {
                            failedCount++;
                            _logger.LogWarning(ex, "Error dispatching event {EventType} to subscriber", eventType.Name);
                        }
                    }
                }


                _logger.LogDebug("Event dispatched: {EventType} to {DispatchedCount} subscribers ({FailedCount} failed)", 
                    eventType.Name, dispatchedCount, failedCount);

                if (failedCount > 0)
                {
                    Interlocked.Add(ref _eventsFailed, failedCount);
                }
            }

            // Counted once per event, whether or not any subscriber existed or succeeded.
            Interlocked.Increment(ref _eventsDispatched);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _eventsFailed);
            _logger.LogError(ex, "Error dispatching event: {EventType}", eventType.Name);
        }
    }

    /// <summary>
    /// Cleanup dead weak references
    /// </summary>
    private void CleanupDeadReferences()
    {
        try
        {
            var cleanupCount = 0;
            
            // Iterates a snapshot so Subscribe can add keys while cleanup runs.
            foreach (var kvp in _subscribers.ToList())
            {
                var eventType = kvp.Key;
                var subscribers = kvp.Value;
                var aliveRefs = new ConcurrentBag<HandlerReference>();

                // Subscribe waits, so nothing is added to the bag between its copy and its replacement
                lock (_subscribers)
                {
                    foreach (var weakRef in subscribers)
                    {
                        if (weakRef.IsAlive)
                            aliveRefs.Add(weakRef);
                        else
                            cleanupCount++;
                    }

                    // Replace with the alive references only
                    _subscribers.TryUpdate(eventType, aliveRefs, subscribers);
                }
            }

            if (cleanupCount > 0)
            {
                Interlocked.Add(ref _subscribersCleaned, cleanupCount);
                _logger.LogDebug("Cleaned up {CleanedCount} dead subscriber references", cleanupCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during subscriber cleanup");
        }
    }

    /// <summary>
    /// Get subscriber count for an event type
    /// </summary>
    private int GetSubscriberCount(Type eventType)
    {
        if (_subscribers.TryGetValue(eventType, out var subscribers))
        {
            // Counts only handlers not yet collected.
            return subscribers.Count(wr => wr.IsAlive);
        }
        return 0;
    }

    /// <summary>
    /// Get event router statistics
    /// </summary>
    public EventRouterStats GetStats()
    {
        var subscriberCounts = new Dictionary<string, int>();
        
        foreach (var kvp in _subscribers)
        {
            subscriberCounts[kvp.Key.Name] = GetSubscriberCount(kvp.Key);
        }

        return new EventRouterStats
        {
            EventsPublished = _eventsPublished,
            EventsDispatched = _eventsDispatched,
            EventsFailed = _eventsFailed,
            SubscribersCleaned = _subscribersCleaned,
            QueueCount = _eventQueue.Count,
            SubscriberCounts = subscriberCounts
        };
    }

    /// <summary>
    /// Dispose the event router
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Stop runs before disposal so the dispatch thread has finished using the shutdown event
        // and token.
        Stop();

        _cancellationTokenSource?.Dispose();
        _shutdownEvent?.Dispose();
        _disposed = true;

        _logger.LogInformation("DeviceEventRouter disposed");
    }
}

/// <summary>
/// Base class for device events
/// </summary>
public abstract class DeviceEvent
{
    public DateTime Timestamp { get; }
    public string EventId { get; }

    protected DeviceEvent()
    {
        Timestamp = DateTime.UtcNow;
        // The first 8 hex digits of a random GUID, short for logs but not guaranteed unique.
        EventId = Guid.NewGuid().ToString("N")[..8];
    }
}

/// <summary>
/// Event item with priority for queuing
/// </summary>
internal class EventItem
{
    public DeviceEvent EventData { get; }
    public EventPriority Priority { get; }
    public DateTime EnqueuedAt { get; }

    public EventItem(DeviceEvent eventData, EventPriority priority)
    {
        EventData = eventData;
        Priority = priority;
        EnqueuedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// A handler held through a weak reference to its target, with its method held strongly: the
/// delegate passed to Subscribe is usually referenced by nothing else. A static handler has no
/// target and is held strongly.
/// </summary>
internal sealed class HandlerReference : WeakReference
{
    private readonly Delegate? _staticHandler;
    private readonly Type _delegateType;
    private readonly MethodInfo _method;

    public HandlerReference(Delegate handler) : base(handler.Target ?? handler)
    {
        _staticHandler = handler.Target == null ? handler : null;
        _delegateType = handler.GetType();
        _method = handler.Method;
    }

    public bool Matches(Delegate handler) => Equals(Target, handler.Target ?? handler) && handler.Method == _method;

    public Delegate? GetHandler() =>
        _staticHandler ?? (Target is { } target ? Delegate.CreateDelegate(_delegateType, target, _method) : null);
}

/// <summary>
/// Event priority levels
/// </summary>
public enum EventPriority
{
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3
}

/// <summary>
/// Event router statistics
/// </summary>
public class EventRouterStats
{
    public long EventsPublished { get; set; }
    public long EventsDispatched { get; set; }
    public long EventsFailed { get; set; }
    public long SubscribersCleaned { get; set; }
    public int QueueCount { get; set; }
    public Dictionary<string, int> SubscriberCounts { get; set; } = new();
    /// <summary>
    /// Percentage, e.g. 200 published and 150 dispatched gives 75; a dispatched event still counts
    /// as success when its handlers failed.
    /// </summary>
    public double SuccessRate => EventsPublished > 0 ? (double)EventsDispatched / EventsPublished * 100 : 0;
}

/// <summary>
/// Device connected event
/// </summary>
public class DeviceConnectedEvent : DeviceEvent
{
    public string DeviceId { get; }
    public string DeviceType { get; }

    public DeviceConnectedEvent(string deviceId, string deviceType)
    {
        DeviceId = deviceId;
        DeviceType = deviceType;
    }
}

/// <summary>
/// Device disconnected event
/// </summary>
public class DeviceDisconnectedEvent : DeviceEvent
{
    public string DeviceId { get; }
    public string Reason { get; }

    public DeviceDisconnectedEvent(string deviceId, string reason)
    {
        DeviceId = deviceId;
        Reason = reason;
    }
}

/// <summary>
/// Measurement received event
/// </summary>
public class MeasurementReceivedEvent : DeviceEvent
{
    public string DeviceId { get; }
    public object MeasurementData { get; }

    public MeasurementReceivedEvent(string deviceId, object measurementData)
    {
        DeviceId = deviceId;
        MeasurementData = measurementData;
    }
}

/// <summary>
/// Device error event
/// </summary>
public class DeviceErrorEvent : DeviceEvent
{
    public string DeviceId { get; }
    public Exception Exception { get; }
    public string OperationName { get; }

    public DeviceErrorEvent(string deviceId, Exception exception, string operationName)
    {
        DeviceId = deviceId;
        Exception = exception;
        OperationName = operationName;
    }
}

/// <summary>
/// File processed event
/// </summary>
public class FileProcessedEvent : DeviceEvent
{
    public string FilePath { get; }
    public string DeviceId { get; }
    public object ProcessedData { get; }

    public FileProcessedEvent(string filePath, string deviceId, object processedData)
    {
        FilePath = filePath;
        DeviceId = deviceId;
        ProcessedData = processedData;
    }
}
