/*
 * KeepAliveManagerService prevents sleep only while the device, sensor, Excel connection and
 * export statuses are all on. KeepAliveController forwards each status change to it, and turning
 * any one of them off ends the prevention.
 */
using Microsoft.Extensions.Logging.Abstractions;
using priritia.Controllers;
using priritia.Services;

namespace X2ExcelExport.Tests.App;

public class KeepAliveTests
{
    [Fact]
    public void SleepIsPreventedOnlyWhileDeviceSensorExcelAndExportAreOn()
    {
        using var service = new KeepAliveManagerService(NullLogger<KeepAliveManagerService>.Instance);
        var controller = new KeepAliveController(service);

        controller.UpdateDeviceStatus(true);
        controller.UpdateSensorStatus(true);
        controller.UpdateExcelConnectionStatus(true);
        Assert.False(service.IsPreventingSleep);

        controller.UpdateExportStatus(true);
        Assert.True(service.IsPreventingSleep);

        controller.UpdateSensorStatus(false);
        Assert.False(service.IsPreventingSleep);
        controller.UpdateSensorStatus(true);
        Assert.True(service.IsPreventingSleep);

        // Disabling stops the prevention without clearing the statuses, so a refresh turns it back
        // on.
        controller.DisableSleepPrevention();
        Assert.False(service.IsPreventingSleep);
        controller.RefreshSleepPrevention();
        Assert.True(service.IsPreventingSleep);
    }
}
