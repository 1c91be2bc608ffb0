/*
 * Tests BackgroundProcessor, which runs tasks on a thread named "EltaVex-BackgroundProcessor" and
 * reports each outcome through events and counters; cancellation counts as neither success nor
 * failure. Start and Stop control whether EnqueueTask accepts work. Also tests FileQueueManager,
 * which hands file work with a priority and context to the same processor and keeps its own stats.
 */
using EltaVex.Processing;
using Microsoft.Extensions.Logging.Abstractions;

namespace X2ExcelExport.Tests.EltaVex;

public class ProcessingTests : IDisposable
{
    /// <summary>
    /// A new processor per test, disposed after it.
    /// </summary>
    private readonly BackgroundProcessor _processor = new(NullLogger<BackgroundProcessor>.Instance);

    public void Dispose() => _processor.Dispose();

    /// <summary>
    /// Records the name of the thread that ran Execute, so the tests can show where the work ran.
    /// </summary>
    private sealed class RecordingTask : ProcessingTask
    {
        private readonly Action _work;
        public string? ThreadName { get; private set; }

        public RecordingTask(Action work) : base("Recording") => _work = work;

        public override void Execute(CancellationToken cancellationToken)
        {
            ThreadName = Thread.CurrentThread.Name;
            _work();
        }
    }

    [Fact]
    public void TasksRunOnTheProcessorThreadAndReportTheirOutcome()
    {
        var completed = new List<ProcessingTask>();
        var failed = new List<ProcessingErrorEventArgs>();
        _processor.TaskCompleted += (_, e) => completed.Add(e.Task);
        _processor.ProcessingError += (_, e) => failed.Add(e);
        _processor.Start();
        var good = new RecordingTask(() => { });
        var bad = new RecordingTask(() => throw new IOException("disk"));

        Assert.True(_processor.EnqueueTask(good));
        Assert.True(_processor.EnqueueTask(bad));
        Wait.Until(() => completed.Count + failed.Count == 2);

        Assert.Equal("EltaVex-BackgroundProcessor", good.ThreadName);
        Assert.Same(good, Assert.Single(completed));
        Assert.Same(bad, Assert.Single(failed).Task);
        Assert.IsType<IOException>(failed[0].Exception);
        Assert.Equal(1, _processor.TasksProcessed);
        // A task that throws is counted only as failed, and one that returns only as processed.
        Assert.Equal(1, _processor.TasksFailed);
    }

    [Fact]
    public void CancelledTaskCountsAsNeitherAndStoppedProcessorRejectsWorkUntilStartedAgain()
    {
        // Before Start, EnqueueTask refuses the work and returns false.
        Assert.False(_processor.EnqueueTask(new RecordingTask(() => { })));
        _processor.Start();
        Assert.True(_processor.EnqueueTask(new RecordingTask(() => throw new OperationCanceledException())));
        var marker = new RecordingTask(() => { });
        _processor.EnqueueTask(marker);
        // The marker is enqueued after the cancelled task, so waiting for one processed task means
        // the cancelled one has been handled as well; TasksFailed stays 0.
        Wait.Until(() => _processor.TasksProcessed == 1);
        Assert.Equal(0, _processor.TasksFailed);

        _processor.Stop();
        Assert.False(_processor.IsRunning);
        Assert.False(_processor.EnqueueTask(new RecordingTask(() => { })));

        // Unlike the event router, a stopped processor can be started again; the processed count
        // carries on from 1 to 2.
        _processor.Start();
        Assert.True(_processor.EnqueueTask(new RecordingTask(() => { })));
        Wait.Until(() => _processor.TasksProcessed == 2);
    }

    [Fact]
    public void FileQueueProcessesFilesThroughTheBackgroundProcessor()
    {
        // Uses the test's processor, so its file work runs on the processor thread.
        using var queue = new FileQueueManager(NullLogger<FileQueueManager>.Instance, _processor);
        var processed = new List<FileProcessedEventArgs>();
        var errors = new List<FileProcessingErrorEventArgs>();
        queue.FileProcessed += (_, e) => processed.Add(e);
        queue.FileProcessingError += (_, e) => errors.Add(e);
        string? thread = null;
        _processor.Start();

        // The function's return value becomes the FileProcessedEventArgs.Result:
        // "/measurement/measurement.xml" is 28 characters. The context is passed through to the
        // item.
        Assert.True(queue.EnqueueFile("/measurement/measurement.xml", FileProcessingPriority.High,
            (path, _) => { thread = Thread.CurrentThread.Name; return path.Length; }, context: "ctx"));
        // The cast selects the overload without a result.
        Assert.True(queue.EnqueueFile("/probestate/probestate.xml", FileProcessingPriority.Low,
            (Action<string, CancellationToken>)((_, _) => throw new FormatException("bad xml"))));
        // An empty path is refused and left out of TotalEnqueued, which stays at 2.
        Assert.False(queue.EnqueueFile("", FileProcessingPriority.Normal, (Action<string, CancellationToken>)((_, _) => { })));
        Wait.Until(() => processed.Count + errors.Count == 2);

        Assert.Equal("EltaVex-BackgroundProcessor", thread);
        var done = Assert.Single(processed);
        Assert.Equal(28, done.Result);
        Assert.Equal("ctx", done.Item.Context);
        Assert.Equal(FileProcessingPriority.High, done.Item.Priority);
        Assert.Equal("/probestate/probestate.xml", Assert.Single(errors).Item.FilePath);
        var stats = queue.GetQueueStats();
        Assert.Equal(2, stats.TotalEnqueued);
        Assert.Equal(1, stats.TotalProcessed);
        Assert.Equal(1, stats.TotalFailed);
        Assert.Equal(0, stats.TotalPending);
        // One processed out of two finished gives 50 percent.
        Assert.Equal(50.0, stats.SuccessRate);

        // An explicit Dispose makes the queue refuse new files; the using declaration disposes it
        // a second time at the end of the test.
        queue.Dispose();
        Assert.False(queue.EnqueueFile("/x", FileProcessingPriority.Normal, (Action<string, CancellationToken>)((_, _) => { })));
    }
}
