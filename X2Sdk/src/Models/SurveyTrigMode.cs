/*
 * Lists survey trigger modes with fixed integer values; Auto is zero.
 */
namespace X2Sdk.Models
{
    public enum SurveyTrigMode
    {
        Auto = 0,
        Manual = 1,
        ZeroAdjust = 2,
        ZeroReset = 3
    }
}
