/*
 * Lists measurement kinds with fixed integer values, Template being zero.
 */
namespace X2Sdk.Models
{
    public enum MeasurementType
    {
        Template = 0,
        Progressed = 1,
        Completed = 2,
        Single = 3
    }
}
