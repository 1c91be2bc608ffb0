/*
 * Mirrors an Excel connection for a bound UI: connection state, workbook and sheet lists, the
 * chosen workbook, sheet and cell, and Excel's active cell. When an IExcelService is attached,
 * through the constructor or SetExcelService, most getters read from it. Its events and list
 * changes are turned into PropertyChanged notifications and this class's own events. Without a
 * service, the class keeps its own backing fields and calls the IExcelCommunicator directly.
 * Changing SelectedWorkbook or IsExportEnabled pushes the export status and workbook name to the
 * communicator.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using priritia.Controllers;
using priritia.Services.Interfaces;
using priritia.ViewModels;

namespace priritia.ViewModels {
    public class ExcelViewModel : INotifyPropertyChanged, IDisposable {
        private readonly KeepAliveController _keepAliveController;
        private readonly IExcelCommunicator _excelCommunicator;
        /// <summary>
        /// Null means fallback mode. Can be replaced later by SetExcelService, so every read is
        /// null-checked at the moment of use.
        /// </summary>
        private IExcelService? _excelService;
        /// <summary>
        /// The getter prefers the service's IsConnected, so this field only becomes visible when no
        /// service is attached.
        /// </summary>
        private bool _isExcelConnected;
        private bool _isExportEnabled;
        /// <summary>
        /// Fallback lists, returned only while no service is attached. Otherwise the service's own
        /// collections are exposed.
        /// </summary>
        private ObservableCollection<string> _workbookOptions;
        private ObservableCollection<string> _sheetOptions;
        private string? _selectedWorkbook;
        private string? _selectedSheet;
        private string? _selectedCell;
        private string? _excelActiveCell;

        // Events
        public event Action<bool>? ConnectionChanged;
        public event Action<string>? ErrorOccurred;
        public event Action<string?>? WorkbookChanged;
        public event Action<string?>? SheetChanged;
        public event Action<string?>? ActiveCellChanged;

        public ExcelViewModel(KeepAliveController keepAliveController, IExcelCommunicator excelCommunicator, IExcelService? excelService = null) {
            _keepAliveController = keepAliveController;
            _excelCommunicator = excelCommunicator;
            _excelService = excelService;
            
            // Initialize collections
            _workbookOptions = new ObservableCollection<string>();
            _sheetOptions = new ObservableCollection<string>();
            CellOptions = new ObservableCollection<string>();

            // Subscribe to ExcelService events if available
            if (_excelService != null) {
                // The same eight handlers are attached in SetExcelService and detached there and
                // in Dispose. A handler added to one list but not the others would stay attached
                // or be attached twice.
                _excelService.ConnectionChanged += OnExcelServiceConnectionChanged;
                _excelService.ErrorOccurred += OnExcelServiceErrorOccurred;
                _excelService.WorkbookChanged += OnExcelServiceWorkbookChanged;
                _excelService.SheetChanged += OnExcelServiceSheetChanged;
                _excelService.ActiveCellChanged += OnExcelServiceActiveCellChanged;
                _excelService.SelectedCellChanged += OnExcelServiceSelectedCellChanged;
                _excelService.AvailableWorkbooks.CollectionChanged += OnWorkbooksCollectionChanged;
                _excelService.AvailableSheets.CollectionChanged += OnSheetsCollectionChanged;
            }
        }

        public bool IsExcelConnected {
            // The setter compares and writes only the backing field, so with a service attached,
            // assigning a value changes what the getter returns only if the service itself
            // changes.
            get => _excelService?.IsConnected ?? _isExcelConnected;
            set {
                if (_isExcelConnected != value) {
                    _isExcelConnected = value;
                    OnPropertyChanged(nameof(IsExcelConnected));
                }
            }
        }

        public bool IsExportEnabled {
            get => _excelService?.IsExportEnabled ?? _isExportEnabled;
            set {
                // Compares against the effective value the getter would return. For example, if
                // the service reports true and the field is false, setting true does nothing and
                // sends no broadcast.
                var currentValue = _excelService?.IsExportEnabled ?? _isExportEnabled;
                if (currentValue != value) {
                    _isExportEnabled = value;
                    if (_excelService != null) {
                        _excelService.IsExportEnabled = value;
                    }
                    OnPropertyChanged(nameof(IsExportEnabled));
                    
                    // Broadcast the export status change directly
                    var currentWorkbook = _selectedWorkbook ?? "";
                    _excelCommunicator.UpdateExportStatus(value, currentWorkbook);
                }
            }
        }

        public ObservableCollection<string> WorkbookOptions {
            // Assigning only replaces the fallback list. While a service is attached, the getter
            // keeps returning the service's collection.
            get => _excelService?.AvailableWorkbooks ?? _workbookOptions;
            set => _workbookOptions = value;
        }

        public ObservableCollection<string> SheetOptions {
            get => _excelService?.AvailableSheets ?? _sheetOptions;
            set => _sheetOptions = value;
        }

        public ObservableCollection<string> CellOptions { get; set; }

        public string? SelectedWorkbook {
            get => _selectedWorkbook;
            set {
                if (_selectedWorkbook != value) {
                    _selectedWorkbook = value;
                    // Update the active cell display when workbook changes
                    if (_excelService != null) {
                        // Runs on the thread pool and is not awaited, so exceptions are not
                        // observed here. It reads _selectedWorkbook when the task runs, which may
                        // already hold a later value. The active-cell refresh is skipped for null
                        // or empty names, but the sheet refresh always runs.
                        _ = Task.Run(async () => {
                            if (!string.IsNullOrEmpty(_selectedWorkbook)) {
                                await _excelService.RefreshActiveCellForWorkbookAsync(_selectedWorkbook);
                            }
                            
                            // Also refresh sheets for the new workbook
                            await _excelService.RefreshSheetsAsync();
                        });
                    }
                    
                    // Raised right away, without waiting for the background refresh.
                    OnPropertyChanged(nameof(SelectedWorkbook));
                    
                    // If export is enabled, update Excel with the new workbook selection
                    if (IsExportEnabled) {
                        var currentWorkbook = _selectedWorkbook ?? "";
                        _excelCommunicator.UpdateExportStatus(true, currentWorkbook);
                    }
                }
            }
        }

        public string? SelectedSheet {
            get => _selectedSheet;
            set {
                if (_selectedSheet != value) {
                    _selectedSheet = value;
                    OnPropertyChanged(nameof(SelectedSheet));
                }
            }
        }

        public string? SelectedCell {
            get => _selectedCell;
            set {
                if (_selectedCell != value) {
                    _selectedCell = value;
                    OnPropertyChanged(nameof(SelectedCell));
                }
            }
        }

        public string? ExcelActiveCell {
            // Uses the service's ActiveCell when that is non-null. A null from the service falls
            // back to the local field.
            get => _excelService?.ActiveCell ?? _excelActiveCell;
            set {
                // Like IsExcelConnected, the setter compares only the local field, not the value
                // the getter returns.
                if (_excelActiveCell != value) {
                    _excelActiveCell = value;
                    OnPropertyChanged(nameof(ExcelActiveCell));
                }
            }
        }

        /// <summary>
        /// With a service, its result is returned and any exception it throws propagates. In
        /// fallback mode, any exception becomes false and marks the view model disconnected.
        /// </summary>
        public async Task<bool> ConnectToExcelAsync() {
            if (_excelService != null) {
                return await _excelService.ConnectAsync();
            }
            
            // Fallback to direct communicator use if no service available
            try {
                await _excelCommunicator.ConnectToExcel();
                IsExcelConnected = true;
                return true;
            } catch {
                IsExcelConnected = false;
                return false;
            }
        }

        public async Task DisconnectAsync() {
            // With a service, clearing state is left to it and its events. In fallback mode, each
            // property is reset here instead.
            if (_excelService != null) {
                await _excelService.DisconnectAsync();
            } else {
                // Fallback disconnect logic
                IsExcelConnected = false;
                WorkbookOptions.Clear();
                SheetOptions.Clear();
                // Goes through the setter. With no service there is no refresh task, but if export
                // is enabled, UpdateExportStatus(true, "") is still sent.
                SelectedWorkbook = null;
                SelectedSheet = null;
                SelectedCell = null;
                ExcelActiveCell = null;
            }
        }

        public async Task RefreshActiveCellAsync() {
            if (_excelService != null) {
                // A null selection is passed as an empty string.
                await _excelService.RefreshActiveCellForWorkbookAsync(_selectedWorkbook ?? "");
                
                // Also refresh the active sheet
                var activeSheet = await _excelCommunicator.GetActiveSheetName();
                if (!string.IsNullOrEmpty(activeSheet)) {
                    SelectedSheet = activeSheet;
                }
            } else {
                try {
                    var currentWorkbook = await _excelCommunicator.GetActiveWorkbookName();
                    var workbookSpecificCell = await _excelCommunicator.GetActiveCellForWorkbook(currentWorkbook);
                    if (!string.IsNullOrEmpty(workbookSpecificCell)) {
                        // Remove $ signs for display
                        var cellValue = workbookSpecificCell.Replace("$", "");
                        SelectedCell = cellValue;
                        ExcelActiveCell = cellValue;
                    }
                    
                    // Also refresh the active sheet
                    var activeSheet = await _excelCommunicator.GetActiveSheetName();
                    if (!string.IsNullOrEmpty(activeSheet)) {
                        SelectedSheet = activeSheet;
                    }
                } catch {
                    // Silent failure
                }
            }
        }

        /// <summary>
        /// Handlers are removed from the old service before the new one is stored. Passing the same
        /// instance again therefore leaves exactly one subscription per event.
        /// </summary>
        public void SetExcelService(IExcelService excelService) {
            if (_excelService != null) {
                // Unsubscribe from previous service
                _excelService.ConnectionChanged -= OnExcelServiceConnectionChanged;
                _excelService.ErrorOccurred -= OnExcelServiceErrorOccurred;
                _excelService.WorkbookChanged -= OnExcelServiceWorkbookChanged;
                _excelService.SheetChanged -= OnExcelServiceSheetChanged;
                _excelService.ActiveCellChanged -= OnExcelServiceActiveCellChanged;
                _excelService.SelectedCellChanged -= OnExcelServiceSelectedCellChanged;
                _excelService.AvailableWorkbooks.CollectionChanged -= OnWorkbooksCollectionChanged;
                _excelService.AvailableSheets.CollectionChanged -= OnSheetsCollectionChanged;
            }

            _excelService = excelService;

            if (_excelService != null) {
                // Subscribe to new service
                _excelService.ConnectionChanged += OnExcelServiceConnectionChanged;
                _excelService.ErrorOccurred += OnExcelServiceErrorOccurred;
                _excelService.WorkbookChanged += OnExcelServiceWorkbookChanged;
                _excelService.SheetChanged += OnExcelServiceSheetChanged;
                _excelService.ActiveCellChanged += OnExcelServiceActiveCellChanged;
                _excelService.SelectedCellChanged += OnExcelServiceSelectedCellChanged;
                _excelService.AvailableWorkbooks.CollectionChanged += OnWorkbooksCollectionChanged;
                _excelService.AvailableSheets.CollectionChanged += OnSheetsCollectionChanged;
            }
        }

        /// <summary>
        /// Writes the field and raises PropertyChanged even if the value is unchanged, then
        /// forwards the event to this class's subscribers.
        /// </summary>
        private void OnExcelServiceConnectionChanged(bool isConnected) {
            _isExcelConnected = isConnected;
            OnPropertyChanged(nameof(IsExcelConnected));
            ConnectionChanged?.Invoke(isConnected);
        }

        private void OnExcelServiceErrorOccurred(string error) {
            ErrorOccurred?.Invoke(error);
        }

        /// <summary>
        /// Bypasses the SelectedWorkbook setter, so a service-driven change neither starts the
        /// refresh task nor sends export status.
        /// </summary>
        private void OnExcelServiceWorkbookChanged(string? workbook) {
            _selectedWorkbook = workbook;
            OnPropertyChanged(nameof(SelectedWorkbook));
            // The workbook list is re-announced as well, since a new workbook may come with a
            // changed list.
            OnPropertyChanged(nameof(WorkbookOptions));
            WorkbookChanged?.Invoke(workbook);
        }

        /// <summary>
        /// Same pattern as the workbook handler: the field is written directly, and both the
        /// selection and the list are re-announced.
        /// </summary>
        private void OnExcelServiceSheetChanged(string? sheet) {
            _selectedSheet = sheet;
            OnPropertyChanged(nameof(SelectedSheet));
            OnPropertyChanged(nameof(SheetOptions));
            SheetChanged?.Invoke(sheet);
        }

        /// <summary>
        /// Stores the cell in the fallback field. The ExcelActiveCell getter still prefers the
        /// service's value when that is non-null.
        /// </summary>
        private void OnExcelServiceActiveCellChanged(string? cell) {
            _excelActiveCell = cell;
            OnPropertyChanged(nameof(ExcelActiveCell));
            ActiveCellChanged?.Invoke(cell);
        }

        /// <summary>
        /// Any add, remove or reset in the service's list is announced as a change of the whole
        /// WorkbookOptions property.
        /// </summary>
        private void OnWorkbooksCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
            OnPropertyChanged(nameof(WorkbookOptions));
        }

        private void OnSheetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
            OnPropertyChanged(nameof(SheetOptions));
        }

        /// <summary>
        /// A service selection change updates both SelectedCell and ExcelActiveCell. It is reported
        /// through ActiveCellChanged, since this class has no separate selected-cell event.
        /// </summary>
        private void OnExcelServiceSelectedCellChanged(string? cell) {
            _selectedCell = cell;
            OnPropertyChanged(nameof(SelectedCell));
            _excelActiveCell = cell;
            OnPropertyChanged(nameof(ExcelActiveCell));
            ActiveCellChanged?.Invoke(cell);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised synchronously on the calling thread. Handlers fired from the background task in
        /// SelectedWorkbook run on a thread-pool thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only detaches handlers from the current service. The service itself is not disposed, and
        /// the properties still read through to it afterwards.
        /// </summary>
        public void Dispose() {
            // Unsubscribe from events to prevent memory leaks
            if (_excelService != null) {
                _excelService.ConnectionChanged -= OnExcelServiceConnectionChanged;
                _excelService.ErrorOccurred -= OnExcelServiceErrorOccurred;
                _excelService.WorkbookChanged -= OnExcelServiceWorkbookChanged;
                _excelService.SheetChanged -= OnExcelServiceSheetChanged;
                _excelService.ActiveCellChanged -= OnExcelServiceActiveCellChanged;
                _excelService.SelectedCellChanged -= OnExcelServiceSelectedCellChanged;
                _excelService.AvailableWorkbooks.CollectionChanged -= OnWorkbooksCollectionChanged;
                _excelService.AvailableSheets.CollectionChanged -= OnSheetsCollectionChanged;
            }
        }
    }
}
