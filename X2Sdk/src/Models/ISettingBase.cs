/*
 * Declares a read-only contract giving a setting a key and a name.
 */
namespace X2Sdk.Models
{
    public interface ISettingBase
    {
        string Key { get; }
        string Name { get; }
    }
}
