/*
 * Subscribes to a unit's MeasurementReceived and, while both the Excel-connected and
 * export-enabled flags are set, hands each completed measurement and the provider's current target
 * to the format service. A one-slot semaphore makes each write, from reading the target to its
 * result, finish before the next one begins. Results leave only as events: ExcelWriteFailed for a
 * false result, ErrorOccurred for an exception, and CurrentCellChanged with the next row's address
 * on success, which a handler must feed back into the provider for the target to move.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using priritia.Services.Export;
using priritia.Services.Interfaces;
using X2Sdk.Devices;
using X2Sdk.Models;

namespace priritia.Controllers
{
    /// <summary>
    /// Exports each completed measurement of the unit live into Excel, one row per measurement at
    /// the target the location provider gives, and then moves the target one row down.
    /// </summary>
    public class MacExcelController
    {
        private readonly IExcelCommunicator _excelCommunicator;
        private readonly X2FormatService _formatService;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private Func<(string Workbook, string Sheet, string Cell)>? _locationProvider;
        private MacBaseUnit? _measurementSource;
        private volatile bool _isExcelConnected;
        private volatile bool _isExportEnabled;

        public event Action<string>? ErrorOccurred;
        public event Action<string>? ExcelWriteFailed;
        public event Action<string>? CurrentCellChanged;

        public MacExcelController(IExcelCommunicator excelCommunicator, X2FormatService formatService)
        {
            _excelCommunicator = excelCommunicator;
            _formatService = formatService;
        }

        public bool IsExportEnabled => _isExportEnabled;

        public void ConnectToExcel() => _isExcelConnected = true;

        public void DisconnectFromExcel() => _isExcelConnected = false;

        public void SetExportEnabled(bool enabled) => _isExportEnabled = enabled;

        public void SetLocationProvider(Func<(string Workbook, string Sheet, string Cell)> locationProvider)
        {
            _locationProvider = locationProvider;
        }

        /// <summary>
        /// Detaches from the previous source first, so switching units or repeating the call leaves
        /// one subscription and each measurement is written once.
        /// </summary>
        public void ConnectToMeasurementSource(MacBaseUnit measurementSource)
        {
            if (_measurementSource != null)
                _measurementSource.MeasurementReceived -= OnMeasurementReceived;
            _measurementSource = measurementSource;
            _measurementSource.MeasurementReceived += OnMeasurementReceived;
        }

        /// <summary>
        /// Async void because it is an event handler: the unit does not wait for the write, and
        /// failures after the lock is taken are caught below and raised as ErrorOccurred.
        /// </summary>
        private async void OnMeasurementReceived(Measurement measurement)
        {
            if (!_isExcelConnected || !_isExportEnabled || measurement.Type != MeasurementType.Completed)
                return;

            // One write at a time, so each measurement gets its own row.
            await _writeLock.WaitAsync();
            try
            {
                var (workbook, sheet, cell) = _locationProvider?.Invoke() ?? ("", "", "A1");
                var written = await _formatService.ExportWithX2Format(measurement, workbook, sheet, cell, _excelCommunicator, _measurementSource);
                if (!written)
                {
                    ExcelWriteFailed?.Invoke($"Failed to write the measurement to cell {cell} of {sheet} in {workbook}. Please exit edit mode in Excel and try again.");
                    return;
                }

                CurrentCellChanged?.Invoke(NextRow(cell));
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"Export failed: {ex.Message}");
            }
            finally
            {
                // Released in finally, also after the early return on a failed write, so one
                // failure does not stall later exports.
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Drops $ signs, uppercases the letters and adds one to the row, e.g. "$b$3" gives "B4"
        /// and "Z99" gives "Z100"; anything other than letters followed by digits throws.
        /// </summary>
        private static string NextRow(string cell)
        {
            var match = Regex.Match(cell.Replace("$", ""), @"^([A-Za-z]+)(\d+)$");
            if (!match.Success)
                throw new ArgumentException($"Not a cell address: {cell}", nameof(cell));
            return $"{match.Groups[1].Value.ToUpperInvariant()}{int.Parse(match.Groups[2].Value) + 1}";
        }
    }
}
