using System.Collections.Generic;
using System.Threading.Tasks;
using priritia.Controllers;

namespace priritia.Services.Interfaces
{
    /// <summary>
    /// The app's link to Excel. Workbooks and sheets are named, cells are addresses such as "B3".
    /// </summary>
    public interface IExcelCommunicator
    {
        /// <summary>
        /// Excel's version, or an empty string when Excel is not running.
        /// </summary>
        Task<string> ConnectToExcel();

        Task<List<string>> GetOpenedWorkbooks();

        Task<List<string>> GetAllSheetsForWorkbook(string workbook);

        Task<string> GetActiveWorkbookName();

        Task<string> GetActiveSheetName();

        /// <summary>
        /// The workbook's active cell in Excel's address form, e.g. "$B$3".
        /// </summary>
        Task<string> GetActiveCellForWorkbook(string workbook);

        /// <summary>
        /// Writes the rows from the cell down, each row's cells to the right.
        /// </summary>
        Task WriteDataToSpecificLocation(string workbook, string sheet, string cell, List<List<string>> rows);

        /// <summary>
        /// Writes each value at its column offset from the start cell, in the start cell's row, and
        /// a non-empty unit in the column after it.
        /// </summary>
        Task WriteDataToSpecificColumns(string workbook, string sheet, string startCell, Dictionary<int, (string Value, string Unit)> columns);

        void UpdateExportStatus(bool enabled, string workbook);

        void SetKeepAliveController(KeepAliveController keepAliveController);
    }
}
