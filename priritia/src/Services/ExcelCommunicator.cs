/*
 * Implements the Excel link by building AppleScript text and running it through osascript, one
 * process per call. Queries return osascript's printed result, and list results are split on ", ".
 * Writes turn the start address into column and row numbers, build one set-value statement per row
 * or per cell, and send them all inside one tell block. Names and values are quoted before they
 * enter a script, and a non-zero exit becomes an InvalidOperationException carrying osascript's
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using priritia.Controllers;
using priritia.Services.Interfaces;

namespace priritia.Services
{
    /// <summary>
    /// Drives Excel for Mac with AppleScript, one osascript process per call.
    /// </summary>
    public class ExcelCommunicator : IExcelCommunicator
    {
        private const string TellExcel = "tell application \"Microsoft Excel\"";
        /// <summary>
        /// Only the version and workbook-list queries use this guard; if Excel is not running,
        /// nothing is printed and they return an empty string or an empty list.
        /// </summary>
        private const string IfExcelRuns = "if application \"Microsoft Excel\" is running then " + TellExcel;

        private KeepAliveController? _keepAliveController;

        public Task<string> ConnectToExcel() => RunAsync($"{IfExcelRuns} to get version");

        public async Task<List<string>> GetOpenedWorkbooks() =>
            SplitList(await RunAsync($"{IfExcelRuns} to get name of every workbook"));

        public async Task<List<string>> GetAllSheetsForWorkbook(string workbook) =>
            SplitList(await RunAsync($"{TellExcel} to get name of every worksheet of workbook {Quote(workbook)}"));

        public Task<string> GetActiveWorkbookName() => RunAsync($"{TellExcel} to get name of active workbook");

        public Task<string> GetActiveSheetName() => RunAsync($"{TellExcel} to get name of active sheet");

        public Task<string> GetActiveCellForWorkbook(string workbook) =>
            RunAsync($"{TellExcel} to get address of active cell of first window whose name is {Quote(workbook)}");

        /// <summary>
        /// Row i goes to start row plus i, spanning as many columns as it has values. E.g. start
        /// "B3" with [["a","b"],[],["c"]] sets B3:C3 to {{"a", "b"}} and B5:B5 to {{"c"}}; the
        /// empty row gets no statement but still uses row 4.
        /// </summary>
        public Task WriteDataToSpecificLocation(string workbook, string sheet, string cell, List<List<string>> rows)
        {
            var (column, row) = ParseCell(cell);
            var statements = rows
                .Select((values, index) => (values, index))
                .Where(r => r.values.Count > 0)
                .Select(r => SetValue(workbook, sheet,
                    $"{ColumnName(column)}{row + r.index}:{ColumnName(column + r.values.Count - 1)}{row + r.index}",
                    "{{" + string.Join(", ", r.values.Select(Quote)) + "}}"));
            return RunTellBlockAsync(statements);
        }

        public Task WriteDataToSpecificColumns(string workbook, string sheet, string startCell, Dictionary<int, (string Value, string Unit)> columns)
        {
            var (column, row) = ParseCell(startCell);
            var statements = new List<string>();
            foreach (var (offset, (value, unit)) in columns.OrderBy(c => c.Key))
            {
                statements.Add(SetValue(workbook, sheet, $"{ColumnName(column + offset)}{row}", Quote(value)));
                if (!string.IsNullOrEmpty(unit))
                    statements.Add(SetValue(workbook, sheet, $"{ColumnName(column + offset + 1)}{row}", Quote(unit)));
            }
            return RunTellBlockAsync(statements);
        }

        /// <summary>
        /// Does nothing until SetKeepAliveController has supplied a controller.
        /// </summary>
        public void UpdateExportStatus(bool enabled, string workbook)
        {
            _keepAliveController?.UpdateExportStatus(enabled);
        }

        public void SetKeepAliveController(KeepAliveController keepAliveController)
        {
            _keepAliveController = keepAliveController;
        }

        private static string SetValue(string workbook, string sheet, string range, string value) =>
            $"set value of range {Quote(range)} of worksheet {Quote(sheet)} of workbook {Quote(workbook)} to {value}";

        /// <summary>
        /// Every statement travels in one script; if one fails, osascript stops there and the call
        /// throws, with earlier statements already applied.
        /// </summary>
        private static Task RunTellBlockAsync(IEnumerable<string> statements) =>
            RunAsync(new[] { TellExcel }.Concat(statements).Append("end tell").ToArray());

        /// <summary>
        /// Runs the script, one line per -e, and returns what osascript printed; a failing script
        /// throws with osascript's message.
        /// </summary>
        private static async Task<string> RunAsync(params string[] lines)
        {
            var startInfo = new ProcessStartInfo("osascript")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var line in lines)
            {
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add(line);
            }

            using var process = Process.Start(startInfo)!;
            // Both streams are read before waiting for exit, so a process that fills a pipe is not
            // left waiting for a reader.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException((await error).Trim());
            return (await output).TrimEnd('\r', '\n');
        }

        /// <summary>
        /// osascript prints a list as its items joined by ", ".
        /// </summary>
        private static List<string> SplitList(string output) =>
            string.IsNullOrEmpty(output) ? new List<string>() : output.Split(", ").ToList();

        /// <summary>
        /// Backslashes are escaped before quotes so the added escapes are not doubled again, e.g.
        /// a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string Quote(string text) =>
            "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static (int Column, int Row) ParseCell(string cell)
        {
            // Accepts one to three letters and a row with no leading zero, after removing $ and
            // uppercasing; "$b$3" parses, while "B03", "A0" and "R1C1" throw.
            var match = Regex.Match(cell.Replace("$", "").ToUpperInvariant(), @"^([A-Z]{1,3})([1-9]\d*)$");
            if (!match.Success)
                throw new ArgumentException($"Not a cell address: {cell}", nameof(cell));
            // Base 26 without a zero digit: A=1, Z=26, and "AB" gives (0*26+1)*26+2 = 28.
            var column = match.Groups[1].Value.Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1);
            return (column, int.Parse(match.Groups[2].Value));
        }

        /// <summary>
        /// Inverse of the parse: 28 gives (27 % 26) = 1, so "B", then 27/26 = 1 gives "A", so "AB".
        /// A column of 0 or less gives an empty name.
        /// </summary>
        private static string ColumnName(int column)
        {
            var name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }
}
