// Stand-in for Apple's Foundation framework: only the members the app calls, working in-process.
namespace Foundation
{
    public class NSObject
    {
    }

    public sealed class NSString : NSObject
    {
        private readonly string _value;

        public NSString(string value) => _value = value;

        public override string ToString() => _value;
        public override bool Equals(object? obj) => obj is NSString other && other._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
    }

    public class NSDictionary : NSObject
    {
    }

    public class NSNotification : NSObject
    {
        public NSString Name { get; }
        public NSObject? Object { get; }

        public NSNotification(NSString name, NSObject? obj)
        {
            Name = name;
            Object = obj;
        }
    }

    /// <summary>
    /// Delivers posted notifications to the observers of their name, on the posting thread.
    /// </summary>
    public class NSNotificationCenter : NSObject
    {
        private sealed class Observer : NSObject
        {
            public required NSString Name { get; init; }
            public required Action<NSNotification> Notify { get; init; }
        }

        private readonly List<Observer> _observers = new();

        public static NSNotificationCenter DefaultCenter { get; } = new();

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            var observer = new Observer { Name = aName, Notify = notify };
            lock (_observers)
                _observers.Add(observer);
            return observer;
        }

        public void RemoveObservers(IEnumerable<NSObject> keys)
        {
            lock (_observers)
                _observers.RemoveAll(o => keys.Contains(o));
        }

        public void PostNotificationName(NSString aName, NSObject? anObject)
        {
            Observer[] matching;
            lock (_observers)
                matching = _observers.Where(o => o.Name.Equals(aName)).ToArray();
            var notification = new NSNotification(aName, anObject);
            foreach (var observer in matching)
                observer.Notify(notification);
        }
    }

    [Flags]
    public enum NSActivityOptions : ulong
    {
        IdleSystemSleepDisabled = 1UL << 20,
        UserInitiated = 0x00FFFFFFUL | IdleSystemSleepDisabled,
        IdleDisplaySleepDisabled = 1UL << 40
    }

    /// <summary>
    /// Keeps the activities the app has begun; this machine has no power management to tell.
    /// </summary>
    public class NSProcessInfo : NSObject
    {
        private sealed class Activity : NSObject
        {
            public required string Reason { get; init; }
        }

        private readonly HashSet<NSObject> _activities = new();

        public static NSProcessInfo ProcessInfo { get; } = new();

        /// <summary>
        /// This stub only records the activity and logs it to standard error. On Apple platforms
        /// the real call asks the system to hold off the sleep its options name, such as idle
        /// system sleep, until EndActivity.
        /// </summary>
        public NSObject BeginActivity(NSActivityOptions options, string reason)
        {
            var activity = new Activity { Reason = reason };
            lock (_activities)
                _activities.Add(activity);
            Console.Error.WriteLine($"platform stand-in: activity begun ({options}): {reason}");
            return activity;
        }

        public void EndActivity(NSObject activity)
        {
            lock (_activities)
            {
                if (_activities.Remove(activity))
                    Console.Error.WriteLine($"platform stand-in: activity ended: {((Activity)activity).Reason}");
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public string Name { get; }

        public RegisterAttribute(string name) => Name = name;
    }
}
