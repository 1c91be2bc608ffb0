using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using X2Sdk.Devices;
using X2Sdk.X2;
using priritia.Controllers;
using priritia.Services.Interfaces;
using priritia.Services;
using priritia.ViewModels;
using System.Text.RegularExpressions;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;

namespace priritia;

public partial class MainPage : ContentPage
{
    private MacX2Commands x2Commands;
    private readonly MacBaseUnit macBaseUnit;
    private readonly KeepAliveController _keepAliveController;
    private readonly IExcelCommunicator _excelCommunicator;
    private readonly MacExcelController _macExcelController;
    private readonly MainPageViewModel _viewModel;

    // Device section collapse state
    private bool _isDeviceExpanded = false;

    // Expose ViewModel for binding
    public MainPageViewModel ViewModel => _viewModel;

    // Cell navigation properties
    private int _minRow = 1;
    /// <summary>
    /// 1048576 is 2^20, the last row of a worksheet.
    /// </summary>
    private int _maxRow = 1048576; // Excel max rows
    private int _cellIndex = 1;
    private string _prevCellText = "A1";

    /// <summary>
    /// macBaseUnit is optional. The page runs with Excel features only when it is null.
    /// </summary>
    public MainPage(KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, MacExcelController macExcelController, MainPageViewModel viewModel, MacBaseUnit macBaseUnit = null)
        : this(viewModel)
    {
        // Store reference to MacBaseUnit if provided
        this.macBaseUnit = macBaseUnit;

        // Store keep-alive controller for connection management
        _keepAliveController = keepAliveController;

        // Store Excel communicator for service access
        _excelCommunicator = excelCommunicator;

        // Store Excel controller for manual connection control
        _macExcelController = macExcelController;

        // Store ViewModel for MVVM binding
        _viewModel = viewModel;

        // Initialize Cell Address to default (A1)
        _cellIndex = 1;
        _prevCellText = $"A{_cellIndex}";

        // Subscribe to MacBaseUnit composite device events if available
        if (this.macBaseUnit != null)
        {
            // Any failure while subscribing is ignored, so the page still builds without the
            // composite device alert.
            try
            {
                this.macBaseUnit.CompositeDeviceNeedsReconnection += OnCompositeDeviceDetected;
            }
            catch (Exception ex)
            {
            }
        }

        // InitializeComponent has run in the constructor chained above.

        // Set keep-alive controller in Excel communicator for connection tracking
        _excelCommunicator.SetKeepAliveController(_keepAliveController);

        // Initialize dropdown event subscriptions
        WorkbookDropdown.SelectionChanged += OnWorkbookDropdownSelectionChanged;
        SheetDropdown.SelectionChanged += OnSheetDropdownSelectionChanged;

        // Excel's active cell, read on connect and by "Get Active Cell", goes into the cell entry
        _viewModel.Excel.ActiveCellChanged += OnCurrentCellChanged;

        // Set ViewModel as BindingContext AFTER InitializeComponent
        BindingContext = _viewModel;

        // Initialize MacX2Commands
        if (macBaseUnit != null)
        {
            // x2Commands is set only here. Without a base unit, the device events below are never
            // subscribed.
            x2Commands = macBaseUnit.GetX2Commands();
            InitializeExcelController(macBaseUnit);
        }
        else
        {
            // Still set up controller even without device
            InitializeExcelController(macBaseUnit);
        }

        // Subscribe to X2 device events for connection status
        if (x2Commands != null)
        {
            x2Commands.DeviceConnected += OnX2DeviceConnected;
            x2Commands.DeviceDisconnected += OnX2DeviceDisconnected;
            x2Commands.DeviceError += OnX2DeviceError;
        }
    }

    private void OnX2DeviceConnected()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Set up X2 communication
                if (x2Commands != null)
                {
                    // Removing before adding keeps exactly one handler attached when the connected
                    // event fires more than once without a disconnect in between.
                    x2Commands.AsyncSensorDataReceived -= OnAsyncSensorDataReceived;
                    x2Commands.AsyncSensorDataReceived += OnAsyncSensorDataReceived;
                }
            }
            catch (Exception ex)
            {
            }
        });
    }


    private void OnX2DeviceDisconnected(string errorMessage)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Clean up X2 communication
                if (x2Commands != null)
                {
                    x2Commands.AsyncSensorDataReceived -= OnAsyncSensorDataReceived;
                }
            }
            catch (Exception ex)
            {
            }
        });
    }


    private void OnX2DeviceError(string errorMessage)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Handle specific error types
                if (errorMessage.Contains("LIBUSB_ERROR_IO"))
                {
                    // LIBUSB_ERROR_IO often indicates timing issues, try reconnecting
                    Task.Run(async () =>
                    {
                        try
                        {
                            // The order is to wait 1 s, disconnect, wait 2 s, then connect again.
                            // Each step awaits the previous one.
                            await Task.Delay(1000); // Wait for USB stack to settle
                            if (x2Commands != null)
                            {
                                // Disconnect and reconnect to reset USB stack
                                await x2Commands.DisconnectAsync();
                                await Task.Delay(2000);
                                await x2Commands.ConnectAsync();
                            }
                        }
                        catch (Exception reconnectEx)
                        {
                        }
                    });
                }
            }
            catch (Exception ex)
            {
            }
        });
    }

    private void OnCompositeDeviceDetected(object sender, CompositeDeviceEventArgs e)
    {
        // The lambda is async so DisplayAlert can be awaited on the main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await DisplayAlert("Device Connection Failed", 
                    "X2 Base unit tried to connect but failed. Try reconnecting the base unit.", "OK");
            }
            catch (Exception ex)
            {
            }
        });
    }

    // MainPage does not process sensor data - that is the responsibility of the measurement pages
    private void OnAsyncSensorDataReceived(string filePath, string xmlContent)
    {
        // Kept as a handler so it can be detached by the same method reference in the disconnect
        // and teardown paths.
        MainThread.BeginInvokeOnMainThread(() =>
        {
        });
    }

    /// <summary>
    /// Initialize Excel printing controller
    /// </summary>
    private void InitializeExcelController(MacBaseUnit macBaseUnit)
    {
        try
        {
            // Without a controller, no Excel events are hooked and no location provider is set.
            if (_macExcelController == null)
            {
                return;
            }

            // Subscribe to Excel controller events
            _macExcelController.ErrorOccurred += OnExcelErrorOccurred;
            _macExcelController.ExcelWriteFailed += OnExcelWriteFailed;
            _macExcelController.CurrentCellChanged += OnCurrentCellChanged;

            // Connect Excel controller to measurement source (MacBaseUnit handles lifecycle)
            if (macBaseUnit != null)
            {
                // A measurement source is connected only when a base unit exists. The handlers and
                // the location provider are set either way.
                _macExcelController.ConnectToMeasurementSource(macBaseUnit);
            }

            // Provide location resolver for unified service
            _macExcelController.SetLocationProvider(() =>
            {
                if (_viewModel?.Excel != null)
                {
                    return (_viewModel.Excel.SelectedWorkbook ?? "", _viewModel.Excel.SelectedSheet ?? "", _viewModel.Excel.SelectedCell ?? "A1");
                }
                return ("", "", "A1");
            });
        }
        catch (Exception ex)
        {
        }
    }

    private void OnExcelWriteFailed(string errorMessage)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var message = string.IsNullOrEmpty(errorMessage)
                    ? "Failed to write date/time to Excel. Please exit edit mode and try again."
                    : errorMessage;
                
                // The alert is awaited, so export is switched off only after the user dismisses
                // it.
                await DisplayAlert("Excel Export Failed", message, "OK");
                
                // Auto-stop the export since it's failing
                if (_viewModel?.Excel != null)
                {
                    // The export flag does not refresh the button by itself here, so
                    // UpdateExportButtonUI must follow every change to it.
                    _viewModel.Excel.IsExportEnabled = false;
                    UpdateExportButtonUI();
                }
            }
            catch (Exception ex)
            {
            }
        });
    }

    private void OnExcelErrorOccurred(string error)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
        });
    }

    private void OnCurrentCellChanged(string newCell)
    {
        // On the main thread the update runs at once instead of being queued, so the cell shown
        // does not lag behind the controller.
        if (MainThread.IsMainThread)
        {
            UpdateCellUI(newCell);
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateCellUI(newCell);
            });
        }
    }
    
    private void UpdateCellUI(string newCell)
    {
        try
        {
            if (!string.IsNullOrEmpty(newCell) && _viewModel?.Excel != null)
            {
                // Update ViewModel directly
                _viewModel.Excel.SelectedCell = newCell;
                
                // Also update UI Entry directly (avoid TwoWay binding conflicts)
                if (CellEntry != null)
                {
                    // Setting Text raises OnCellTextChanged, which writes the same value to
                    // SelectedCell again and recolours the Entry.
                    CellEntry.Text = newCell;
                }
                
                _prevCellText = newCell;
            }
        }
        catch (Exception ex)
        {
        }
    }

    private async void OnDisconnectExcelClicked(object sender, EventArgs e)
    {
        try
        {
            if (_viewModel?.Excel != null)
            {
                await _viewModel.Excel.DisconnectAsync();
            }
        }
        catch (Exception ex)
        {
            OnExcelErrorOccurred($"Failed to disconnect from Excel: {ex.Message}");
        }
    }

    private async void OnGetActiveCellClicked(object sender, EventArgs e)
    {
        try
        {
            if (_viewModel?.Excel != null)
            {
                await _viewModel.Excel.RefreshActiveCellAsync();
            }
        }
        catch (Exception ex)
        {
            OnExcelErrorOccurred($"Failed to get the active cell: {ex.Message}");
        }
    }

    private async void OnConnectExcelClicked(object sender, EventArgs e)
    {
        try
        {
            if (_viewModel?.Excel != null)
            {
                await _viewModel.Excel.ConnectToExcelAsync();
            }
        }
        catch (Exception ex)
        {
            OnExcelErrorOccurred($"Failed to connect to Excel: {ex.Message}");
        }
    }

    // Cell Entry event handlers
    private void OnCellTextChanged(object sender, TextChangedEventArgs e)
    {
        // SelectedCell receives the typed text even while it is invalid, and validity only changes
        // the colours here. The unfocus handler is what restores the last valid address.
        if (sender is Entry entry && !string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            var input = e.NewTextValue.Trim().ToUpper();
            
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.SelectedCell = input;
            }
            
            if (IsValidCellAddress(input))
            {
                entry.TextColor = Colors.Black;
                entry.BackgroundColor = Colors.Transparent;
            }
            else
            {
                entry.TextColor = Colors.Red;
                entry.BackgroundColor = Color.FromArgb("#FFEBEE");
            }
        }
        else if (sender is Entry entryEmpty && string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            entryEmpty.TextColor = Colors.Black;
            entryEmpty.BackgroundColor = Colors.Transparent;
        }
    }

    private bool IsValidCellAddress(string cellAddress)
    {
        if (string.IsNullOrWhiteSpace(cellAddress))
        {
            return false;
        }

        // Validate cell address format (e.g., A1, B2, AA100)
        var cellRegex = @"^([A-Z]{1,3})([1-9]\d*)$";
        var match = Regex.Match(cellAddress, cellRegex);
        
        if (!match.Success)
        {
            return false;
        }

        // Extract column and row
        var columnPart = match.Groups[1].Value;

        // Ensure column within Excel bounds (A..XFD) and row within limits
        if (columnPart.Length == 3 && (columnPart[0] > 'X' || (columnPart[0] == 'X' && columnPart[1] > 'F' || columnPart[0] == 'X' && columnPart[1] == 'F' && columnPart[2] > 'D')))
        {
            return false;
        }
        // Rows are accepted only in 1..1048576. The regex already rejects "0" and leading zeros,
        // such as "A01". A digit run too long for int fails TryParse and counts as invalid.
        return int.TryParse(match.Groups[2].Value, out int rowPart) && rowPart >= _minRow && rowPart <= _maxRow;
    }

    private void OnCellEntryFocused(object sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            entry.TextColor = Colors.Black;
            entry.BackgroundColor = Colors.Transparent;
            
            if (CellEntryContainer != null)
            {
                CellEntryContainer.Stroke = Color.FromArgb("#007AFF");
                CellEntryContainer.StrokeThickness = 1;
            }
        }
    }

    private void OnCellEntryUnfocused(object sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            var input = entry.Text?.Trim().ToUpper() ?? "";
            
            if (IsValidCellAddress(input))
            {
                // A valid address becomes the fallback that later invalid edits and the arrow
                // buttons return to.
                _prevCellText = input;
                entry.Text = _prevCellText;
                
                // Update Excel controller (no TwoWay conflicts)
                if (_viewModel?.Excel != null)
                {
                    _viewModel.Excel.SelectedCell = input;
                }
            }
            else
            {
                // Invalid input - restore previous value
                entry.Text = _prevCellText;
            }
            
            // Reset Entry visual style manually (since we're not using TwoWay binding)
            entry.TextColor = Colors.Black;
            entry.BackgroundColor = Colors.Transparent;
            
            // Reset border styling
            if (CellEntryContainer != null)
            {
                CellEntryContainer.Stroke = Color.FromArgb("#E0E0E0");
                CellEntryContainer.StrokeThickness = 1;
            }
        }
    }

    private void OnCellEntryCompleted(object sender, EventArgs e)
    {
        if (sender is Entry entry)
        {
            // Unfocusing raises OnCellEntryUnfocused, which validates and commits the typed
            // address.
            entry.Unfocus();
        }
    }

    private void OnUpArrowTapped(object sender, EventArgs e)
    {
        // A null Text falls back to the last valid address. Empty text comes back unchanged from
        // IncrementCellRow, so nothing is updated.
        var currentCell = CellEntry?.Text?.Trim().ToUpper() ?? _prevCellText;
        var nextCell = IncrementCellRow(currentCell);
        
        // An unchanged result means the row is at a bound or the text is invalid. In that case
        // neither the Entry nor the ViewModel is touched.
        if (nextCell != currentCell)
        {
            _prevCellText = nextCell;
            if (CellEntry != null)
            {
                CellEntry.Text = nextCell;
            }
            
            // Also update ViewModel explicitly
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.SelectedCell = nextCell;
            }
        }
    }

    private void OnDownArrowTapped(object sender, EventArgs e)
    {
        // A null Text falls back to the last valid address, as in the up arrow handler.
        var currentCell = CellEntry?.Text?.Trim().ToUpper() ?? _prevCellText;
        var nextCell = DecrementCellRow(currentCell);
        
        // An unchanged result means the row is at a bound or the text is invalid. In that case
        // neither the Entry nor the ViewModel is touched.
        if (nextCell != currentCell)
        {
            _prevCellText = nextCell;
            if (CellEntry != null)
            {
                CellEntry.Text = nextCell;
            }
            
            // Also update ViewModel explicitly
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.SelectedCell = nextCell;
            }
        }
    }
    
    /// <summary>
    /// Update Export button UI to show current state
    /// </summary>
    private void UpdateExportButtonUI()
    {
        // The button is looked up by name. If it is missing or not a Button, nothing changes.
        if (FindByName("ExportToggleButton") is Button exportButton)
        {
            if (_viewModel?.Excel != null)
            {
                // Update button text and color based on export state
                exportButton.Text = _viewModel.Excel.IsExportEnabled 
                    ? "Stop Live Export" 
                    : "Start Live Export";
                
                exportButton.BackgroundColor = _viewModel.Excel.IsExportEnabled 
                    ? Color.FromArgb("#E57373") // Red when active
                    : Color.FromArgb("#2196F3"); // Blue when inactive
            }
        }
    }

    /// <summary>
    /// Handle Export button click to toggle export state
    /// </summary>
    private void OnExportToggleClicked(object sender, EventArgs e)
    {
        if (_viewModel?.Excel != null)
        {
            // Toggles the current state, so repeated clicks alternate between starting and
            // stopping.
            _viewModel.Excel.IsExportEnabled = !_viewModel.Excel.IsExportEnabled;
            UpdateExportButtonUI();
        }
    }

    /// <summary>
    /// Increment cell row
    /// </summary>
    private string IncrementCellRow(string cellAddress)
    {
        if (string.IsNullOrWhiteSpace(cellAddress))
        {
            return cellAddress;
        }

        var cellRegex = @"^([A-Z]{1,3})([1-9]\d*)$";
        var match = Regex.Match(cellAddress, cellRegex);
        
        if (!match.Success)
        {
            return cellAddress;
        }

        var columnPart = match.Groups[1].Value;
        // Same A..XFD column bound as IsValidCellAddress. An out-of-range column such as "XFE" is
        // returned unchanged, so the arrow handlers see no change and do nothing.
        if (columnPart.Length == 3 && (columnPart[0] > 'X' || (columnPart[0] == 'X' && columnPart[1] > 'F' || columnPart[0] == 'X' && columnPart[1] == 'F' && columnPart[2] > 'D')))
        {
            return cellAddress;
        }
        // The strict "<" keeps the result at or below _maxRow. For example, B1048575 becomes
        // B1048576, while B1048576 is returned as is. A row too long for int makes TryParse fail
        // and also returns the input unchanged.
        if (int.TryParse(match.Groups[2].Value, out int rowPart) && rowPart < _maxRow)
        {
            var incrementedRow = rowPart + 1;
            return $"{columnPart}{incrementedRow}";
        }

        return cellAddress;
    }

    /// <summary>
    /// Decrement cell row
    /// </summary>
    private string DecrementCellRow(string cellAddress)
    {
        if (string.IsNullOrWhiteSpace(cellAddress))
        {
            return cellAddress;
        }

        var cellRegex = @"^([A-Z]{1,3})([1-9]\d*)$";
        var match = Regex.Match(cellAddress, cellRegex);
        
        if (!match.Success)
        {
            return cellAddress;
        }

        var columnPart = match.Groups[1].Value;
        if (columnPart.Length == 3 && (columnPart[0] > 'X' || (columnPart[0] == 'X' && columnPart[1] > 'F' || columnPart[0] == 'X' && columnPart[1] == 'F' && columnPart[2] > 'D')))
        {
            return cellAddress;
        }
        // The strict ">" keeps the row at or above _minRow. For example, A2 becomes A1, while A1
        // is returned unchanged.
        if (int.TryParse(match.Groups[2].Value, out int rowPart) && rowPart > _minRow)
        {
            var decrementedRow = rowPart - 1;
            return $"{columnPart}{decrementedRow}";
        }

        return cellAddress;
    }

    /// <summary>
    /// Handle workbook dropdown selection changed
    /// </summary>
    private void OnWorkbookDropdownSelectionChanged(string selectedWorkbook)
    {
        // An empty selection is ignored, so the previously selected workbook stays in effect.
        if (!string.IsNullOrEmpty(selectedWorkbook))
        {
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.SelectedWorkbook = selectedWorkbook;
            }
        }
    }

    /// <summary>
    /// Handle sheet dropdown selection changed
    /// </summary>
    private void OnSheetDropdownSelectionChanged(string selectedSheet)
    {
        // An empty selection is ignored, so the previously selected sheet stays in effect.
        if (!string.IsNullOrEmpty(selectedSheet))
        {
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.SelectedSheet = selectedSheet;
            }
        }
    }

    // Device section header tap
    private void OnDeviceHeaderTapped(object sender, EventArgs e)
    {
        try
        {
            _isDeviceExpanded = !_isDeviceExpanded;
            
            // Toggle device connection details section visibility
            if (DeviceDetails != null)
            {
                DeviceDetails.IsVisible = _isDeviceExpanded;
            }
            
            // Rotate device connection chevron 0° to 180°
            if (DeviceChevron != null)
            {
                // 180 degrees points the chevron the other way to show the section is expanded.
                DeviceChevron.Rotation = _isDeviceExpanded ? 180 : 0;
            }
        }
        catch (Exception ex)
        {
        }
    }

    // Cell Entry Box Tap Handler
    private void OnContentAreaTapped(object sender, EventArgs e)
    {
        // Unfocusing here also runs the unfocused handler, which validates the text or restores
        // the last valid cell.
        if (CellEntry.IsFocused)
        {
            CellEntry.Unfocus();
        }
        
        // Reset border styling
        if (CellEntryContainer != null)
        {
            CellEntryContainer.Stroke = Color.FromArgb("#E0E0E0");
            CellEntryContainer.StrokeThickness = 1;
        }
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        try
        {
            // The page is torn down once its handler is disconnected, when it leaves for good; a
            // page that disappears and appears again keeps its ViewModel and handlers.
            if (args.NewHandler != null)
                return;

            // The ViewModel is disposed before any event is detached.
            _viewModel?.Dispose();
            
            // Unsubscribe from X2 device events
            if (x2Commands != null)
            {
                x2Commands.DeviceConnected -= OnX2DeviceConnected;
                x2Commands.DeviceDisconnected -= OnX2DeviceDisconnected;
                x2Commands.DeviceError -= OnX2DeviceError;
                x2Commands.AsyncSensorDataReceived -= OnAsyncSensorDataReceived;
            }
            
            // Unsubscribe from MacBaseUnit composite device events
            if (macBaseUnit != null)
            {
                macBaseUnit.CompositeDeviceNeedsReconnection -= OnCompositeDeviceDetected;
            }
            
            // Unsubscribe from Excel controller events
            if (_macExcelController != null)
            {
                _macExcelController.ErrorOccurred -= OnExcelErrorOccurred;
                _macExcelController.ExcelWriteFailed -= OnExcelWriteFailed;
                _macExcelController.CurrentCellChanged -= OnCurrentCellChanged;
            }
            if (_viewModel?.Excel != null)
            {
                _viewModel.Excel.ActiveCellChanged -= OnCurrentCellChanged;
            }
            
            // Unsubscribe from dropdown events
            if (WorkbookDropdown != null)
            {
                WorkbookDropdown.SelectionChanged -= OnWorkbookDropdownSelectionChanged;
            }
            if (SheetDropdown != null)
            {
                SheetDropdown.SelectionChanged -= OnSheetDropdownSelectionChanged;
            }
        }
        catch (Exception ex)
        {
        }
        finally
        {
            // Running this in finally makes sure the base handler is called even if detaching an
            // event throws.
            base.OnHandlerChanging(args);
        }
    }

}
