using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priritia.Services.Interfaces;

namespace priritia.Services.Excel
{
    /// <summary>
    /// Mac-specific Excel connection manager implementation
    /// Handles connection lifecycle and state management for macOS
    /// </summary>
    public class ExcelConnectionManager
    {
        private readonly IExcelCommunicator _excelCommunicator;
        
        /// <summary>
        /// IsConnected starts false, so every query returns its empty or "A1" default until
        /// ConnectAsync succeeds.
        /// </summary>
        public ExcelConnectionManager(IExcelCommunicator excelCommunicator)
        {
            _excelCommunicator = excelCommunicator;
        }

        /// <summary>
        /// Connection status property
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Currently selected workbook
        /// </summary>
        public string? SelectedWorkbook { get; set; }
        
        /// <summary>
        /// Currently selected worksheet
        /// </summary>
        public string? SelectedSheet { get; set; }
        
        /// <summary>
        /// Currently selected target cell
        /// </summary>
        public string? SelectedCell { get; set; }
        
        /// <summary>
        /// Active cell in Excel
        /// </summary>
        public string? ActiveCell { get; set; }

        /// <summary>
        /// Connect to Excel
        /// Checks for already open workbooks, otherwise checks whether Excel is running
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                // First check if Excel has workbooks open
                var openWorkbooks = await _excelCommunicator.GetOpenedWorkbooks();
                
                // A null list and an empty list both fall through to the running check, so open
                // workbooks alone count as connected without asking for a version.
                if (openWorkbooks?.Count > 0)
                {
                    IsConnected = true;
                }
                else
                {
                    // No workbooks open, check if Excel is running
                    var excelVersion = await _excelCommunicator.ConnectToExcel();
                    // A null or empty version string means the spreadsheet application is treated
                    // as not running.
                    IsConnected = !string.IsNullOrEmpty(excelVersion);
                }
                
                // This fires after every successful attempt, even when the state is unchanged. The
                // exception path below never raises it.
                ConnectionChanged?.Invoke(IsConnected);
                return IsConnected;
            }
            catch (Exception ex)
            {
                // On failure listeners get only ErrorOccurred, so a connected state still drops to
                // false without a ConnectionChanged notice.
                IsConnected = false;
                ErrorOccurred?.Invoke($"Connection failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disconnect from Excel
        /// Clears state without writing to Excel
        /// </summary>
        public Task DisconnectAsync()
        {
            try
            {
                // Clearing the selections makes later calls fall back to their defaults, e.g.
                // GetActiveCellAsync returns "A1" until a workbook is chosen again.
                IsConnected = false;
                SelectedWorkbook = null;
                SelectedSheet = null;
                SelectedCell = null;
                ActiveCell = null;
                
                // This is raised even when the manager was already disconnected.
                ConnectionChanged?.Invoke(false);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Disconnect error: {ex.Message}");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Get available workbooks
        /// </summary>
        public async Task<List<string>> GetAvailableWorkbooksAsync()
        {
            try
            {
                // The communicator is never asked while disconnected. Callers get an empty list,
                // never null.
                if (!IsConnected)
                {
                    return new List<string>();
                }

                var workbooks = await _excelCommunicator.GetOpenedWorkbooks();
                // A null answer becomes an empty list so callers can enumerate without null
                // checks.
                return workbooks ?? new List<string>();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Failed to get workbooks: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Get available sheets in the selected workbook
        /// </summary>
        public async Task<List<string>> GetAvailableSheetsAsync(string workbookName)
        {
            try
            {
                // An empty or null name short-circuits before any request is sent.
                if (!IsConnected || string.IsNullOrEmpty(workbookName))
                {
                    return new List<string>();
                }

                var sheets = await _excelCommunicator.GetAllSheetsForWorkbook(workbookName);
                return sheets ?? new List<string>();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Failed to get sheets: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Get active cell from Excel
        /// </summary>
        public async Task<string> GetActiveCellAsync()
        {
            try
            {
                // The "A1" fallback is returned without being stored in ActiveCell.
                if (!IsConnected || string.IsNullOrEmpty(SelectedWorkbook))
                {
                    return "A1";
                }

                var activeCell = await _excelCommunicator.GetActiveCellForWorkbook(SelectedWorkbook);
                // Absolute references lose their dollar signs, e.g. "$B$3" becomes "B3". A null
                // answer stores and returns "A1".
                ActiveCell = activeCell?.Replace("$", "") ?? "A1"; // Remove $ signs
                return ActiveCell;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Failed to get active cell: {ex.Message}");
                return "A1";
            }
        }

        /// <summary>
        /// Get active cell for a specific workbook
        /// </summary>
        public async Task<string> GetActiveCellForWorkbookAsync(string workbookName)
        {
            try
            {
                if (!IsConnected || string.IsNullOrEmpty(workbookName))
                {
                    return "A1";
                }

                var activeCell = await _excelCommunicator.GetActiveCellForWorkbook(workbookName);
                // Unlike GetActiveCellAsync, this leaves the ActiveCell property untouched.
                return activeCell?.Replace("$", "") ?? "A1"; // Remove $ signs
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Failed to get active cell for workbook '{workbookName}': {ex.Message}");
                return "A1";
            }
        }

        /// <summary>
        /// Write data to Excel cell
        /// </summary>
        public async Task<bool> WriteToExcelAsync(string data, string? targetCell = null)
        {
            try
            {
                if (!IsConnected)
                {
                    return false;
                }

                var cellToWrite = targetCell ?? SelectedCell ?? "A1";
                await _excelCommunicator.WriteDataToSpecificLocation(SelectedWorkbook ?? "", SelectedSheet ?? "", cellToWrite, new List<List<string>> { new List<string> { data } });
                
                return true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Failed to write to Excel: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Event fired when connection status changes
        /// </summary>
        public event Action<bool>? ConnectionChanged;

        /// <summary>
        /// Event fired when an error occurs
        /// </summary>
        public event Action<string>? ErrorOccurred;
    }
}
