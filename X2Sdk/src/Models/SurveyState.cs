/*
 * Two survey states with fixed values; the zero default is Idle.
 */
namespace X2Sdk.Models
{
    public enum SurveyState
    {
        Idle = 0,
        Measuring = 1
    }
}
