/*
 * Lists sensor states; Ready is zero, so default values read Ready.
 */
namespace X2Sdk.Models
{
    public enum SensorStatus
    {
        Ready = 0,
        NotReady = 1,
        Disconnected = 2,
        Failed = 3
    }
}
