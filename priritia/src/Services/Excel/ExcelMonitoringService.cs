using priritia.Services.Interfaces;

namespace priritia.Services.Excel;

/// <summary>
/// Service responsible for monitoring Excel workbook and sheet changes.
/// Handles periodic polling and event generation for Excel object changes.
/// </summary>
public class ExcelMonitoringService
{
    /// <summary>
    /// Only used to read the workbook list and the sheet list of the selected workbook; each poll
    /// issues at most one call of each.
    /// </summary>
    private readonly IExcelCommunicator _excelCommunicator;
    
    // Monitoring state
    private Timer? _monitoringTimer;
    /// <summary>
    /// Guards against starting a second timer and makes a callback that is still queued return
    /// early once StopMonitoringAsync has run.
    /// </summary>
    private bool _isMonitoring;
    /// <summary>
    /// Compared with SetEquals, so reordering workbooks raises no event while adding, closing or
    /// renaming one does. Starts empty, so the first poll that finds any workbook always reports.
    /// </summary>
    private HashSet<string> _lastKnownWorkbooks = new();
    private HashSet<string> _lastKnownSheets = new();
    /// <summary>
    /// Workbook whose sheets _lastKnownSheets describes. When the selection moves to another
    /// workbook the sheet set is cleared, so the new workbook's sheets are always reported once.
    /// </summary>
    private string? _lastMonitoredWorkbook;
    
    // Current selection state for monitoring
    private string? _currentSelectedWorkbook;
    /// <summary>
    /// Written both by the timer thread (Handle* methods) and by callers on the UI thread through
    /// SetCurrentSelections, with no lock between them.
    /// </summary>
    private string? _currentSelectedSheet;

    public ExcelMonitoringService(IExcelCommunicator excelCommunicator)
    {
        _excelCommunicator = excelCommunicator;
    }

    /// <summary>
    /// Start monitoring Excel objects for changes
    /// </summary>
    public Task StartMonitoringAsync()
    {
        // A second start would leak the first timer, leaving two callbacks polling in parallel.
        if (_isMonitoring)
            return Task.CompletedTask;

        _isMonitoring = true;
        // Due time zero makes the first poll run at once on a thread-pool thread, then every 5
        // seconds. The timer does not wait for a slow poll, so callbacks can overlap.
        _monitoringTimer = new Timer(MonitoringCallback, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stop monitoring Excel objects
    /// </summary>
    public Task StopMonitoringAsync()
    {
        // The flag is cleared before disposing because Dispose does not cancel a callback already
        // running. That callback still sees stale sets and may raise one more event.
        _isMonitoring = false;
        _monitoringTimer?.Dispose();
        _monitoringTimer = null;
        // Clearing the known sets means a later restart reports the full workbook and sheet lists
        // again instead of only changes.
        _lastKnownWorkbooks.Clear();
        _lastKnownSheets.Clear();
        _lastMonitoredWorkbook = null;
        _currentSelectedWorkbook = null;
        _currentSelectedSheet = null;
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Set current selections for monitoring
    /// </summary>
    public void SetCurrentSelections(string? workbook, string? sheet)
    {
        // Either value may be null; a null sheet makes the next sheet change pick the first sheet.
        _currentSelectedWorkbook = workbook;
        _currentSelectedSheet = sheet;
    }

    /// <summary>
    /// Monitoring timer callback - checks for workbook and sheet changes
    /// </summary>
    private async void MonitoringCallback(object? state)
    {
        // async void: any exception escaping here would be unobservable on the timer thread, so
        // everything is caught and turned into ErrorOccurred.
        if (!_isMonitoring)
            return;

        try
        {
            // Workbooks are checked first because HandleWorkbookChanges can replace
            // _currentSelectedWorkbook, and the sheet check in the same tick must use the new
            // workbook.
            await CheckWorkbookChangesAsync();
            await CheckSheetChangesAsync();
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Monitoring error: {ex.Message}");
        }
    }

    /// <summary>
    /// Check for changes in opened workbooks
    /// </summary>
    private async Task CheckWorkbookChangesAsync()
    {
        try
        {
            // Get currently opened workbooks
            var currentWorkbooks = await _excelCommunicator.GetOpenedWorkbooks();
            // A null list from the communicator counts as no open workbooks, which
            // HandleWorkbookChanges reports as the application being closed.
            var currentWorkbooksSet = new HashSet<string>(currentWorkbooks ?? new List<string>());

            // Check for changes
            if (!_lastKnownWorkbooks.SetEquals(currentWorkbooksSet))
            {
                // Update known workbooks
                _lastKnownWorkbooks = currentWorkbooksSet;

                // Notify about workbook changes
                var result = HandleWorkbookChanges(currentWorkbooks ?? new List<string>());
                // Raised on the timer thread; handlers must marshal to the UI thread themselves.
                WorkbookListChanged?.Invoke(result);
            }
        }
        catch (TimeoutException)
        {
            // Timeouts are ignored
        }
        catch (Exception ex)
        {
            // Timeouts fall into the catch above and are ignored, so a slow application only
            // delays detection to the next tick.
            ErrorOccurred?.Invoke($"Workbook monitoring error: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle workbook list changes logic
    /// </summary>
    private WorkbookChangeResult HandleWorkbookChanges(List<string> currentWorkbooks)
    {
        // Defaults are all false/empty; each branch below sets only the flags it needs.
        var result = new WorkbookChangeResult();

        // Check if Excel is completely closed
        if (currentWorkbooks.Count == 0)
        {
            // An empty list, including a null result, is treated as the application having closed,
            // not as "no workbooks open".
            result.ExcelClosed = true;
            result.WorkbookList = new List<string>();
            result.SelectedWorkbook = null;
            result.ShouldClearSheets = true;
            
            // Reset monitoring state
            _currentSelectedWorkbook = null;
            // Clearing both selections makes the first workbook seen after a reopen be picked by
            // the no-selection branch.
            _currentSelectedSheet = null;
            
            return result;
        }

        // Excel has workbooks open
        result.WorkbookList = currentWorkbooks.ToList();
        // From here on the list is non-empty, so the Count > 0 tests below are always true and
        // their else branch is never reached.
        result.ExcelClosed = false;

        // Determine selected workbook
        if (!string.IsNullOrEmpty(_currentSelectedWorkbook) && 
            currentWorkbooks.Contains(_currentSelectedWorkbook))
        {
            // Current selection still exists - keep it
            result.SelectedWorkbook = _currentSelectedWorkbook;
            // ShouldRefreshSheets stays false: the selected workbook is unchanged, so the sheet
            // poll handles its sheets.
            result.ShouldClearSheets = false;
        }
        else if (!string.IsNullOrEmpty(_currentSelectedWorkbook) && 
                 !currentWorkbooks.Contains(_currentSelectedWorkbook))
        {
            // Current selection was closed - select first available workbook
            if (currentWorkbooks.Count > 0)
            {
                // Fallback is the first name in the order the communicator returned. Example:
                // selected "B" closed, list ["A","C"] → "A".
                result.SelectedWorkbook = currentWorkbooks[0];
                result.ShouldClearSheets = true;
                result.ShouldRefreshSheets = true;
                
                // Update monitoring state
                _currentSelectedWorkbook = result.SelectedWorkbook;
                // A sheet name from the closed workbook must not carry over; a null sheet lets
                // HandleSheetChanges pick the new workbook's first sheet.
                _currentSelectedSheet = null; // Reset sheet selection
            }
            else
            {
                // No workbooks available
                result.SelectedWorkbook = null;
                result.ShouldClearSheets = true;
                _currentSelectedWorkbook = null;
                _currentSelectedSheet = null;
            }
        }
        else if (string.IsNullOrEmpty(_currentSelectedWorkbook) && currentWorkbooks.Count > 0)
        {
            // No current selection but workbooks available - select first one
            result.SelectedWorkbook = currentWorkbooks[0];
            result.ShouldClearSheets = true;
            result.ShouldRefreshSheets = true;
            
            // Setting the selection here also makes CheckSheetChangesAsync in the same tick switch
            // to this workbook and reset its sheet set.
            _currentSelectedWorkbook = result.SelectedWorkbook;
            _currentSelectedSheet = null;
        }

        return result;
    }

    /// <summary>
    /// Check for changes in workbook sheets
    /// </summary>
    private async Task CheckSheetChangesAsync()
    {
        try
        {
            // Only monitor sheets if we have a workbook selected
            if (string.IsNullOrEmpty(_currentSelectedWorkbook))
                return;

            // If workbook changed, clear sheet tracking
            if (_lastMonitoredWorkbook != _currentSelectedWorkbook)
            {
                // Without the reset, two workbooks with identical sheet names would compare equal
                // and the new workbook's list would never be published.
                _lastKnownSheets.Clear();
                _lastMonitoredWorkbook = _currentSelectedWorkbook;
            }

            // Get current sheets for the selected workbook
            var currentSheets = await _excelCommunicator.GetAllSheetsForWorkbook(_currentSelectedWorkbook);
            // A null sheet list becomes empty; if a sheet was selected, HandleSheetChanges then
            // clears the selection.
            var currentSheetsSet = new HashSet<string>(currentSheets ?? new List<string>());

            // Check for changes
            if (!_lastKnownSheets.SetEquals(currentSheetsSet))
            {
                // Update known sheets
                _lastKnownSheets = currentSheetsSet;

                // Notify about sheet changes
                var result = HandleSheetChanges(currentSheets ?? new List<string>());
                SheetListChanged?.Invoke(result);
            }
        }
        catch (TimeoutException)
        {
            // Timeouts are ignored
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Sheet monitoring error: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle sheet list changes logic
    /// </summary>
    private SheetChangeResult HandleSheetChanges(List<string> currentSheets)
    {
        // The list is copied so the consumer does not share the instance held here.
        var result = new SheetChangeResult();
        result.SheetList = currentSheets.ToList();

        // Determine selected sheet
        if (!string.IsNullOrEmpty(_currentSelectedSheet) && 
            currentSheets.Contains(_currentSelectedSheet))
        {
            // Current selection still exists - keep it
            result.SelectedSheet = _currentSelectedSheet;
        }
        else if (!string.IsNullOrEmpty(_currentSelectedSheet) && 
                 !currentSheets.Contains(_currentSelectedSheet))
        {
            // Current selection was deleted - select first available sheet
            if (currentSheets.Count > 0)
            {
                // Example: selected "Data" deleted, list ["Sheet1","Summary"] → "Sheet1", and the
                // active cell is re-read for it.
                result.SelectedSheet = currentSheets[0];
                result.ShouldRefreshActiveCell = true;
                _currentSelectedSheet = result.SelectedSheet;
            }
            else
            {
                // No sheets available
                result.SelectedSheet = null;
                // ShouldRefreshActiveCell stays false here, so the consumer keeps the previous
                // cell until a sheet appears again.
                _currentSelectedSheet = null;
            }
        }
        else if (string.IsNullOrEmpty(_currentSelectedSheet) && currentSheets.Count > 0)
        {
            // No current selection but sheets available - select first one
            result.SelectedSheet = currentSheets[0];
            result.ShouldRefreshActiveCell = true;
            _currentSelectedSheet = result.SelectedSheet;
        }

        return result;
    }

    // Events for monitoring changes
    public event Action<WorkbookChangeResult>? WorkbookListChanged;
    public event Action<SheetChangeResult>? SheetListChanged;
    public event Action<string>? ErrorOccurred;
}

/// <summary>
/// Result of workbook change analysis
/// </summary>
public class WorkbookChangeResult
{
    /// <summary>
    /// The order is the communicator's; index 0 is the fallback selection.
    /// </summary>
    public List<string> WorkbookList { get; set; } = new();
    public string? SelectedWorkbook { get; set; }
    public bool ExcelClosed { get; set; }
    public bool ShouldClearSheets { get; set; }
    /// <summary>
    /// Set only when a different workbook was chosen automatically; the consumer must then reload
    /// sheets itself.
    /// </summary>
    public bool ShouldRefreshSheets { get; set; }
}

/// <summary>
/// Result of sheet change analysis
/// </summary>
public class SheetChangeResult
{
    public List<string> SheetList { get; set; } = new();
    public string? SelectedSheet { get; set; }
    public bool ShouldRefreshActiveCell { get; set; }
}
