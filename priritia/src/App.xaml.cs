/*
 * Sets the injected shell as the main page and titles the window. When the window stops, it looks
 * up a KeepAliveController from the service provider and calls its status, refresh and disable
 * methods in that order. Any failure during that shutdown step is discarded.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using priritia.Controllers;


namespace priritia {
  public partial class App : Application {
    private readonly IServiceProvider _serviceProvider;
    public App(AppShell appShell, IServiceProvider serviceProvider) {
      _serviceProvider = serviceProvider;
      InitializeComponent();
      MainPage = appShell;
    }
    protected override Window CreateWindow(IActivationState activationState) {
      var window = base.CreateWindow(activationState);
      window.Title = "X2 Excel Export";
      // Stopped is the only hook that reaches the sleep-prevention shutdown.
      window.Stopped += (s, e) => {
        ForceStopSleepPrevention();
      };
      return window;
    }


    private void ForceStopSleepPrevention() {
      // Exceptions from the lookup or any of the three calls are swallowed so that stopping the
      // window is not interrupted.
      try {
        // Get the KeepAliveController and stop sleep prevention
        var keepAliveController = _serviceProvider.GetService<KeepAliveController>();
        // GetService returns null when the controller is not registered, and then nothing is done.
        if (keepAliveController != null) {
          keepAliveController.UpdateDeviceStatus(false);
          keepAliveController.RefreshSleepPrevention();
          keepAliveController.DisableSleepPrevention();
        }
      }
      catch (Exception) {
      }
    }
  }
}
