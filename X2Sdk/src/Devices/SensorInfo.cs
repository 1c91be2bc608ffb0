/*
 * Mutable description of a sensor's identity and connection state, whose string properties default
 * to empty rather than null.
 */
namespace X2Sdk.Devices;

public class SensorInfo
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string ArticleNumber { get; set; } = string.Empty;
    public bool IsConnected { get; set; } = false;
    /// <summary>
    /// Defaults to the local time at which the object was created.
    /// </summary>
    public DateTime LastActivity { get; set; } = DateTime.Now;
    
    public SensorInfo() { }
    
    public SensorInfo(string key, string name)
    {
        Key = key;
        Name = name;
    }
    
    public override string ToString()
    {
        // Example: Name "Probe", Key "S1", not connected gives "Probe (S1) - Disconnected".
        return $"{Name} ({Key}) - {(IsConnected ? "Connected" : "Disconnected")}";
    }
}
