/*
 * Replaces whatever shell items the XAML set up with a single ShellContent that hosts the injected
 * MainPage under the "MainPage" route. If that fails, the shell instead shows one page that
 * displays the exception message.
 */
using System;
using Microsoft.Maui.Controls;


namespace priritia {
  public partial class AppShell : Shell {
    public AppShell(MainPage mainPage) {
      InitializeComponent();

      // Manual fallback initialization
      try {
        // Clearing first leaves the injected page as the only shell item.
        Items.Clear();
        Items.Add(new ShellContent {
          Route = "MainPage",
          Content = mainPage
        });
      }
      catch (Exception ex) {
        // Create a simple error page if shell setup fails
        CreateErrorPage(ex);
      }


    }

    private void CreateErrorPage(Exception ex) {
      // Clearing again removes any item that was added before the failure.
      Items.Clear();
      Items.Add(new ShellContent {
        Route = "Error",
        Title = "Error",
        Content = new ContentPage {
          Title = "Error",
          Content = new Label {
            Text = $"Error: {ex.Message}",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = 16
          }
        }
      });
    }
  }
}
