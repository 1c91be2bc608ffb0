// Stand-in for MAUI's Mac Catalyst application delegate, the layer that starts a MAUI app on the
// platform.
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using UIKit;

namespace Microsoft.Maui
{
    public abstract class MauiUIApplicationDelegate : NSObject
    {
        protected abstract MauiApp CreateMauiApp();

        /// <summary>
        /// Builds the app, creates its window and shows it as the application's one scene.
        /// </summary>
        public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            var mauiApp = CreateMauiApp();
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            var window = app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
            application.Connect(new UIWindowScene(new UIWindow(window)));
            NSNotificationCenter.DefaultCenter.PostNotificationName(UIApplication.DidBecomeActiveNotification, application);
            return true;
        }
    }
}
