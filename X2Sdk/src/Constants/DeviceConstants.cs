/*
 * Defines fixed string keys as compile-time constants, so every caller uses the same spelling for
 * each key.
 */
namespace X2Sdk.Constants
{
    public class DeviceConstants
    {
        public const string KeyMas = "Mas";
        public const string KeyRf = "Rf";
        /// <summary>
        /// Written out as its own literal text; it is not built from KeyRf and KeyMas.
        /// </summary>
        public const string KeyRfMas = "RfMas";
        public const string KeyMam = "Mam";
        public const string KeyMamMas = "MamMas";
        public const string KeyCt = "Ct";
        public const string KeyLight = "Light";
        public const string KeySurvey = "Survey";
        public const string KeyBaseUnit = "BaseUnit";
        public const string KeyDent = "Dent";
        public const string KeyVolt = "Volt";
    }
}
