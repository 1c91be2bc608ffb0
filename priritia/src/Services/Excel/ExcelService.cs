using System.Collections.ObjectModel;
using System.ComponentModel;
using priritia.ViewModels;
using priritia.Controllers;
using priritia.Services.Interfaces;

namespace priritia.Services.Excel;

/// <summary>
/// Excel service with specialized responsibilities.
/// Acts as facade/orchestrator for connection, monitoring, and communication concerns.
/// </summary>
public class ExcelService : IExcelService
{
    /// <summary>
    /// Used directly only to query the currently active workbook and sheet; listing, reading cells
    /// and writing go through _connectionManager.
    /// </summary>
    private readonly IExcelCommunicator _excelCommunicator;
    private readonly ExcelConnectionManager _connectionManager;
    private readonly ExcelMonitoringService _monitoringService;
    private readonly MacExcelController _excelController;
    /// <summary>
    /// Optional; every use is null-conditional, so the service works without keep-alive.
    /// </summary>
    private readonly KeepAliveController? _keepAliveController;
    
    // ViewModel integration
    private readonly ExcelViewModel _excelViewModel;

    public ExcelService(IExcelCommunicator excelCommunicator, ExcelConnectionManager connectionManager, ExcelMonitoringService monitoringService, MacExcelController excelController, ExcelViewModel excelViewModel, KeepAliveController? keepAliveController = null)
    {
        _excelCommunicator = excelCommunicator;
        _excelController = excelController;
        _connectionManager = connectionManager;
        _monitoringService = monitoringService;
        _keepAliveController = keepAliveController;
        _excelViewModel = excelViewModel;

        // Wire up events from specialized services
        _connectionManager.ConnectionChanged += OnConnectionChanged;
        // Subscriptions are never removed, so this instance stays alive as long as the connection
        // manager and monitoring service do.
        _connectionManager.ErrorOccurred += OnErrorOccurred;
        
        _monitoringService.WorkbookListChanged += OnWorkbookListChanged;
        _monitoringService.SheetListChanged += OnSheetListChanged;
        _monitoringService.ErrorOccurred += OnMonitoringErrorOccurred;
        _excelViewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Both collections are bound to the UI and are only changed inside MainThread calls.
        AvailableWorkbooks = new ObservableCollection<string>();
        AvailableSheets = new ObservableCollection<string>();
    }

    /// <summary>
    /// Gets whether Excel is currently connected
    /// </summary>
    public bool IsConnected => _connectionManager.IsConnected;

    /// <summary>
    /// Collection of available workbooks
    /// </summary>
    public ObservableCollection<string> AvailableWorkbooks { get; }

    /// <summary>
    /// Collection of available sheets for the selected workbook
    /// </summary>
    public ObservableCollection<string> AvailableSheets { get; }

    /// <summary>
    /// Currently selected cell
    /// </summary>
    public string ActiveCell => _connectionManager.ActiveCell;

    /// <summary>
    /// Gets or sets whether export operations are enabled
    /// </summary>
    public bool IsExportEnabled
    {
        // Falls back to false only if the controller is null; the constructor does not enforce
        // that.
        get => _excelController?.IsExportEnabled ?? false;
        set
        {
            _excelController?.SetExportEnabled(value);
            // Export state is copied to keep-alive so both stay in agreement.
            _keepAliveController?.UpdateExportStatus(value);
        }
    }

    /// <summary>
    /// Connect to Excel application
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // The follow-up steps and monitoring run only when the connection succeeds; on failure
        // false is returned with nothing else changed.
        var result = await _connectionManager.ConnectAsync();
        
        if (result)
        {
            // Connect via MacExcelController for export operations
            _excelController.ConnectToExcel();
            
            // Initialize data
            await RefreshWorkbooksAsync();
            // RefreshWorkbooksAsync has set SelectedWorkbook to the active or first workbook; it
            // is null only if none is open.
            if (!string.IsNullOrEmpty(_excelViewModel.SelectedWorkbook))
            {
                await RefreshActiveCellForWorkbookAsync(_excelViewModel.SelectedWorkbook);
                // Sheets are loaded before monitoring starts so StartMonitoringAsync hands the
                // monitor the real sheet selection.
                await RefreshSheetsAsync();
            }
            
            // Start monitoring
            await StartMonitoringAsync();
        }
        
        return result;
    }

    /// <summary>
    /// Disconnect from Excel application
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Monitoring is stopped first so a poll cannot reselect or report workbooks while the
        // connection is being torn down.
        await StopMonitoringAsync();
        await _connectionManager.DisconnectAsync();
        
        // Disconnect via MacExcelController
        _excelController.DisconnectFromExcel();

        // Called off the UI thread, clearing these bound collections directly could fail; callers
        // are expected to be on the main thread.
        AvailableWorkbooks.Clear();
        AvailableSheets.Clear();
    }


    /// <summary>
    /// Refresh available workbooks list
    /// </summary>
    public async Task RefreshWorkbooksAsync()
    {
        var workbooks = await _connectionManager.GetAvailableWorkbooksAsync();
        
        // 기존 Excel 선택 상태 확인하여 워크북 콤보박스 초기값 설정
        string? selectedWorkbook = null;
        if (workbooks.Any())
        {
            // Excel에서 현재 활성 워크북 확인
            var activeWorkbook = await _excelCommunicator.GetActiveWorkbookName();
            // The workbook active in the application wins; the first listed is used only if its
            // name comes back empty.
            selectedWorkbook = !string.IsNullOrEmpty(activeWorkbook) ? activeWorkbook : workbooks.First();
        }
        
        // Selection and list are set together on the main thread so bindings see a consistent
        // state. The monitor's sheet is reset to null.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // ViewModel의 워크북 선택 상태 업데이트 (Excel 상태 반영)
            _excelViewModel.SelectedWorkbook = selectedWorkbook;
            
            // Connection manager도 업데이트
            _connectionManager.SelectedWorkbook = selectedWorkbook;
            
            // Monitoring service current selection도 업데이트
            _monitoringService.SetCurrentSelections(selectedWorkbook, null);
            
            AvailableWorkbooks.Clear();
            foreach (var workbook in workbooks)
            {
                AvailableWorkbooks.Add(workbook);
            }
        });
        
        // UI가 업데이트된 후 워크북 변경 이벤트 발생
        if (!string.IsNullOrEmpty(selectedWorkbook))
        {
            // Raised only after the UI update has completed, and not when no workbook is open.
            WorkbookChanged?.Invoke(selectedWorkbook);
        }
    }

    /// <summary>
    /// Refresh available sheets for the selected workbook
    /// </summary>
    public async Task RefreshSheetsAsync()
    {
        // Sheets depend on the workbook, so with nothing selected the current sheet list is left
        // unchanged.
        if (string.IsNullOrEmpty(_excelViewModel.SelectedWorkbook))
            return;

        var sheets = await _connectionManager.GetAvailableSheetsAsync(_excelViewModel.SelectedWorkbook);
        
        // 기존 Excel 선택 상태 확인하여 초기값 설정
        string? selectedSheet = null;
        if (sheets.Any())
        {
            // Excel에서 현재 활성 시트 확인
            var activeSheet = await _excelCommunicator.GetActiveSheetName();
            // The application's active sheet is taken only when this workbook has a sheet of that
            // name, since it may belong to another workbook.
            selectedSheet = !string.IsNullOrEmpty(activeSheet) && sheets.Contains(activeSheet) ? activeSheet : sheets.First();
        }
        
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // ViewModel의 시트 선택 상태 업데이트 (Excel 상태 반영)
            _excelViewModel.SelectedSheet = selectedSheet;
            
            // Connection manager도 업데이트
            _connectionManager.SelectedSheet = selectedSheet;
            
            AvailableSheets.Clear();
            foreach (var sheet in sheets)
            {
                AvailableSheets.Add(sheet);
            }
        });
            
        // Monitoring service current selection도 업데이트
        if (!string.IsNullOrEmpty(selectedSheet))
        {
            // A null or empty selection leaves the monitor's previous sheet in place.
            _monitoringService.SetCurrentSelections(_excelViewModel.SelectedWorkbook, selectedSheet);
        }
        
        // Sheet 선택 변경 이벤트 발생
        if (!string.IsNullOrEmpty(selectedSheet))
        {
            SheetChanged?.Invoke(selectedSheet);
        }
    }

    /// <summary>
    /// Get the currently active cell in Excel
    /// </summary>
    public async Task<string> GetActiveCellAsync()
    {
        var result = await _connectionManager.GetActiveCellAsync();
        // Absolute markers are removed for display, e.g. "$B$3" → "B3"; null becomes empty.
        return string.IsNullOrEmpty(result) ? string.Empty : result.Replace("$", "");
    }

    /// <summary>
    /// Write data to the Excel sheet
    /// </summary>
    public async Task<bool> WriteToExcelAsync(string data, string? targetCell = null)
    {
        // A null targetCell is passed through; which cell is used then is decided by the
        // connection manager.
        var result = await _connectionManager.WriteToExcelAsync(data, targetCell);
        return result;
    }

    /// <summary>
    /// Start monitoring Excel objects for changes
    /// </summary>
    public async Task StartMonitoringAsync()
    {
        // Update monitoring service with current selections
        _monitoringService.SetCurrentSelections(_excelViewModel.SelectedWorkbook, _excelViewModel.SelectedSheet);
        // Selections are pushed first so the first poll (run immediately) compares against what
        // the UI shows.
        await _monitoringService.StartMonitoringAsync();
    }

    /// <summary>
    /// Stop monitoring Excel objects
    /// </summary>
    public async Task StopMonitoringAsync()
    {
        await _monitoringService.StopMonitoringAsync();
    }

    /// <summary>
    /// Get active cell for a specific workbook
    /// </summary>
    public async Task RefreshActiveCellForWorkbookAsync(string workbookName)
    {
        if (string.IsNullOrEmpty(workbookName))
            return;

        var cell = await _connectionManager.GetActiveCellForWorkbookAsync(workbookName);
        // Null stays null here, unlike GetActiveCellAsync; only the event below turns it into "".
        var cleanCell = string.IsNullOrEmpty(cell) ? cell : cell.Replace("$", "");

        
        // Update connection manager
        _connectionManager.ActiveCell = cleanCell;
        
        // Callers include thread-pool tasks, so the bound ViewModel and the event's listeners are
        // updated on the main thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // ViewModel의 SelectedCell도 업데이트하여 UI 버튼 상태 반영
            _excelViewModel.SelectedCell = cleanCell;

            SelectedCellChanged?.Invoke(cleanCell ?? "");
        });
    }

    // Events
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? ErrorOccurred;
    public event Action<string>? ActiveCellChanged;
    public event Action<string>? WorkbookChanged;
    public event Action<string>? SheetChanged;
    public event Action<string>? SelectedCellChanged;

    // Event handlers for specialized services
    private void OnConnectionChanged(bool isConnected)
    {
        // Update keep-alive controller with new connection status
        _keepAliveController?.UpdateExcelConnectionStatus(isConnected);
        // The keep-alive controller is updated before subscribers are told of the change.
        ConnectionChanged?.Invoke(isConnected);
    }

    private void OnErrorOccurred(string error)
    {
        ErrorOccurred?.Invoke(error);
    }

    private void OnWorkbookListChanged(WorkbookChangeResult result)
    {
        // Fire-and-forget off the timer thread; exceptions are caught inside because the Task is
        // discarded.
        _ = Task.Run(async () =>
        {
            try
            {
                // The async lambda runs its awaits on the main thread, so disconnecting keeps the
                // UI thread busy until it completes.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Update workbook collection
                    AvailableWorkbooks.Clear();
                    foreach (var workbook in result.WorkbookList)
                    {
                        // Empty names are dropped from the UI list but remain in
                        // result.WorkbookList.
                        if (!string.IsNullOrEmpty(workbook))
                        {
                            AvailableWorkbooks.Add(workbook);
                        }
                    }

                    if (result.ExcelClosed)
                    {
                        // Excel completely closed
                        AvailableSheets.Clear();
                        _excelViewModel.SelectedWorkbook = null;
                        _excelViewModel.SelectedSheet = null;
                        _excelViewModel.SelectedCell = null;
                        
                        // Disconnect from Excel
                        await _connectionManager.DisconnectAsync();
                        _excelController.DisconnectFromExcel();
                        // Stopping monitoring here disposes the timer whose callback raised this
                        // event; the closed state is final until ConnectAsync runs again.
                        await StopMonitoringAsync();
                        // Raised directly, separate from any ConnectionChanged the connection
                        // manager raises during its disconnect.
                        ConnectionChanged?.Invoke(false);
                    }
                    else
                    {
                        // Update selected workbook if needed
                        if (_excelViewModel.SelectedWorkbook != result.SelectedWorkbook)
                        {
                            _excelViewModel.SelectedWorkbook = result.SelectedWorkbook;
                            // The monitor's sheet is reset so the next sheet poll picks a sheet
                            // for the new workbook.
                            _monitoringService.SetCurrentSelections(result.SelectedWorkbook, null);
                            WorkbookChanged?.Invoke(result.SelectedWorkbook ?? "");
                        }

                        // Clear sheets if needed
                        if (result.ShouldClearSheets)
                        {
                            AvailableSheets.Clear();
                            _excelViewModel.SelectedSheet = null;
                            _excelViewModel.SelectedCell = null;
                        }
                    }
                });

                // Refresh sheets for the newly selected workbook
                if (result.ShouldRefreshSheets && !string.IsNullOrEmpty(result.SelectedWorkbook))
                {
                    // Runs outside the main-thread block; RefreshSheetsAsync marshals its own UI
                    // updates.
                    await RefreshSheetsAsync();
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Error handling workbook list change: {ex.Message}");
            }
        });
    }

    private void OnSheetListChanged(SheetChangeResult result)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Update sheet collection
                    AvailableSheets.Clear();
                    foreach (var sheet in result.SheetList)
                    {
                        if (!string.IsNullOrEmpty(sheet))
                        {
                            AvailableSheets.Add(sheet);
                        }
                    }

                    // Update selected sheet if needed
                    if (_excelViewModel.SelectedSheet != result.SelectedSheet)
                    {
                        _excelViewModel.SelectedSheet = result.SelectedSheet;
                        // Keeps the monitor from reporting its own choice back as a change on the
                        // next tick.
                        _monitoringService.SetCurrentSelections(_excelViewModel.SelectedWorkbook, result.SelectedSheet);
                        SheetChanged?.Invoke(result.SelectedSheet ?? "");
                    }

                    // Reset selected cell when sheet changes
                    if (result.SelectedSheet != _excelViewModel.SelectedSheet)
                    {
                        // Runs after the assignment above, so the two values are equal in that
                        // case and the cell is not reset here.
                        _excelViewModel.SelectedCell = null;
                    }
                });
                
                // Refresh active cell if required
                if (result.ShouldRefreshActiveCell && !string.IsNullOrEmpty(_excelViewModel.SelectedWorkbook))
                {
                    // Only when the monitor picked a sheet automatically; a kept selection leaves
                    // the cell as is.
                    await RefreshActiveCellForWorkbookAsync(_excelViewModel.SelectedWorkbook);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Error handling sheet list change: {ex.Message}");
            }
        });
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The sheet chosen on the page goes to the monitor, so its next sheet-list change keeps
        // it; a null or empty sheet leaves the monitor's sheet in place, as in RefreshSheetsAsync.
        if (e.PropertyName == nameof(ExcelViewModel.SelectedSheet) && !string.IsNullOrEmpty(_excelViewModel.SelectedSheet))
        {
            _monitoringService.SetCurrentSelections(_excelViewModel.SelectedWorkbook, _excelViewModel.SelectedSheet);
        }
    }

    private void OnMonitoringErrorOccurred(string error)
    {
        // Monitor messages already start with "Monitoring error:" or similar, so the text ends up
        // with that prefix twice.
        ErrorOccurred?.Invoke($"Monitoring error: {error}");
    }
}
