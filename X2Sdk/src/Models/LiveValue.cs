/*
 * Pairs a measured value with the sensor and item keys it belongs to, storing all three unchecked.
 */
namespace X2Sdk.Models;

public class LiveValue
{
    public string SensorKey { get; }
    public string ItemKey { get; }
    public MeasuredValue Value { get; }

    public LiveValue(string sensorKey, string itemKey, MeasuredValue value)
    {
        SensorKey = sensorKey;
        ItemKey = itemKey;
        Value = value;
    }
}
