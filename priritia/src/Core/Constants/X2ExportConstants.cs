/*
 * Holds fixed keyword arrays: six lists for telling sensor kinds apart and one list for items to
 * drop as status output.
 */
namespace priritia.Core.Constants
{
    /// <summary>
    /// Lowercase keywords matched against lowercased sensor keys, sensor names and item names.
    /// </summary>
    public static class X2ExportConstants
    {
        public static class SensorDetectionKeywords
        {
            /// <summary>
            /// The only sensor list with more than one entry; any of its three keywords counts
            /// toward the RF group.
            /// </summary>
            public static readonly string[] RfKeywords = { "rf", "r/f", "dent" };
            public static readonly string[] MamKeywords = { "mam" };
            public static readonly string[] MasKeywords = { "mas" };
            public static readonly string[] CtKeywords = { "ct" };
            public static readonly string[] LightKeywords = { "light" };
            public static readonly string[] SurveyKeywords = { "survey" };
        }

        public static class StatusMessageKeywords
        {
            public static readonly string[] FilterKeywords = { "status", "message", "warning" };
        }
    }
}
