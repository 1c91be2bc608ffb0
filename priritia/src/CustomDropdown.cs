/*
 * A bordered control that shows a text label beside a chevron button. Tapping it opens the app's
 * action sheet with the current items, and choosing one sets SelectedItem and raises
 * SelectionChanged. Items come from the constructor, from SetItems and UpdateItems, or from the
 * bindable ItemsSource. ItemsSource elements are turned into strings, and if the collection raises
 * change notifications it is followed as it changes. The label shows SelectedItem's text, or else
 * the first item, or else an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace priritia {
  public class CustomDropdown : Border {
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CustomDropdown), propertyChanged: OnItemsSourceChanged);

    /// <summary>
    /// The binding is two-way by default, so a choice made by tapping is written back to a bound
    /// source.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CustomDropdown), defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

    /// <summary>
    /// Raised only for a choice made through the action sheet. SetItems and bindings change
    /// SelectedItem without raising it.
    /// </summary>
    public event Action<string>? SelectionChanged;

    private readonly Label _label;
    private readonly Frame _arrowFrame;
    /// <summary>
    /// Always replaced with a whole new list rather than edited in place. Its contents are the
    /// options shown in the action sheet.
    /// </summary>
    private List<string> _items = new();

    public IEnumerable ItemsSource {
      get => (IEnumerable)GetValue(ItemsSourceProperty);
      set => SetValue(ItemsSourceProperty, value);
    }

    public object SelectedItem {
      get => GetValue(SelectedItemProperty);
      set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// Starts with no items and an empty label.
    /// </summary>
    public CustomDropdown() : this(new List<string>(), "") { }

    public CustomDropdown(IEnumerable<string> items, string? initial = null) {
      // The items are copied, so later changes to the passed sequence are not seen. The
      // constructor does not set SelectedItem, so the label starts with initial or the first item.
      _items = items.ToList();

      // Border styling
      Background = Colors.White;
      Stroke = Microsoft.Maui.Graphics.Color.FromRgba(0, 0, 0, 0.15);
      StrokeThickness = 1;
      StrokeShape = new RoundRectangle { CornerRadius = 8 };
      VerticalOptions = LayoutOptions.Center;
      HorizontalOptions = LayoutOptions.Fill;
      Padding = new Thickness(8, 0, 2, 0);
      Margin = new Thickness(0, 6, 0, 0);

      Shadow = new Shadow {
        Brush = Brush.Black,
        Opacity = 0.12f,
        Offset = new Microsoft.Maui.Graphics.Point(0, 1),
        Radius = 3
      };

      // Label (supports wrapping)
      _label = new Label {
        Text = initial ?? _items.FirstOrDefault() ?? "",
        FontFamily = "SFPro",
        FontSize = 14,
        TextColor = Microsoft.Maui.Graphics.Color.FromRgba(0, 0, 0, 0.85),
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Fill,
        HorizontalTextAlignment = TextAlignment.Start,
        LineBreakMode = LineBreakMode.WordWrap,
        MaxLines = 2,
        Margin = new Thickness(0, 0, 0, 0)
      };

      _arrowFrame = new Frame {
        Padding = new Thickness(0),
        CornerRadius = 8,
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#2196F3"),
        HeightRequest = 28,
        WidthRequest = 32,
        Content = new Image {
          Source = "chevron_down_solid_white.png",
          VerticalOptions = LayoutOptions.Center,
          HorizontalOptions = LayoutOptions.Center,
          HeightRequest = 16,
          WidthRequest = 16
        },
        HasShadow = false,
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.End,
        Margin = new Thickness(0, 0, 0, 0)
      };

      // Grid layout: label stretches, chevron fixed width
      var grid = new Grid {
        ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(28) }
                },
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Fill
      };
      grid.Children.Add(_label);
      grid.Children.Add(_arrowFrame);

      Grid.SetColumn(_label, 0);
      Grid.SetColumn(_arrowFrame, 1);

      Content = grid;

      // Tap event
      var tap = new TapGestureRecognizer();
      tap.Tapped += async (s, e) => {
        // With no items, the user gets an alert instead of an empty action sheet.
        if (_items.Count == 0) {
          var app = Microsoft.Maui.Controls.Application.Current;
          if (app?.MainPage != null) {
            await app.MainPage.DisplayAlert("Info", "No options available", "OK");
          }
          return;
        }

        var mainPage = Microsoft.Maui.Controls.Application.Current?.MainPage;
        if (mainPage is null) return;

        // The sheet returns the text of the button that was pressed, or null if it was dismissed.
        // A null result, an empty result and "Cancel" all leave the selection unchanged.
        string? result = await mainPage.DisplayActionSheet(null, "Cancel", null, _items.ToArray());
        if (!string.IsNullOrEmpty(result) && result != "Cancel") {
          // Setting SelectedItem refreshes the label through OnSelectedItemChanged before
          // SelectionChanged handlers run.
          SelectedItem = result;
          SelectionChanged?.Invoke(result);
        }
      };
      GestureRecognizers.Add(tap);
    }

    private static void OnItemsSourceChanged(BindableObject bindable, object? oldValue, object? newValue) {
      if (bindable is not CustomDropdown dropdown) return;

      // The replaced collection no longer updates this dropdown.
      if (oldValue is System.Collections.Specialized.INotifyCollectionChanged oldObservable) {
        // Unsubscribing stops a replaced collection from still rewriting this dropdown's items.
        oldObservable.CollectionChanged -= dropdown.OnItemsCollectionChanged;
      }

      if (newValue is IEnumerable items) {
        // Each element is turned into a string with ToString, and null becomes "". For example,
        // [1, null, "a"] becomes ["1", "", "a"].
        dropdown._items = items.Cast<object?>().Select(x => x?.ToString() ?? "").ToList();
        // Refreshing here matters when SelectedItem is null, because the label then falls back to
        // the new first item.
        dropdown.UpdateSelectedItemDisplay();

        if (newValue is System.Collections.Specialized.INotifyCollectionChanged observable) {
          observable.CollectionChanged += dropdown.OnItemsCollectionChanged;
        }
      }
    }

    private void OnItemsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
      // On any change, the whole list is rebuilt from the sender collection rather than from the
      // change details in the event args.
      _items = ((IEnumerable)sender!).Cast<object?>().Select(x => x?.ToString() ?? "").ToList();
      UpdateSelectedItemDisplay();
    }

    private static void OnSelectedItemChanged(BindableObject bindable, object? oldValue, object? newValue) {
      if (bindable is not CustomDropdown dropdown) return;
      dropdown.UpdateSelectedItemDisplay();
    }

    private void UpdateSelectedItemDisplay() {
      // For example, with SelectedItem null and items ["A", "B"], the label shows "A". With no
      // items it shows "".
      _label.Text = SelectedItem?.ToString() ?? _items.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Set the dropdown items and optionally an initial selection.
    /// </summary>
    public void SetItems(IEnumerable<string> items, string? initial = null) {
      _items = items.ToList();
      // SelectedItem is always assigned here. If no initial value is given and the list is empty,
      // it becomes "" rather than null.
      SelectedItem = initial ?? _items.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Update the dropdown items and optionally the selected item.
    /// Small convenience wrapper around SetItems.
    /// </summary>
    public void UpdateItems(IEnumerable<string> items, string? selected = null) {
      SetItems(items, selected);
    }
  }
}
