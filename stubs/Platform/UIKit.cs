// Stand-in for Apple's UIKit: only the members the app calls.
using Foundation;

namespace UIKit
{
    public class UIApplication : NSObject
    {
        private readonly Dictionary<nint, Action> _backgroundTasks = new();
        private nint _lastTaskId;

        public static readonly nint BackgroundTaskInvalid = 0;

        public static UIApplication SharedApplication { get; } = new();

        public static NSString WillResignActiveNotification { get; } = new("UIApplicationWillResignActiveNotification");
        public static NSString DidBecomeActiveNotification { get; } = new("UIApplicationDidBecomeActiveNotification");
        public static NSString DidEnterBackgroundNotification { get; } = new("UIApplicationDidEnterBackgroundNotification");
        public static NSString WillEnterForegroundNotification { get; } = new("UIApplicationWillEnterForegroundNotification");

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
