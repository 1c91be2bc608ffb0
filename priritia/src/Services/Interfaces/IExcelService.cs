using System;
using System.Threading.Tasks;

namespace priritia.Services.Interfaces
{
    /// <summary>
    /// Interface for handling Excel operations
    /// </summary>
    public interface IExcelService
    {
        /// <summary>
        /// Checks if the service is connected to Excel
        /// </summary>
        bool IsConnected { get; }
        
        /// <summary>
        /// Connects to Excel
        /// </summary>
        Task<bool> ConnectAsync();
        
        /// <summary>
        /// Disconnects from Excel
        /// </summary>
        Task DisconnectAsync();
        
        /// <summary>
        /// Gets a list of available workbooks in Excel
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> AvailableWorkbooks { get; }
        
        /// <summary>
        /// Refreshes the list of available workbooks
        /// </summary>
        Task RefreshWorkbooksAsync();
        
        /// <summary>
        /// Gets a list of available sheets in the active workbook
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> AvailableSheets { get; }
        
        /// <summary>
        /// Refreshes the list of available sheets
        /// </summary>
        Task RefreshSheetsAsync();
        
        /// <summary>
        /// Gets the active cell reference in Excel
        /// </summary>
        string ActiveCell { get; }
        
        /// <summary>
        /// Gets the active cell reference from Excel
        /// </summary>
        Task<string> GetActiveCellAsync();
        
        /// <summary>
        /// Refreshes the active cell from a specific workbook's perspective without changing the selected workbook
        /// </summary>
        /// <param name="workbookName">The workbook to get active cell information from</param>
        Task RefreshActiveCellForWorkbookAsync(string workbookName);
        
        /// <summary>
        /// Gets or sets whether export is enabled
        /// </summary>
        bool IsExportEnabled { get; set; }
        
        /// <summary>
        /// Writes data to the active cell in Excel
        /// </summary>
        Task<bool> WriteToExcelAsync(string data, string targetCell = null);
        
        /// <summary>
        /// Event that is fired when the connection status changes
        /// </summary>
        event Action<bool> ConnectionChanged;
        
        /// <summary>
        /// Event that is fired when an error occurs
        /// </summary>
        event Action<string> ErrorOccurred;
        
        /// <summary>
        /// Event that is fired when the active cell changes
        /// </summary>
        event Action<string> ActiveCellChanged;
        
        /// <summary>
        /// Event that is fired when the active workbook changes
        /// </summary>
        event Action<string> WorkbookChanged;
        
        /// <summary>
        /// Event that is fired when the active sheet changes
        /// </summary>
        event Action<string> SheetChanged;
        
        /// <summary>
        /// Event that is fired when the selected cell changes
        /// </summary>
        event Action<string> SelectedCellChanged;
        
        /// <summary>
        /// Starts monitoring Excel for changes to the active cell and workbook
        /// </summary>
        Task StartMonitoringAsync();
        
        /// <summary>
        /// Stops monitoring Excel for changes
        /// </summary>
        Task StopMonitoringAsync();
    }
} 
