/*
 * Relays four status flags and two sleep-prevention commands, unchanged, to the manager given at
 * construction. It keeps no state of its own, so that manager alone decides when sleep is
 * prevented. ExcelCommunicator reaches this controller through SetKeepAliveController to report
 * export changes.
 */
using priritia.Services.Interfaces;

namespace priritia.Controllers
{
    /// <summary>
    /// The app's single entry to sleep prevention: every call hands on to the keep-alive service.
    /// </summary>
    public class KeepAliveController
    {
        private readonly IKeepAliveManagerService _keepAliveManager;

        public KeepAliveController(IKeepAliveManagerService keepAliveManager)
        {
            _keepAliveManager = keepAliveManager;
        }

        public void UpdateDeviceStatus(bool isConnected) => _keepAliveManager.UpdateDeviceStatus(isConnected);

        public void UpdateSensorStatus(bool isConnected) => _keepAliveManager.UpdateSensorStatus(isConnected);

        public void UpdateExcelConnectionStatus(bool isConnected) => _keepAliveManager.UpdateExcelConnectionStatus(isConnected);

        public void UpdateExportStatus(bool isEnabled) => _keepAliveManager.UpdateExportStatus(isEnabled);

        public void RefreshSleepPrevention() => _keepAliveManager.RefreshSleepPrevention();

        public void DisableSleepPrevention() => _keepAliveManager.DisableSleepPrevention();
    }
}
