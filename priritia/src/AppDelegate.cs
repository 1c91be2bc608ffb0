/*
 * Registers with the native runtime as "AppDelegate", builds the MAUI app through MauiProgram,
 * then after the base launch makes a window key and visible in each connected window scene.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using UIKit;

namespace priritia
{
	[Register("AppDelegate")]
	public class AppDelegate : MauiUIApplicationDelegate
	{
		protected override MauiApp CreateMauiApp()
		{
			return MauiProgram.CreateMauiApp();
		}

		public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
		{
            var result = base.FinishedLaunching(application, launchOptions);
		
			// On Mac Catalyst, ensure the window is visible
			foreach (var scene in application.ConnectedScenes)
			{
				if (scene is UIWindowScene windowScene)
				{
					foreach (var window in windowScene.Windows)
					{
						if (window != null)
						{
							window.MakeKeyAndVisible();
							// Leaves only the inner loop, so one window per scene is made key.
							break;
						}
					}
				}
			}
			
			return result;
		}
	}
}
