/*
 * Keeps the system awake while four conditions all hold: device, sensor and Excel connected, and
 * export enabled, each reported through its own Update method. Every real change in a flag reruns
 * UpdateSleepPrevention, which begins an NSProcessInfo activity that disables idle display sleep
 * when the conditions become true and ends it when they stop. Lifecycle notifications registered
 * in the constructor track whether the app is in the background. While it is and the conditions
 * hold, a UIKit background task is kept, and a 10-second heartbeat timer begins a new one if the
 * old one has ended. The task id is shared between the heartbeat thread and the handlers under one
 * lock, and Dispose releases everything.
 */
using Microsoft.Extensions.Logging;
using priritia.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation;

namespace priritia.Services
{
    /// <summary>
    /// Service that prevents macOS system sleep when sensor is connected and Excel is running
    /// </summary>
    public class KeepAliveManagerService : IKeepAliveManagerService, IDisposable
    {
        private readonly ILogger<KeepAliveManagerService> _logger;

        // State tracking
        private bool _isPreventingSleep = false;
        /// <summary>
        /// These four flags start false and change only through their Update methods;
        /// ShouldPreventSleep requires all of them. _isPreventingSleep, declared above, is true
        /// only while an activity token is held.
        /// </summary>
        private bool _isSensorConnected = false;
        private bool _isDeviceConnected = false;
        private bool _isExcelConnected = false;
        private bool _isExportEnabled = false;

        /// <summary>
        /// Non-null only between StartBackgroundKeepAlive and StopBackgroundKeepAlive;
        /// UpdateSleepPrevention treats a non-null timer as something still to stop.
        /// </summary>
        private System.Threading.Timer _keepAliveTimer;

        // P/Invoke declarations for macOS power management
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionCreateWithName")]
        private static extern int IOPMAssertionCreateWithName(
            [MarshalAs(UnmanagedType.LPStr)] string assertionType,
            uint assertionLevel,
            [MarshalAs(UnmanagedType.LPStr)] string assertionName,
            out IntPtr assertionId);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionRelease")]
        private static extern int IOPMAssertionRelease(IntPtr assertionId);

        // macOS power management constants
        private const string kIOPMAssertionTypePreventUserIdleDisplaySleep = "PreventUserIdleDisplaySleep";
        private const string kIOPMAssertionTypePreventUserIdleSystemSleep = "PreventUserIdleSystemSleep";
        private const int kIOReturnSuccess = 0;
        private IntPtr _assertionId = IntPtr.Zero;

        // Background execution tracking
        private NSObject _activityToken;
        /// <summary>
        /// Set by the lifecycle handlers; read by UpdateSleepPrevention and the heartbeat to decide
        /// whether background work is wanted.
        /// </summary>
        private bool _isInBackground;
        /// <summary>
        /// BackgroundTaskInvalid means no task is held. StartBackgroundTask and EndBackgroundTask
        /// test against it, so at most one task is held at a time and ending twice does nothing.
        /// </summary>
        private nint _backgroundTaskId = UIKit.UIApplication.BackgroundTaskInvalid;
        /// <summary>
        /// Keeps the tokens returned by AddObserver so Dispose can remove exactly these observers.
        /// </summary>
        private readonly List<NSObject> _lifecycleObservers = new List<NSObject>();
        /// <summary>
        /// The heartbeat timer runs on a pool thread while lifecycle handlers run on the main
        /// thread; both begin and end background tasks under this lock.
        /// </summary>
        private readonly object _backgroundTaskLock = new object();

        /// <summary>
        /// Observers are registered here, before any status is reported. Since all flags start
        /// false, the handlers only track the background flag until the conditions hold.
        /// </summary>
        public KeepAliveManagerService(ILogger<KeepAliveManagerService> logger)
        {
            _logger = logger;
            _logger.LogInformation("KeepAliveManagerService initialized");

            // Initialize app lifecycle monitoring
            InitializeAppLifecycleMonitoring();
        }

        /// <summary>
        /// Read-only views of the state; the flags change only through the Update methods and the
        /// private start and stop helpers.
        /// </summary>
        public bool IsPreventingSleep => _isPreventingSleep;
        public bool IsSensorConnected => _isSensorConnected;
        public bool IsDeviceConnected => _isDeviceConnected;
        public bool IsExcelConnected => _isExcelConnected;
        public bool IsExportEnabled => _isExportEnabled;

        /// <summary>
        /// Each Update method returns early when the value is unchanged, so repeated reports of the
        /// same status neither log nor rerun UpdateSleepPrevention. A real change, such as the
        /// sensor dropping while all else holds, reruns it, and in that case everything held is
        /// released.
        /// </summary>
        public void UpdateSensorStatus(bool isConnected)
        {
            if (_isSensorConnected == isConnected) return;

            _isSensorConnected = isConnected;
            _logger.LogInformation($"Sensor connection status changed: {isConnected}");

            UpdateSleepPrevention();
        }

        public void UpdateDeviceStatus(bool isConnected)
        {
            if (_isDeviceConnected == isConnected) return;

            _isDeviceConnected = isConnected;
            _logger.LogInformation($"Device connection status changed: {isConnected}");

            UpdateSleepPrevention();
        }

        public void UpdateExcelConnectionStatus(bool isConnected)
        {
            if (_isExcelConnected == isConnected) return;

            _isExcelConnected = isConnected;
            _logger.LogInformation($"Excel connection status changed: {isConnected}");

            UpdateSleepPrevention();
        }

        public void UpdateExportStatus(bool isEnabled)
        {
            if (_isExportEnabled == isEnabled) return;

            _isExportEnabled = isEnabled;
            _logger.LogInformation($"Export status changed: {isEnabled}");

            UpdateSleepPrevention();
        }

        /// <summary>
        /// Ends only the activity; the flags, any background task and the heartbeat stay as they
        /// are. If the conditions still hold, the next RefreshSleepPrevention begins a new
        /// activity, because the start branch only needs _isPreventingSleep to be false.
        /// </summary>
        public void DisableSleepPrevention()
        {
            _logger.LogInformation("Sleep prevention manually disabled by user");
            StopPreventingSleep();
        }

        public void RefreshSleepPrevention()
        {
            UpdateSleepPrevention();
        }

        /// <summary>
        /// Registration failures are logged rather than thrown, so construction still succeeds. An
        /// exception part way leaves only the observers added before it, and the service keeps
        /// working without the remaining lifecycle tracking.
        /// </summary>
        private void InitializeAppLifecycleMonitoring()
        {
            try
            {
                // Monitor app lifecycle for background execution using Foundation NSNotification
                _lifecycleObservers.Add(NSNotificationCenter.DefaultCenter.AddObserver(UIKit.UIApplication.WillResignActiveNotification, OnAppWillResignActive));
                _lifecycleObservers.Add(NSNotificationCenter.DefaultCenter.AddObserver(UIKit.UIApplication.DidBecomeActiveNotification, OnAppDidBecomeActive));
                _lifecycleObservers.Add(NSNotificationCenter.DefaultCenter.AddObserver(UIKit.UIApplication.DidEnterBackgroundNotification, OnAppDidEnterBackground));
                _lifecycleObservers.Add(NSNotificationCenter.DefaultCenter.AddObserver(UIKit.UIApplication.WillEnterForegroundNotification, OnAppWillEnterForeground));

                _logger.LogDebug("App lifecycle monitoring initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize app lifecycle monitoring");
            }
        }

        /// <summary>
        /// Begins the background task as soon as the app loses focus, ahead of entering the
        /// background; _isInBackground is not set here.
        /// </summary>
        private void OnAppWillResignActive(NSNotification notification)
        {
            if (ShouldPreventSleep())
            {
                StartBackgroundTask();
            }
        }

        /// <summary>
        /// Ends any background task but leaves the heartbeat running. OnAppWillEnterForeground
        /// stops the heartbeat, and while _isInBackground is false the heartbeat begins no new
        /// task.
        /// </summary>
        private void OnAppDidBecomeActive(NSNotification notification)
        {
            _isInBackground = false;
            EndBackgroundTask();
        }

        private void OnAppDidEnterBackground(NSNotification notification)
        {
            // Set first because the heartbeat reads it on every tick to decide whether to renew
            // the task. A task begun on resign-active is kept, since StartBackgroundTask returns
            // when one is held.
            _isInBackground = true;

            if (ShouldPreventSleep())
            {
                StartBackgroundTask();
                StartBackgroundKeepAlive();
            }
        }

        /// <summary>
        /// Releases the task and the heartbeat even when the conditions still hold; the activity
        /// itself stays.
        /// </summary>
        private void OnAppWillEnterForeground(NSNotification notification)
        {
            _isInBackground = false;
            EndBackgroundTask();
            StopBackgroundKeepAlive();
        }

        /// <summary>
        /// Begins a task only when none is held, and does so under the lock so the heartbeat and a
        /// lifecycle handler cannot both begin one. The expiration handler ends the task and resets
        /// the id, which lets the next heartbeat tick begin a fresh task if the app is still in the
        /// background and the conditions hold.
        /// </summary>
        private void StartBackgroundTask()
        {
            lock (_backgroundTaskLock)
            {
                if (_backgroundTaskId != UIKit.UIApplication.BackgroundTaskInvalid) return;

                _backgroundTaskId = UIKit.UIApplication.SharedApplication.BeginBackgroundTask(() =>
                {
                    EndBackgroundTask();
                });
            }
        }

        /// <summary>
        /// Returns when no task is held, so callers may call it freely. The id is reset under the
        /// lock so a concurrent start sees the change.
        /// </summary>
        private void EndBackgroundTask()
        {
            lock (_backgroundTaskLock)
            {
                if (_backgroundTaskId == UIKit.UIApplication.BackgroundTaskInvalid) return;

                UIKit.UIApplication.SharedApplication.EndBackgroundTask(_backgroundTaskId);
                _backgroundTaskId = UIKit.UIApplication.BackgroundTaskInvalid;
            }
        }

        /// <summary>
        /// Disposes any earlier timer first so only one heartbeat runs. The first tick fires at
        /// once (TimeSpan.Zero), then every 10 seconds until StopBackgroundKeepAlive.
        /// </summary>
        private void StartBackgroundKeepAlive()
        {
            _keepAliveTimer?.Dispose();

            _keepAliveTimer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(1);

                    // Check if we need to extend background task
                    if (_backgroundTaskId == UIKit.UIApplication.BackgroundTaskInvalid && _isInBackground && ShouldPreventSleep())
                    {
                        // The id is read outside the lock in the check above. StartBackgroundTask
                        // checks it again under the lock, so a race with a lifecycle handler still
                        // begins at most one task.
                        StartBackgroundTask();
                    }
                }
                catch (Exception ex)
                {
                    // The callback is an async void lambda, so an exception escaping it would be
                    // raised on the thread pool; it is logged here instead.
                    _logger.LogError(ex, "Background heartbeat error");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(10)); // Every 10 seconds
        }

        /// <summary>
        /// Setting the field to null marks the heartbeat as stopped for UpdateSleepPrevention's
        /// check.
        /// </summary>
        private void StopBackgroundKeepAlive()
        {
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
        }

        /// <summary>
        /// This acts only on transitions: starting when conditions become true and nothing is held
        /// yet, and stopping when they become false while prevention, a background task or the
        /// heartbeat is held. Otherwise it does nothing.
        /// </summary>
        private void UpdateSleepPrevention()
        {
            bool shouldPreventSleep = ShouldPreventSleep();

            if (shouldPreventSleep && !_isPreventingSleep)
            {
                _logger.LogInformation("Starting sleep prevention - all conditions met");
                // If no token is obtained, _isPreventingSleep stays false and the next evaluation
                // with the conditions true tries again.
                StartPreventingSleep();

                // If in background, start background execution
                if (_isInBackground)
                {
                    // In the foreground only the activity starts. Background work is begun here
                    // only when the app is already in the background; otherwise
                    // OnAppDidEnterBackground begins it later.
                    StartBackgroundTask();
                    StartBackgroundKeepAlive();
                }
            }
            else if (!shouldPreventSleep && (_isPreventingSleep || _keepAliveTimer != null ||
                     _backgroundTaskId != UIKit.UIApplication.BackgroundTaskInvalid))
            {
                _logger.LogInformation("Stopping sleep prevention - conditions no longer met");
                // Each release call does nothing for what is not held, so this branch also clears
                // a leftover task or timer when no activity is active.
                StopPreventingSleep();
                EndBackgroundTask();
                StopBackgroundKeepAlive();
            }
        }

        /// <summary>
        /// Example: device, sensor and Excel connected but export disabled gives false, which
        /// UpdateSleepPrevention turns into a full release.
        /// </summary>
        private bool ShouldPreventSleep()
        {
            return _isDeviceConnected && _isSensorConnected && _isExcelConnected && _isExportEnabled;
        }

        /// <summary>
        /// Returns at once when an activity is already held, so repeated calls never stack
        /// activities. The token from BeginActivity is kept for EndActivity. Only a non-null token
        /// sets _isPreventingSleep; an exception is logged and leaves it false.
        /// </summary>
        private void StartPreventingSleep()
        {
            if (_isPreventingSleep) return;

            try
            {
                // Use NSProcessInfo activity which works better in background
                var processInfo = NSProcessInfo.ProcessInfo;

                _activityToken = processInfo.BeginActivity(NSActivityOptions.UserInitiated | NSActivityOptions.IdleDisplaySleepDisabled, "SelvoDor View - Measurement and Excel Export Active");

                if (_activityToken != null)
                {
                    _isPreventingSleep = true;
                    _logger.LogInformation("Sleep prevention activated - Using NSProcessInfo activity");
                }
                else
                {
                    _logger.LogError("Failed to create NSProcessInfo activity token");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting sleep prevention");
            }
        }

        /// <summary>
        /// Returns when no activity is held. In the failure path every field is reset anyway, so a
        /// later StartPreventingSleep is not blocked by a stale true flag.
        /// </summary>
        private void StopPreventingSleep()
        {
            if (!_isPreventingSleep) return;

            try
            {
                // End NSProcessInfo activity
                if (_activityToken != null)
                {
                    NSProcessInfo.ProcessInfo.EndActivity(_activityToken);
                    _activityToken = null;
                    _logger.LogInformation("Sleep prevention deactivated - NSProcessInfo activity ended");
                }

                _isPreventingSleep = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping sleep prevention");
                _isPreventingSleep = false;
                _assertionId = IntPtr.Zero;
                _activityToken = null;
            }
        }

        /// <summary>
        /// Releases in the same order as the stop branch of UpdateSleepPrevention, then removes the
        /// lifecycle observers. Each release is guarded, so anything already released is skipped.
        /// </summary>
        public void Dispose()
        {
            StopPreventingSleep();
            EndBackgroundTask();
            StopBackgroundKeepAlive();

            // Remove lifecycle observers using Foundation NSNotification
            try
            {
                NSNotificationCenter.DefaultCenter.RemoveObservers(_lifecycleObservers);
                _lifecycleObservers.Clear();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing notification observers");
            }
        }
    }
}
