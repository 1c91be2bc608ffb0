/*
 * Builds the MAUI app and its dependency-injection container: fonts first, then shared services as
 * singletons, and pages and page view models as transients. ExcelViewModel and ExcelService each
 * need the other, so the view model is created with a null service and the IExcelService factory
 * passes itself back through SetExcelService. The MainPageViewModel factory resolves IExcelService
 * to force that step before it returns. MacBaseUnit starts monitoring in its factory, so
 * monitoring begins when the unit is first requested.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using X2Sdk.Devices;
using X2Sdk.Services;
using X2Sdk.X2;
using priritia.Services;
using priritia.ViewModels;
using priritia.Controllers;
using X2Sdk.Interfaces;
using priritia.Services.Interfaces;
using priritia.Services.Excel;
using priritia.Services.Export;


namespace priritia
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML uses to refer to the font.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Register KeepAliveManagerService first (needed by other services)
            builder.Services.AddSingleton<IKeepAliveManagerService, KeepAliveManagerService>();

            // Register KeepAliveController
            builder.Services.AddSingleton<KeepAliveController>();

            // Register Mac service dependencies
            builder.Services.AddSingleton<ISdkConnection, MacSdkConnection>();
            // Registered as a singleton, so the MacBaseUnit factory below receives this same
            // command object.
            builder.Services.AddSingleton(provider => new MacX2Commands(null));
            builder.Services.AddSingleton(provider =>
            {
                var x2Commands = provider.GetRequiredService<MacX2Commands>();
                var unit = new MacBaseUnit(x2Commands, null);
                // Singleton factories run on first resolution, not during Build, so monitoring
                // starts when the unit is first requested, here at the latest when a
                // MainPageViewModel is created.
                unit.StartMonitoring();
                return unit;
            });

            // Register device service
            builder.Services.AddSingleton<IX2DeviceService, X2DeviceService>();

            // Register IExcelCommunicator
            builder.Services.AddSingleton<IExcelCommunicator, ExcelCommunicator>();

            // Register Excel service dependencies
            builder.Services.AddSingleton<ExcelConnectionManager>();
            builder.Services.AddSingleton<ExcelMonitoringService>();
            builder.Services.AddSingleton<XIViewFormatService>();
            builder.Services.AddSingleton<X2FormatService>();
            builder.Services.AddSingleton<MacExcelController>();

            builder.Services.AddSingleton<ExcelViewModel>(provider =>
            {
                var keepAliveController = provider.GetRequiredService<KeepAliveController>();
                var excelCommunicator = provider.GetRequiredService<IExcelCommunicator>();

                // The service argument stays null until the IExcelService factory runs, so
                // resolving ExcelViewModel on its own yields a view model without a service.
                var viewModel = new ExcelViewModel(keepAliveController, excelCommunicator, null);
                // Note: ExcelService will be set later in the ExcelService registration
                return viewModel;
            });

            builder.Services.AddSingleton<IExcelService>(provider =>
            {
                var excelCommunicator = provider.GetRequiredService<IExcelCommunicator>();
                var connectionManager = provider.GetRequiredService<ExcelConnectionManager>();
                var monitoringService = provider.GetRequiredService<ExcelMonitoringService>();
                var controller = provider.GetRequiredService<MacExcelController>();
                // This is the same singleton view model that other consumers receive, so the
                // SetExcelService call below reaches all of them.
                var viewModel = provider.GetRequiredService<ExcelViewModel>();
                var keepAliveController = provider.GetRequiredService<KeepAliveController>();

                var service = new ExcelService(excelCommunicator, connectionManager, monitoringService, controller, viewModel, keepAliveController);

                // Now that the service is created, update the ViewModel
                viewModel.SetExcelService(service);

                return service;
            });

            // Register main services
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<AppShell>();
            builder.Services.AddTransient<App>();

            // Register views and viewmodels
            builder.Services.AddTransient<DeviceStatusViewModel>();
            // The resolved excelService is not passed to the constructor; resolving it is what
            // runs the linking step.
            builder.Services.AddTransient<MainPageViewModel>(provider =>
            {
                var macUnit = provider.GetRequiredService<MacBaseUnit>();
                var keepAliveController = provider.GetRequiredService<KeepAliveController>();
                var excelCommunicator = provider.GetRequiredService<IExcelCommunicator>();
                var excelViewModel = provider.GetRequiredService<ExcelViewModel>();
                var excelService = provider.GetRequiredService<IExcelService>(); // This will ensure the service is created and injected into ExcelViewModel
                return new MainPageViewModel(macUnit, keepAliveController, excelCommunicator, excelViewModel);
            });

            // Build only creates the container; the factories above run later, when each type is
            // first requested.
            return builder.Build();
        }
    }
}
