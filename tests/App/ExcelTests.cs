/*
 * Exercises ExcelCommunicator against ExcelState, then the layers built on it. One test assembles
 * ExcelService from a connection manager, a monitoring service, a controller and a view model that
 * all share one communicator; another runs ExcelMonitoringService on its own. Mid-test,
 * ExcelState.Change makes Excel stop running, enter cell editing, or gain and lose workbooks and
 * sheets, and the tests check how each layer reports this. View-model collections are read through
 * Wait.OnMainThread because they are updated on the main thread.
 */
using Microsoft.Extensions.Logging.Abstractions;
using priritia.Controllers;
using priritia.Services;
using priritia.Services.Excel;
using priritia.Services.Export;
using priritia.ViewModels;

namespace X2ExcelExport.Tests.App;

[Collection(StandInCollection.Name)]
public class ExcelTests : IDisposable
{
    private const string Book = "Measurements.xlsx";
    private readonly ExcelState _excel = new();
    private readonly ExcelCommunicator _communicator = new();

    public ExcelTests() => UIKit.MainThreadDispatcher.Start();

    public void Dispose() => _excel.Dispose();

    [Fact]
    public async Task CommunicatorReadsExcelsWorkbooksSheetsAndCells()
    {
        // While Excel runs this returns a non-empty string; after running is set to false it
        // returns an empty one.
        Assert.Equal("16.92", await _communicator.ConnectToExcel());
        Assert.Equal(new[] { Book, "Calibration.xlsx" }, await _communicator.GetOpenedWorkbooks());
        Assert.Equal(new[] { "Data", "Summary" }, await _communicator.GetAllSheetsForWorkbook("Calibration.xlsx"));
        Assert.Equal(Book, await _communicator.GetActiveWorkbookName());
        Assert.Equal("Sheet1", await _communicator.GetActiveSheetName());
        // The communicator reports cells in absolute form with dollar signs.
        Assert.Equal("$A$1", await _communicator.GetActiveCellForWorkbook("Calibration.xlsx"));

        // A missing workbook raises InvalidOperationException with Excel's own message, including
        // its curly apostrophe.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => _communicator.GetAllSheetsForWorkbook("Gone.xlsx"));
        Assert.Contains("Can’t get workbook \"Gone.xlsx\"", missing.Message);

        _excel.Change(state => state["running"] = false);
        Assert.Equal("", await _communicator.ConnectToExcel());
        // Once Excel is not running, listing workbooks gives an empty list, but asking for the
        // active workbook throws.
        Assert.Empty(await _communicator.GetOpenedWorkbooks());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _communicator.GetActiveWorkbookName());
    }

    [Fact]
    public async Task CommunicatorWritesRowsAndColumnsUntilACellIsEdited()
    {
        // Each inner list is one row written rightwards from the start cell, and the next list
        // starts one row lower in the same column. Here Y9, Z9 and AA9 take the first row and Y10
        // takes d. Quotes in values are kept.
        await _communicator.WriteDataToSpecificLocation(Book, "Results", "$Y$9", new()
        {
            new() { "a \"quoted\" value", "b", "c" },
            new() { "d" }
        });
        Assert.Equal(("a \"quoted\" value", "c", "d"), (_excel.Cell(Book, "Results", "Y9"), _excel.Cell(Book, "Results", "AA9"), _excel.Cell(Book, "Results", "Y10")));

        // Each key is a column offset from C5, and each pair fills two adjacent cells with value
        // then unit. Offset 4 gives G5 and H5; the empty unit leaves H5 unwritten.
        await _communicator.WriteDataToSpecificColumns(Book, "Sheet1", "C5", new()
        {
            [0] = ("80.1", "kV"),
            [4] = ("1", "")
        });
        Assert.Equal(("80.1", "kV", "1", null), (_excel.Cell(Book, "Sheet1", "C5"), _excel.Cell(Book, "Sheet1", "D5"),
            _excel.Cell(Book, "Sheet1", "G5"), _excel.Cell(Book, "Sheet1", "H5")));

        // While a cell is being edited, the write throws and nothing is written.
        _excel.Change(state => state["editing"] = true);
        var editing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _communicator.WriteDataToSpecificColumns(Book, "Sheet1", "A1", new() { [0] = ("x", "") }));
        Assert.Contains("being edited", editing.Message);
        Assert.Null(_excel.Cell(Book, "Sheet1", "A1"));
    }

    [Fact]
    public void ExportStatusIsHandedToKeepAlive()
    {
        var keepAlive = new KeepAliveManagerService(NullLogger<KeepAliveManagerService>.Instance);
        // Without a keep-alive controller the status goes nowhere; after SetKeepAliveController it
        // reaches the service.
        _communicator.UpdateExportStatus(true, Book);
        Assert.False(keepAlive.IsExportEnabled);

        _communicator.SetKeepAliveController(new KeepAliveController(keepAlive));
        _communicator.UpdateExportStatus(true, Book);
        Assert.True(keepAlive.IsExportEnabled);
    }

    [Fact]
    public async Task ServiceConnectsFillsTheSelectionWritesAndDisconnects()
    {
        var keepAlive = new KeepAliveManagerService(NullLogger<KeepAliveManagerService>.Instance);
        var keepAliveController = new KeepAliveController(keepAlive);
        var manager = new ExcelConnectionManager(_communicator);
        var monitor = new ExcelMonitoringService(_communicator);
        var controller = new MacExcelController(_communicator, new X2FormatService());
        var viewModel = new ExcelViewModel(keepAliveController, _communicator);
        var service = new ExcelService(_communicator, manager, monitor, controller, viewModel, keepAliveController);
        // The view model gets the service only after the service is built, because the service
        // itself takes the view model.
        viewModel.SetExcelService(service);

        Assert.True(await service.ConnectAsync());

        Assert.True(viewModel.IsExcelConnected);
        Assert.True(keepAlive.IsExcelConnected);
        Assert.Equal(new[] { Book, "Calibration.xlsx" }, Wait.OnMainThread(() => viewModel.WorkbookOptions.ToArray()));
        Assert.Equal(Book, viewModel.SelectedWorkbook);
        Assert.Equal(new[] { "Sheet1", "Results", "Notes" }, Wait.OnMainThread(() => viewModel.SheetOptions.ToArray()));
        Assert.Equal("Sheet1", viewModel.SelectedSheet);
        // The selection is filled from Excel's active workbook, sheet and cell.
        Assert.Equal("B3", viewModel.SelectedCell);

        Assert.True(await service.WriteToExcelAsync("note", "D7"));
        Assert.Equal("note", _excel.Cell(Book, "Sheet1", "D7"));

        // The monitor's first poll, started by ConnectAsync, lands before the workbook changes.
        await Task.Delay(1000);

        // Another workbook brings its own sheets and cell, and the bound cell changes on the main thread.
        var cellThreads = new System.Collections.Concurrent.ConcurrentQueue<bool>();
        // Records whether each SelectedCell change was raised on the main thread.
        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ExcelViewModel.SelectedCell)) cellThreads.Enqueue(Microsoft.Maui.ApplicationModel.MainThread.IsMainThread); };
        var sheetEvents = new System.Collections.Concurrent.ConcurrentQueue<string?>();
        viewModel.SheetChanged += sheetEvents.Enqueue;
        // Choosing another workbook makes the view model load that workbook's sheets and active
        // cell. Calibration.xlsx reports $A$1, which appears here as A1.
        Wait.OnMainThread(() => viewModel.SelectedWorkbook = "Calibration.xlsx");
        Wait.Until(() => Wait.OnMainThread(() => viewModel.SheetOptions.ToArray()).SequenceEqual(new[] { "Data", "Summary" }) && viewModel.SelectedCell == "A1" && sheetEvents.Contains("Data"), 10000);
        Assert.Equal("Data", viewModel.SelectedSheet);
        Assert.All(cellThreads, Assert.True);

        // The sheet chosen on the page stays when the monitor next reports the workbook's sheets.
        Wait.OnMainThread(() => viewModel.SelectedSheet = "Summary");
        // Adds a sheet to Calibration.xlsx. The monitor's next poll reports the new list, and the
        // wait allows up to 15 seconds.
        _excel.Change(state => _excel.Workbook(state, "Calibration.xlsx")["sheets"]!["Added"] = new System.Text.Json.Nodes.JsonObject());
        Wait.Until(() => Wait.OnMainThread(() => viewModel.SheetOptions.Contains("Added")), 15000);
        Assert.Equal("Summary", viewModel.SelectedSheet);

        await service.DisconnectAsync();
        Assert.False(service.IsConnected);
        Assert.False(keepAlive.IsExcelConnected);
        // Disconnecting empties both option lists, and later writes return false instead of
        // throwing.
        Assert.Empty(Wait.OnMainThread(() => viewModel.WorkbookOptions.ToArray()));
        Assert.Empty(Wait.OnMainThread(() => viewModel.SheetOptions.ToArray()));
        Assert.False(await service.WriteToExcelAsync("late", "D8"));
    }

    [Fact]
    public async Task MonitoringReportsWorkbookChangesAndExcelClosing()
    {
        var monitor = new ExcelMonitoringService(_communicator);
        var workbookChanges = new System.Collections.Concurrent.BlockingCollection<WorkbookChangeResult>();
        var sheetChanges = new System.Collections.Concurrent.BlockingCollection<SheetChangeResult>();
        monitor.WorkbookListChanged += workbookChanges.Add;
        monitor.SheetListChanged += sheetChanges.Add;
        WorkbookChangeResult NextWorkbookChange() => Assert.IsType<WorkbookChangeResult>(workbookChanges.Take(new CancellationTokenSource(15000).Token));
        // Selections are set before monitoring starts, so the first report is compared against
        // them.
        monitor.SetCurrentSelections(Book, "Sheet1");

        await monitor.StartMonitoringAsync();
        try
        {
            var first = NextWorkbookChange();
            // The first poll keeps the selected workbook and, since it is unchanged, asks for no
            // sheet refresh.
            Assert.Equal((Book, false), (first.SelectedWorkbook, first.ShouldRefreshSheets));
            Assert.Equal("Sheet1", sheetChanges.Take(new CancellationTokenSource(5000).Token).SelectedSheet);

            _excel.Change(state => state["workbooks"]!.AsArray().Add(new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = "New.xlsx", ["activeSheet"] = "Sheet1", ["activeCell"] = "$A$1",
                ["sheets"] = new System.Text.Json.Nodes.JsonObject { ["Sheet1"] = new System.Text.Json.Nodes.JsonObject() }
            }));
            var added = NextWorkbookChange();
            Assert.Equal(new[] { Book, "Calibration.xlsx", "New.xlsx" }, added.WorkbookList);
            // A new workbook extends the list but leaves the selection alone.
            Assert.Equal(Book, added.SelectedWorkbook);

            // Removes the first workbook, which is the selected one. The selection moves to
            // Calibration.xlsx with its sheets cleared and refreshed, and its sheet report picks
            // Data and asks for the active cell to be refreshed.
            _excel.Change(state => state["workbooks"]!.AsArray().RemoveAt(0));
            var closed = NextWorkbookChange();
            Assert.Equal(("Calibration.xlsx", true, true), (closed.SelectedWorkbook, closed.ShouldClearSheets, closed.ShouldRefreshSheets));
            var sheets = sheetChanges.Take(new CancellationTokenSource(5000).Token);
            Assert.Equal(("Data", true), (sheets.SelectedSheet, sheets.ShouldRefreshActiveCell));

            _excel.Change(state => state["running"] = false);
            // When Excel stops running, the report says Excel closed and clears the selection.
            var quit = NextWorkbookChange();
            Assert.True(quit.ExcelClosed);
            Assert.Null(quit.SelectedWorkbook);
        }
        finally
        {
            // Stops polling even when an assertion fails, so the monitor does not outlive the
            // test.
            await monitor.StopMonitoringAsync();
        }
    }
}
