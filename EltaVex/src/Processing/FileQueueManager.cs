using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace EltaVex.Processing
{
    /// <summary>
    /// Manages file processing queue with priority support (High/Low)
    /// </summary>
    public class FileQueueManager : IDisposable
    {
        private readonly ILogger<FileQueueManager> _logger;
        private readonly ConcurrentDictionary<FileProcessingPriority, ConcurrentQueue<FileProcessingItem>> _priorityQueues;
        private readonly BackgroundProcessor _backgroundProcessor;
        private volatile bool _disposed;
        private long _totalFilesEnqueued;
        private long _totalFilesProcessed;
        private long _totalFilesFailed;

        private readonly object _lockObject = new object();

        /// <summary>
        /// Event raised when a file is successfully processed
        /// </summary>
        public event EventHandler<FileProcessedEventArgs>? FileProcessed;

        /// <summary>
        /// Event raised when a file processing error occurs
        /// </summary>
        public event EventHandler<FileProcessingErrorEventArgs>? FileProcessingError;

        /// <summary>
        /// Gets the total number of files that have been enqueued
        /// </summary>
        public long TotalFilesEnqueued => _totalFilesEnqueued;

        /// <summary>
        /// Gets the total number of files that have been processed
        /// </summary>
        public long TotalFilesProcessed => _totalFilesProcessed;

        /// <summary>
        /// Gets the total number of files that failed processing
        /// </summary>
        public long TotalFilesFailed => _totalFilesFailed;

        /// <summary>
        /// Gets the current total queue count across all priorities
        /// </summary>
        public int TotalQueueCount => 
            _priorityQueues.Values.Sum(q => q.Count);

        public FileQueueManager(ILogger<FileQueueManager> logger, BackgroundProcessor backgroundProcessor)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _backgroundProcessor = backgroundProcessor ?? throw new ArgumentNullException(nameof(backgroundProcessor));
            _priorityQueues = new ConcurrentDictionary<FileProcessingPriority, ConcurrentQueue<FileProcessingItem>>();

            // Initialize priority queues
            foreach (FileProcessingPriority priority in Enum.GetValues<FileProcessingPriority>())
            {
                // One queue per enum value, so indexing by any defined priority never misses.
                _priorityQueues[priority] = new ConcurrentQueue<FileProcessingItem>();
            }

            _logger.LogInformation("FileQueueManager initialized with {PriorityLevels} priority levels", 
                _priorityQueues.Count);
        }

        /// <summary>
        /// Enqueues a file for processing
        /// </summary>
        /// <param name="filePath">The file path to process</param>
        /// <param name="priority">The processing priority (High or Low)</param>
        /// <param name="processor">The function to process the file</param>
        /// <param name="context">Optional context data for the file</param>
        /// <returns>True if file was enqueued successfully</returns>
        public bool EnqueueFile(string filePath, FileProcessingPriority priority, 
            Func<string, CancellationToken, object?> processor, object? context = null)
        {
            if (_disposed)
            {
                _logger.LogWarning("Cannot enqueue file - manager is disposed");
                return false;
            }

            if (string.IsNullOrEmpty(filePath))
            {
                _logger.LogWarning("Cannot enqueue file with empty path");
                return false;
            }

            if (processor == null)
            {
                _logger.LogWarning("Cannot enqueue file without processor");
                return false;
            }

            // Prevent memory leaks by limiting queue size
            if (TotalQueueCount > 5000)
            {
                _logger.LogWarning("File queue is full (5000+ items), dropping file: {FilePath}", filePath);
                return false;
            }

            var item = new FileProcessingItem(filePath, priority, processor, context);
            var queue = _priorityQueues[priority];
            // The item waits in its priority queue until the task handed to the background
            // processor takes it; execution follows that processor's FIFO order, not priority.
            queue.Enqueue(item);
            
            // The counter rises even if the background processor rejects the task below, whose
            // return value is ignored.
            Interlocked.Increment(ref _totalFilesEnqueued);
            
            _logger.LogDebug("File enqueued: {FilePath} with priority {Priority} - Queue size: {QueueSize}", 
                filePath, priority, queue.Count);

            // Create and enqueue a background task for this file processing
            var task = new FileProcessingTask(this, item);
            _backgroundProcessor.EnqueueTask(task);

            return true;
        }

        /// <summary>
        /// Enqueues a file for processing using an action-based processor
        /// </summary>
        /// <param name="filePath">The file path to process</param>
        /// <param name="priority">The processing priority (High or Low)</param>
        /// <param name="processor">The action to process the file</param>
        /// <param name="context">Optional context data for the file</param>
        /// <returns>True if file was enqueued successfully</returns>
        public bool EnqueueFile(string filePath, FileProcessingPriority priority, 
            Action<string, CancellationToken> processor, object? context = null)
        {
            // Wraps the action so it returns null, sharing one code path and the same null-result
            // in FileProcessed.
            return EnqueueFile(filePath, priority, (path, token) =>
            {
                processor(path, token);
                return null;
            }, context);
        }

        /// <summary>
        /// Gets queue statistics
        /// </summary>
        public FileQueueStats GetQueueStats()
        {
            var stats = new Dictionary<FileProcessingPriority, int>();
            foreach (var kvp in _priorityQueues)
            {
                stats[kvp.Key] = kvp.Value.Count;
            }

            return new FileQueueStats
            {
                TotalEnqueued = _totalFilesEnqueued,
                TotalProcessed = _totalFilesProcessed,
                TotalFailed = _totalFilesFailed,
                QueueCounts = stats
            };
        }

        /// <summary>
        /// Internal method to process a file item - called by the background processor
        /// </summary>
        internal void ProcessFileItem(FileProcessingItem item, CancellationToken cancellationToken)
        {
            var startTime = DateTime.UtcNow;
            // The processor runs tasks in FIFO order, so this item is the oldest of its priority
            _priorityQueues[item.Priority].TryDequeue(out _);

            try
            {
                _logger.LogDebug("Processing file: {FilePath} with priority {Priority}", 
                    item.FilePath, item.Priority);

                var result = item.Processor(item.FilePath, cancellationToken);
                
                Interlocked.Increment(ref _totalFilesProcessed);

                var duration = DateTime.UtcNow - startTime;
                _logger.LogDebug("File processed successfully: {FilePath} in {Duration}ms", 
                    item.FilePath, duration.TotalMilliseconds);

                FileProcessed?.Invoke(this, new FileProcessedEventArgs(item, result, duration));
            }
            catch (OperationCanceledException)
            {
                // Cancelled files add to neither the processed nor the failed count.
                _logger.LogDebug("File processing cancelled: {FilePath}", item.FilePath);
            }
            catch (Exception ex)
            {
                // The exception is caught here, so the wrapping background task reports success
                // for a failed file.
                Interlocked.Increment(ref _totalFilesFailed);
                _logger.LogError(ex, "File processing failed: {FilePath}", item.FilePath);

                FileProcessingError?.Invoke(this, new FileProcessingErrorEventArgs(item, ex));
            }
        }

        /// <summary>
        /// Disposes the file queue manager
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            _logger.LogInformation("FileQueueManager disposed. Stats - Enqueued: {Enqueued}, Processed: {Processed}, Failed: {Failed}",
                _totalFilesEnqueued, _totalFilesProcessed, _totalFilesFailed);
        }
    }

    /// <summary>
    /// Represents a file processing item in the queue
    /// </summary>
    public class FileProcessingItem
    {
        /// <summary>
        /// The file path to process
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// The processing priority
        /// </summary>
        public FileProcessingPriority Priority { get; }

        /// <summary>
        /// The function to process the file
        /// </summary>
        public Func<string, CancellationToken, object?> Processor { get; }

        /// <summary>
        /// Optional context data for the file
        /// </summary>
        public object? Context { get; }

        /// <summary>
        /// When this item was enqueued
        /// </summary>
        public DateTime EnqueuedAt { get; }

        /// <summary>
        /// Unique identifier for this processing item
        /// </summary>
        public string ItemId { get; }

        public FileProcessingItem(string filePath, FileProcessingPriority priority, 
            Func<string, CancellationToken, object?> processor, object? context = null)
        {
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            Priority = priority;
            Processor = processor ?? throw new ArgumentNullException(nameof(processor));
            Context = context;
            EnqueuedAt = DateTime.UtcNow;
            ItemId = Guid.NewGuid().ToString("N")[..8]; // Short ID
        }
    }

    /// <summary>
    /// Background processing task for file processing
    /// </summary>
    internal class FileProcessingTask : ProcessingTask
    {
        private readonly FileQueueManager _manager;
        private readonly FileProcessingItem _item;

        public FileProcessingTask(FileQueueManager manager, FileProcessingItem item)
            : base($"FileProcessing-{item.Priority}")
        {
            _manager = manager;
            _item = item;
            // The enum value is copied as the task's numeric priority.
            Priority = (int)item.Priority;
        }

        public override void Execute(CancellationToken cancellationToken)
        {
            _manager.ProcessFileItem(_item, cancellationToken);
        }
    }

    /// <summary>
    /// Arguments for file processed events
    /// </summary>
    public class FileProcessedEventArgs : EventArgs
    {
        public FileProcessingItem Item { get; }
        public object? Result { get; }
        public TimeSpan Duration { get; }

        public FileProcessedEventArgs(FileProcessingItem item, object? result, TimeSpan duration)
        {
            Item = item;
            Result = result;
            Duration = duration;
        }
    }

    /// <summary>
    /// Arguments for file processing error events
    /// </summary>
    public class FileProcessingErrorEventArgs : EventArgs
    {
        public FileProcessingItem Item { get; }
        public Exception Exception { get; }

        public FileProcessingErrorEventArgs(FileProcessingItem item, Exception exception)
        {
            Item = item;
            Exception = exception;
        }
    }

    /// <summary>
    /// Statistics for the file queue
    /// </summary>
    public class FileQueueStats
    {
        public long TotalEnqueued { get; set; }
        public long TotalProcessed { get; set; }
        public long TotalFailed { get; set; }
        public Dictionary<FileProcessingPriority, int> QueueCounts { get; set; } = new();

        public int TotalPending => QueueCounts.Values.Sum();
        /// <summary>
        /// Percent of enqueued files processed; for example 3 of 4 gives 75.0. Zero enqueued
        /// returns 0 instead of dividing by zero.
        /// </summary>
        public double SuccessRate => TotalEnqueued > 0 ? (double)TotalProcessed / TotalEnqueued * 100.0 : 0.0;
    }
}
