using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace EltaVex.Processing
{
    /// <summary>
    /// Background processor for handling queued tasks and events not directly triggered by periodic cycles
    /// </summary>
    public class BackgroundProcessor : IDisposable
    {
        private readonly ILogger<BackgroundProcessor> _logger;
        private readonly ConcurrentQueue<ProcessingTask> _taskQueue;
        private CancellationTokenSource _cancellationTokenSource;
        private Thread _processingThread;
        private readonly ManualResetEventSlim _shutdownEvent;
        
        private volatile bool _isRunning;
        private volatile bool _disposed;
        private long _tasksProcessed;
        private long _tasksFailed;
        private DateTime _lastActivityTime;

        /// <summary>
        /// Event raised when a task is completed successfully
        /// </summary>
        public event EventHandler<ProcessingTaskCompletedEventArgs>? TaskCompleted;

        /// <summary>
        /// Event raised when a task processing error occurs
        /// </summary>
        public event EventHandler<ProcessingErrorEventArgs>? ProcessingError;

        // Thread safety for start and stop operations
        private readonly object _lockObject = new object();

        /// <summary>
        /// Gets whether the background processor is running
        /// </summary>
        public bool IsRunning => _isRunning && !_disposed;

        /// <summary>
        /// Gets the count of tasks processed
        /// </summary>
        public long TasksProcessed => _tasksProcessed;

        /// <summary>
        /// Gets the count of failed tasks
        /// </summary>
        public long TasksFailed => _tasksFailed;

        /// <summary>
        /// Gets the last activity timestamp
        /// </summary>
        public DateTime LastActivityTime => _lastActivityTime;

        /// <summary>
        /// Gets the current queue size
        /// </summary>
        public int QueueCount => _taskQueue.Count;

        public BackgroundProcessor(ILogger<BackgroundProcessor> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _taskQueue = new ConcurrentQueue<ProcessingTask>();
            _cancellationTokenSource = new CancellationTokenSource();
            _shutdownEvent = new ManualResetEventSlim(false);
            _processingThread = new Thread(ProcessingThreadMain)
            {
                Name = "EltaVex-BackgroundProcessor",
                IsBackground = true
            };
            _lastActivityTime = DateTime.UtcNow;
            
            _logger.LogInformation("BackgroundProcessor initialized");
        }

        /// <summary>
        /// Starts the background processor
        /// </summary>
        public void Start()
        {
            // Start and Stop share this lock, so the running flag and the thread start change
            // together.
            lock (_lockObject)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(BackgroundProcessor));
                
                // A second Start while running returns here, which matters because a Thread object
                // can be started only once.
                if (_isRunning)
                    return;

                // After a Stop the thread has run and the token is cancelled, so both are made anew.
                if (_processingThread.ThreadState != ThreadState.Unstarted)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                    _shutdownEvent.Reset();
                    _processingThread = new Thread(ProcessingThreadMain)
                    {
                        Name = "EltaVex-BackgroundProcessor",
                        IsBackground = true
                    };
                }

                // The flag is set before the thread starts, so the worker loop sees it true on its
                // first check.
                _isRunning = true;
                _processingThread.Start();
                
                _logger.LogInformation("BackgroundProcessor started");
            }
        }

        /// <summary>
        /// Stops the background processor gracefully
        /// </summary>
        /// <param name="timeout">Maximum time to wait for shutdown</param>
        public void Stop(TimeSpan timeout = default)
        {
            // Both an omitted argument and an explicit TimeSpan.Zero arrive as default, and both
            // become a five-second wait.
            if (timeout == default)
                timeout = TimeSpan.FromSeconds(5);

            lock (_lockObject)
            {
                if (!_isRunning || _disposed)
                    return;

                _logger.LogInformation("Stopping BackgroundProcessor...");
                // Clearing the flag first makes EnqueueTask reject new work while the worker
                // drains out.
                _isRunning = false;

                // Signal cancellation
                _cancellationTokenSource.Cancel();

                // Wait for processing thread to finish
                if (!_shutdownEvent.Wait(timeout))
                {
                    // On timeout the worker thread may still be running; Stop returns anyway and
                    // only logs.
                    _logger.LogWarning("BackgroundProcessor shutdown timeout exceeded");
                }

                _logger.LogInformation("BackgroundProcessor stopped. Tasks processed: {TasksProcessed}, Failed: {TasksFailed}", 
                    _tasksProcessed, _tasksFailed);
            }
        }

        /// <summary>
        /// Enqueues a task for background processing
        /// </summary>
        /// <param name="task">The task to process</param>
        /// <returns>True if task was enqueued successfully</returns>
        public bool EnqueueTask(ProcessingTask task)
        {
            // These flags are read without the lock, so a task can still be accepted just as Stop
            // runs.
            if (_disposed || !_isRunning)
            {
                _logger.LogWarning("Cannot enqueue task - processor is not running");
                return false;
            }

            if (task == null)
            {
                _logger.LogWarning("Cannot enqueue null task");
                return false;
            }

            // Prevent memory leaks by limiting queue size
            if (_taskQueue.Count > 10000)
            {
                _logger.LogWarning("Task queue is full (10000+ items), dropping task");
                return false;
            }

            _taskQueue.Enqueue(task);
            _logger.LogDebug("Task enqueued: {TaskType} - Queue size: {QueueSize}", 
                task.TaskType, _taskQueue.Count);
            
            return true;
        }

        /// <summary>
        /// Main processing thread method
        /// </summary>
        private void ProcessingThreadMain()
        {
            _logger.LogInformation("Processing thread started");

            try
            {
                // Tasks still queued when this loop exits are never run and stay in the queue.
                while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        if (_taskQueue.TryDequeue(out var task))
                        {
                            ProcessTask(task);
                        }
                        else
                        {
                            // A short sleep when the queue is empty keeps the loop from spinning
                            // the CPU, at the cost of up to about 10 ms delay per new task.
                            Thread.Sleep(10);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Unexpected error in processing thread main loop");
                        // ProcessTask catches its own exceptions, so this counts failures in the
                        // loop itself or in event handlers' rethrows, not task failures.
                        Interlocked.Increment(ref _tasksFailed);
                        
                        // Don't break the loop on single task failure
                        Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                _logger.LogInformation("Processing thread ending");
                // Set in finally so Stop's wait ends even if the loop exits through an exception.
                _shutdownEvent.Set();
            }
        }

        /// <summary>
        /// Processes a single task
        /// </summary>
        private void ProcessTask(ProcessingTask task)
        {
            var startTime = DateTime.UtcNow;
            Exception? error = null;

            try
            {
                _logger.LogDebug("Processing task: {TaskType} - {TaskId}", task.TaskType, task.TaskId);
                
                // The processor's own token is passed, so Stop cancels any running task that
                // observes it.
                task.Execute(_cancellationTokenSource.Token);
                
                Interlocked.Increment(ref _tasksProcessed);
                _lastActivityTime = DateTime.UtcNow;

                var duration = DateTime.UtcNow - startTime;
                _logger.LogDebug("Task completed: {TaskType} - {TaskId} in {Duration}ms", 
                    task.TaskType, task.TaskId, duration.TotalMilliseconds);

                // Handlers run on the worker thread; an exception from one is logged, and the task
                // still counts as processed only.
                try
                {
                    TaskCompleted?.Invoke(this, new ProcessingTaskCompletedEventArgs(task, duration));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "TaskCompleted handler failed: {TaskType} - {TaskId}", task.TaskType, task.TaskId);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled task is counted as neither processed nor failed.
                _logger.LogDebug("Task cancelled: {TaskType} - {TaskId}", task.TaskType, task.TaskId);
            }
            catch (Exception ex)
            {
                error = ex;
                Interlocked.Increment(ref _tasksFailed);
                _logger.LogError(ex, "Task failed: {TaskType} - {TaskId}", task.TaskType, task.TaskId);

                ProcessingError?.Invoke(this, new ProcessingErrorEventArgs(task, ex));
            }
        }

        /// <summary>
        /// Disposes the background processor
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Stop runs before the token source and event are disposed because it still uses both.
            Stop();
            
            _cancellationTokenSource?.Dispose();
            _shutdownEvent?.Dispose();
            
            _disposed = true;
            
            _logger.LogInformation("BackgroundProcessor disposed");
        }
    }

    /// <summary>
    /// Base class for background processing tasks
    /// </summary>
    public abstract class ProcessingTask
    {
        /// <summary>
        /// Unique identifier for this task instance
        /// </summary>
        public string TaskId { get; }

        /// <summary>
        /// Type identifier for this task
        /// </summary>
        public string TaskType { get; }

        /// <summary>
        /// When this task was created
        /// </summary>
        public DateTime CreatedAt { get; }

        /// <summary>
        /// Priority level
        /// </summary>
        public int Priority { get; set; } = 0;

        protected ProcessingTask(string taskType)
        {
            // The first 8 hex digits of a GUID give 32 random bits, so IDs are short but not
            // guaranteed unique.
            TaskId = Guid.NewGuid().ToString("N")[..8]; // Short ID
            TaskType = taskType ?? throw new ArgumentNullException(nameof(taskType));
            CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Executes the processing task
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for graceful shutdown</param>
        public abstract void Execute(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Arguments for task completion events
    /// </summary>
    public class ProcessingTaskCompletedEventArgs : EventArgs
    {
        public ProcessingTask Task { get; }
        public TimeSpan Duration { get; }

        public ProcessingTaskCompletedEventArgs(ProcessingTask task, TimeSpan duration)
        {
            Task = task;
            Duration = duration;
        }
    }

    /// <summary>
    /// Arguments for processing error events
    /// </summary>
    public class ProcessingErrorEventArgs : EventArgs
    {
        public ProcessingTask Task { get; }
        public Exception Exception { get; }

        public ProcessingErrorEventArgs(ProcessingTask task, Exception exception)
        {
            Task = task;
            Exception = exception;
        }
    }
}
