// Stand-in for the platform's main thread, which MAUI reaches through its dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;

namespace UIKit
{
    /// <summary>
    /// Runs queued actions in order on one main thread. MAUI gets it for every thread through
    /// DispatcherProvider, and MainThread follows it once a MauiApp has been built.
    /// </summary>
    public sealed class MainThreadDispatcher : IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> _queue = new();
        private volatile Thread? _thread;
        private static readonly object InstallLock = new();
        private static bool _installed;

        public static MainThreadDispatcher Instance { get; } = new();

        private MainThreadDispatcher()
        {
        }

        /// <summary>
        /// Installs the dispatcher; its queue runs once some thread calls Run.
        /// </summary>
        public static MainThreadDispatcher Install()
        {
            lock (InstallLock)
            {
                if (!_installed)
                {
                    _installed = true;
                    DispatcherProvider.SetCurrent(Instance);
                    // Building an app joins MAUI's MainThread to the current dispatcher.
                    MauiApp.CreateBuilder().Build();
                }
            }
            return Instance;
        }

        /// <summary>
        /// Installs the dispatcher and runs its queue on a thread of its own.
        /// </summary>
        public static MainThreadDispatcher Start()
        {
            var dispatcher = Install();
            lock (InstallLock)
            {
                if (dispatcher._thread == null)
                {
                    var thread = new Thread(() => dispatcher.Run(CancellationToken.None)) { IsBackground = true, Name = "Main thread" };
                    dispatcher._thread = thread;
                    thread.Start();
                }
            }
            return dispatcher;
        }

        /// <summary>
        /// Makes the calling thread the main thread and runs queued actions until cancelled.
        /// </summary>
        public void Run(CancellationToken cancellationToken)
        {
            _thread = Thread.CurrentThread;
            try
            {
                foreach (var action in _queue.GetConsumingEnumerable(cancellationToken))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"platform stand-in: unhandled exception on the main thread: {ex}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            _queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        public IDispatcher? GetForCurrentThread() => this;

        private sealed class Timer : IDispatcherTimer
        {
            private readonly MainThreadDispatcher _dispatcher;
            private System.Threading.Timer? _timer;

            public Timer(MainThreadDispatcher dispatcher) => _dispatcher = dispatcher;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                _timer = new System.Threading.Timer(_ => _dispatcher.Dispatch(OnTick), null, Interval,
                    IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }

            private void OnTick()
            {
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
