// Stand-in for Apple's UIKit: only the members the app calls, with a start-up that runs the main
// loop on the calling thread.
using System.Runtime.InteropServices;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace UIKit
{
    public class UIApplication : NSObject
    {
        private readonly Dictionary<nint, Action> _backgroundTasks = new();
        private nint _lastTaskId;
        private readonly List<UIScene> _connectedScenes = new();

        public static readonly nint BackgroundTaskInvalid = 0;

        public static UIApplication SharedApplication { get; } = new();

        public static NSString WillResignActiveNotification { get; } = new("UIApplicationWillResignActiveNotification");
        public static NSString DidBecomeActiveNotification { get; } = new("UIApplicationDidBecomeActiveNotification");
        public static NSString DidEnterBackgroundNotification { get; } = new("UIApplicationDidEnterBackgroundNotification");
        public static NSString WillEnterForegroundNotification { get; } = new("UIApplicationWillEnterForegroundNotification");

        public IReadOnlyList<UIScene> ConnectedScenes => _connectedScenes;

        internal void Connect(UIScene scene) => _connectedScenes.Add(scene);

        /// <summary>
        /// Starts the app: creates the delegate, lets it finish launching on the main thread and runs
        /// the main loop on the calling thread until Ctrl-C or SIGTERM. Then the app resigns, goes to
        /// the background and its windows stop.
        /// </summary>
        public static void Main(string[]? args, string? principalClassName, Type delegateType)
        {
            var dispatcher = MainThreadDispatcher.Install();
            using var quit = new CancellationTokenSource();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; quit.Cancel(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; quit.Cancel(); });

            var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
            dispatcher.Dispatch(() => appDelegate.FinishedLaunching(SharedApplication, new NSDictionary()));
            dispatcher.Run(quit.Token);

            NSNotificationCenter.DefaultCenter.PostNotificationName(WillResignActiveNotification, SharedApplication);
            NSNotificationCenter.DefaultCenter.PostNotificationName(DidEnterBackgroundNotification, SharedApplication);
            foreach (var window in SharedApplication.ConnectedScenes.OfType<UIWindowScene>().SelectMany(s => s.Windows))
                window.MauiWindow.Stopped();
        }

        /// <summary>
        /// Background time never runs out here, so the expiration handler is only kept.
        /// </summary>
        public nint BeginBackgroundTask(Action backgroundTimeExpired)
        {
            lock (_backgroundTasks)
            {
                var id = ++_lastTaskId;
                _backgroundTasks[id] = backgroundTimeExpired;
                return id;
            }
        }

        public void EndBackgroundTask(nint taskId)
        {
            lock (_backgroundTasks)
                _backgroundTasks.Remove(taskId);
        }
    }
}

namespace UIKit
{
    public class UIScene : NSObject
    {
    }

    public class UIWindowScene : UIScene
    {
        public UIWindow[] Windows { get; }

        public UIWindowScene(params UIWindow[] windows) => Windows = windows;
    }

    /// <summary>
    /// Holds a MAUI window; showing it prints its title and page, the only screen this host has.
    /// </summary>
    public class UIWindow : NSObject
    {
        public IWindow MauiWindow { get; }

        public UIWindow(IWindow mauiWindow) => MauiWindow = mauiWindow;

        public void MakeKeyAndVisible()
        {
            var page = MauiWindow.Content is Shell shell ? shell.CurrentPage : MauiWindow.Content;
            Console.WriteLine($"Window \"{MauiWindow.Title}\" showing {page?.GetType().Name}");
        }
    }
}
