/*
 * Lists sensor kinds with fixed values; default(SensorType) is Intermittent.
 */
namespace X2Sdk.Models
{
    public enum SensorType
    {
        Intermittent = 0,
        Continuous = 1,
        OtherOrUnknown = 2
    }
}
