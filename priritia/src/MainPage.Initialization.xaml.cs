/*
 * Constructs the main page with its view model as binding context, then fills the status labels on
 * the main thread.
 */
using Microsoft.Maui.Controls.Shapes;
using priritia.ViewModels;
using X2Sdk.Devices;

namespace priritia;

public partial class MainPage : ContentPage
{
    public MainPage(MainPageViewModel viewModel)
    {
        this.BindingContext = viewModel;
        InitializeComponent();
 
        // The time is captured once here and is not refreshed afterwards.
        _ = Task.Run(() =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                statusTime.Text = DateTime.Now.ToString("HH:mm");
                stationName.Text = "Mac";
            });
        });
    }


}
