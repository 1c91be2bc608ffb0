/*
 * Runs the real app built by MauiProgram against a DeviceFolder and an ExcelState that the tests
 * plug, change and inspect. Each test builds a fresh app and drives its page through named views
 * and button clicks on the main-thread dispatcher. It then polls with Wait.Until until the page or
 * the Excel state reflects the change. Dispose disconnects the unit commands, disposes the app and
 * the unit, unplugs any unit and releases the Excel state.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using priritia;
using priritia.Services.Interfaces;
using X2Sdk.X2;

namespace X2ExcelExport.Tests.App;

/// <summary>
/// xUnit runs tests of one collection one after another, which these need because the dispatcher
/// and DeviceFolder.Unplug are static.
/// </summary>
[Collection(StandInCollection.Name)]
public class AppTests : IDisposable
{
    private const string Book = "Measurements.xlsx";
    private readonly ExcelState _excel = new();
    private DeviceFolder? _unit;
    private MauiApp? _app;
    private MainPage? _page;

    /// <summary>
    /// Start installs the dispatcher and creates its thread only on first use; later test instances
    /// get the running one.
    /// </summary>
    public AppTests() => UIKit.MainThreadDispatcher.Start();

    public void Dispose()
    {
        if (_app != null)
        {
            // Waited on synchronously because Dispose is not async, and done before disposing the
            // app because the commands come from its service provider.
            _app.Services.GetRequiredService<MacX2Commands>().DisconnectAsync().GetAwaiter().GetResult();
            _app.Dispose();
        }
        _unit?.Dispose();
        // Called whether or not this test made a unit, so none is left plugged for the next test.
        DeviceFolder.Unplug();
        _excel.Dispose();
    }

    private MainPage StartApp(bool withUnit, bool withSensor = false)
    {
        if (withUnit)
            _unit = new DeviceFolder(withAsyncFiles: false);
        else
            DeviceFolder.Unplug();
        _app = MauiProgram.CreateMauiApp();
        // Built through the main thread, where all later view access in these tests also happens.
        _page = Wait.OnMainThread(() => _app.Services.GetRequiredService<MainPage>());
        if (withSensor)
            _unit!.Drop("async/probestate/probestate.xml", DeviceFolder.SampleText("async/probestate/probestate.xml"));
        return _page;
    }

    private T View<T>(string name) where T : Element => _page!.FindByName<T>(name);

    private void Click(string button) => Wait.OnMainThread(() => { View<Button>(button).SendClicked(); return true; });

    private void OnMain(Action action) => Wait.OnMainThread(() => { action(); return true; });

    [Fact]
    public void PageIsJoinedToTheUnitAndShowsClockAndStation()
    {
        var page = StartApp(withUnit: true);

        Wait.Until(() => page.ViewModel.DeviceSerial == "SN20261", 20000);
        Wait.Until(() => View<Label>("stationName").Text == "Mac");
        Assert.Matches(@"^\d\d:\d\d$", View<Label>("statusTime").Text);
        Assert.Same(page.ViewModel, page.BindingContext);
        Assert.Equal("Device connected and initialized", View<Button>("DeviceHeaderButton").Text);

        DeviceFolder.Unplug();
        Wait.Until(() => View<Button>("DeviceHeaderButton").Text == "No instrmuent connected", 20000);
    }

    [Fact]
    public void ConnectExcelFillsTheWorkbookDropdownAndTheCellEntry()
    {
        var page = StartApp(withUnit: false);

        Click("ConnectExcelButton");

        var workbooks = View<CustomDropdown>("WorkbookDropdown");
        // Read on the main thread, where ItemsSource is filled. The list must hold exactly the two
        // workbooks, with the first selected and its sheet and active cell following.
        Wait.Until(() => Wait.OnMainThread(() => workbooks.ItemsSource?.Cast<string>().Count() == 2), 10000);
        Assert.Equal(new[] { Book, "Calibration.xlsx" }, Wait.OnMainThread(() => workbooks.ItemsSource.Cast<string>().ToArray()));
        Assert.Equal(Book, workbooks.SelectedItem);
        Wait.Until(() => (string?)View<CustomDropdown>("SheetDropdown").SelectedItem == "Sheet1");
        Wait.Until(() => Wait.OnMainThread(() => View<Entry>("CellEntry").Text) == "B3");

        // Excel reports addresses with $ signs, and the entry must show them stripped.
        _excel.Change(state => _excel.Workbook(state, Book)["activeCell"] = "$E$9");
        Click("GetActiveCellButton");
        Wait.Until(() => Wait.OnMainThread(() => View<Entry>("CellEntry").Text) == "E9");
        Assert.Equal("E9", page.ViewModel.Excel.SelectedCell);
    }

    [Fact]
    public void DropdownFollowsOnlyItsCurrentItems()
    {
        var first = new System.Collections.ObjectModel.ObservableCollection<string> { "Old.xlsx" };
        var dropdown = Wait.OnMainThread(() => new CustomDropdown { ItemsSource = first });
        var label = (Label)((Grid)dropdown.Content).Children[0];

        OnMain(() => dropdown.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<string> { Book });
        // Inserting into the replaced collection must leave the label alone, showing that the
        // dropdown stops following a collection once ItemsSource changes.
        OnMain(() => { first.Insert(0, "Stale.xlsx"); });
        Assert.Equal(Book, label.Text);
    }

    [Fact]
    public void CellEntryKeepsValidAddressesAndArrowsStayWithinTheRows()
    {
        var page = StartApp(withUnit: false);
        var entry = View<Entry>("CellEntry");

        // Focus is set through IView to imitate the user. On losing focus, lowercase input comes
        // back uppercased in both the entry and the view model.
        OnMain(() => { ((IView)entry).IsFocused = true; entry.Text = "c7"; ((IView)entry).IsFocused = false; });
        Assert.Equal(("C7", "C7"), (entry.Text, page.ViewModel.Excel.SelectedCell));

        // XFE is one column past XFD, Excel's last column. While focused, the entry only turns
        // red; on losing focus it returns to the last valid address.
        OnMain(() => { ((IView)entry).IsFocused = true; entry.Text = "XFE1"; });
        Assert.Equal(Colors.Red, entry.TextColor);
        OnMain(() => ((IView)entry).IsFocused = false);
        Assert.Equal("C7", entry.Text);
        Assert.Equal(Colors.Black, entry.TextColor);

        // Row 1048576 is Excel's last row. The up arrow raises the row number and stops there, and
        // the down arrow stops at row 1.
        OnMain(() => entry.Text = "B1048575");
        Click("UpArrowButton");
        Click("UpArrowButton");
        Assert.Equal("B1048576", entry.Text);
        OnMain(() => entry.Text = "A2");
        Click("DownArrowButton");
        Click("DownArrowButton");
        Assert.Equal(("A1", "A1"), (entry.Text, page.ViewModel.Excel.SelectedCell));
    }

    [Fact]
    public async Task LiveExportWritesMeasurementsAtTheCellAndMovesDown()
    {
        var page = StartApp(withUnit: true, withSensor: true);
        Wait.Until(() => page.ViewModel.ProbeKey == "Rf", 20000);
        Click("ConnectExcelButton");
        Wait.Until(() => page.ViewModel.Excel.SelectedCell == "B3", 10000);

        Click("ExportToggleButton");
        Assert.Equal("Stop Live Export", View<Button>("ExportToggleButton").Text);
        Assert.True(page.ViewModel.Excel.IsExportEnabled);
        await Task.Delay(2000);

        // With export on, one completed measurement should fill row 3 from B3 and move the entry
        // to B4.
        _unit!.Drop("async/measurement/measurement.xml", DeviceFolder.SampleText("async/measurement/measurement.xml"));
        Wait.Until(() => View<Entry>("CellEntry").Text == "B4", 20000);
        Assert.Equal(("M-0001", "80.1"), (_excel.Cell(Book, "Sheet1", "B3"), _excel.Cell(Book, "Sheet1", "F3")));

        Click("ExportToggleButton");
        Assert.Equal("Start Live Export", View<Button>("ExportToggleButton").Text);
        Assert.False(page.ViewModel.Excel.IsExportEnabled);
    }

    [Fact]
    public void DeviceHeaderShowsAndHidesTheDetails()
    {
        StartApp(withUnit: false);
        Assert.False(View<VisualElement>("DeviceDetails").IsVisible);

        Click("DeviceHeaderButton");
        Assert.True(View<VisualElement>("DeviceDetails").IsVisible);
        Assert.Equal(180, View<VisualElement>("DeviceChevron").Rotation);

        Click("DeviceHeaderButton");
        Assert.False(View<VisualElement>("DeviceDetails").IsVisible);
    }

    [Fact]
    public void WindowIsTitledItsPageWorksAfterReappearingAndStoppingReleasesSleepPrevention()
    {
        StartApp(withUnit: false);
        var application = _app!.Services.GetRequiredService<IApplication>();
        // Created from IApplication the way the platform delegate does at launch, so its title and
        // page can be checked.
        var window = Wait.OnMainThread(() => application.CreateWindow(new ActivationState(new MauiContext(_app.Services))));
        Assert.Equal("X2 Excel Export", window.Title);

        _page = (MainPage)Wait.OnMainThread(() => ((Shell)((Window)window).Page!).CurrentPage);
        OnMain(() => { _page.SendDisappearing(); _page.SendAppearing(); });
        Click("ConnectExcelButton");
        Wait.Until(() => Wait.OnMainThread(() => View<Entry>("CellEntry").Text) == "B3", 10000);

        var keepAlive = _app.Services.GetRequiredService<IKeepAliveManagerService>();
        keepAlive.UpdateDeviceStatus(true);
        keepAlive.UpdateSensorStatus(true);
        keepAlive.UpdateExcelConnectionStatus(true);
        keepAlive.UpdateExportStatus(true);
        Assert.True(keepAlive.IsPreventingSleep);

        // Stopping the window must end sleep prevention and clear the device flag that was set
        // just above.
        OnMain(window.Stopped);
        Assert.False(keepAlive.IsPreventingSleep);
        Assert.False(keepAlive.IsDeviceConnected);
    }
}
