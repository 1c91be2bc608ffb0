/*
 * Maps sensor identifiers to sensor-type labels and column positions for two export formats.
 * GetXiViewSensorType reduces a sensor key to one of six type strings. Those same six strings are
 * the outer keys of XIViewColumnOrders.SensorMappings, so its result can pick a column map
 * directly. GetFallbackColumnPosition gives fixed positions for three tube fields and -1 for
 * anything else. X2SensorTypes does a looser, case-folded keyword search over both a key and a
 * display name using keyword lists from X2ExportConstants, and separately screens text for status
 * messages.
 */
using System.Collections.Generic;
using priritia.Core.Constants;

namespace priritia.Services.Export
{
    public static class ExportConstants
    {
        /// <summary>
        /// Checks run top to bottom and the first match wins, so order settles overlaps: "MamMas"
        /// gives "Mam" because the Mam prefix test runs before the Mas suffix test, while "CtMas"
        /// gives "Mas". Only the Mas test looks at the end of the key. Matching is case-sensitive,
        /// so "rf1" matches no test. The key must not be null, since StartsWith is called on it
        /// directly.
        /// </summary>
        public static string GetXiViewSensorType(string sensorKey)
        {
            // A "Dent" prefix is grouped with Rf.
            if (sensorKey.StartsWith("Rf") || sensorKey.StartsWith("Dent"))
                return "Rf";
            if (sensorKey.StartsWith("Mam"))
                return "Mam";
            if (sensorKey.EndsWith("Mas"))
                return "Mas";
            if (sensorKey.StartsWith("Ct"))
                return "Ct";
            if (sensorKey.StartsWith("Light"))
                return "Light";
            if (sensorKey.StartsWith("Survey"))
                return "Survey";
            // Any key that passes no test, including an empty string, is treated as Rf rather than
            // rejected.
            return "Rf";
        }

        // Fallback column positions for legacy compatibility
        public static int GetFallbackColumnPosition(string key)
        {
            // Uses exact, case-sensitive Equals, so "tubecurrent" returns -1. The -1 result means
            // there is no fallback position, and it is not a valid column index.
            if (key.Equals("TubeCurrent"))
                return 32;
            if (key.Equals("TubeMas"))
                return 18;
            if (key.Equals("TubeMasPerPulse"))
                return 36;
            return -1;
        }

        public static class XIViewColumnOrders
        {
            /// <summary>
            /// Each inner map gives, for one sensor type, the column index of each field; a field
            /// missing from a type's map, such as Hvl for Ct, has no column for that type. Entry
            /// order inside a map does not matter: Survey lists MeanEnergy 24 before Metadata 8.
            /// Lookups use the default case-sensitive string comparer.
            /// </summary>
            public static readonly Dictionary<string, Dictionary<string, int>> SensorMappings = new Dictionary<string, Dictionary<string, int>>
            {
                ["Rf"] = new Dictionary<string, int>
                {
                    ["Kvp"] = 0,
                    ["Dose"] = 2,
                    ["DoseRate"] = 4,
                    ["ExposureTime"] = 6,
                    ["Pulses"] = 8,
                    ["PulseRate"] = 12,
                    ["DosePerPulse"] = 14,
                    ["Hvl"] = 16,
                    ["Metadata"] = 20,
                    ["Tf"] = 34
                },
                ["Mas"] = new Dictionary<string, int>
                {
                    ["TubeCurrent"] = 2,
                    ["TubeMasPerPulse"] = 4,
                    ["TubeMas"] = 0,
                    ["ExposureTime"] = 6,
                    ["Pulses"] = 8,
                    ["Metadata"] = 10,
                    ["PulseRate"] = 24
                },
                ["Mam"] = new Dictionary<string, int>
                {
                    ["Kvp"] = 0,
                    ["Dose"] = 2,
                    ["DoseRate"] = 4,
                    ["ExposureTime"] = 6,
                    ["Pulses"] = 8,
                    ["PulseRate"] = 12,
                    ["DosePerPulse"] = 14,
                    ["Hvl"] = 16,
                    ["Metadata"] = 20
                },
                ["Ct"] = new Dictionary<string, int>
                {
                    ["DoseLengthProduct"] = 0,
                    ["Temperature"] = 2,
                    ["Pressure"] = 4,
                    ["Metadata"] = 6,
                    ["DoseRate"] = 18,
                    ["ExposureTime"] = 20,
                    ["Dose"] = 22
                },
                ["Light"] = new Dictionary<string, int>
                {
                    ["Illuminance"] = 0,
                    ["Luminance"] = 4,
                    ["Metadata"] = 10
                },
                ["Survey"] = new Dictionary<string, int>
                {
                    ["Dose"] = 0,
                    ["DoseRatePeak"] = 2,
                    ["DoseRate"] = 4,
                    ["ExposureTime"] = 6,
                    ["MeanEnergy"] = 24,
                    ["Metadata"] = 8
                }
            };
        }

        public static class X2SensorTypes
        {
            /// <summary>
            /// Lowercases both inputs, treating null as empty. It then tries each keyword group in
            /// a fixed order (R/F, MAM, mAs, CT, Light, Survey) and returns the label of the first
            /// group whose keyword appears anywhere in either the key or the name. The inputs are
            /// lowercased but the keywords are not, so a keyword with uppercase letters cannot
            /// match.
            /// </summary>
            public static string GetWindowsSensorType(string sensorName, string sensorKey)
            {
                string key = (sensorKey ?? "").ToLower();
                string name = (sensorName ?? "").ToLower();

                // The order of these loops settles inputs that contain keywords from several
                // groups: the earlier group wins.
                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.RfKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "R/F";
                }

                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.MamKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "MAM";
                }

                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.MasKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "mAs";
                }

                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.CtKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "CT";
                }

                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.LightKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "Light";
                }

                foreach (string keyword in X2ExportConstants.SensorDetectionKeywords.SurveyKeywords)
                {
                    if (key.Contains(keyword) || name.Contains(keyword))
                        return "Survey";
                }

                // With no keyword hit, the raw input comes back, not the lowercased copy: the name
                // if it is non-empty, else the key. "Unknown" appears only when the key is null;
                // an empty key with an empty name returns an empty string.
                return !string.IsNullOrEmpty(sensorName) ? sensorName : sensorKey ?? "Unknown";
            }

            /// <summary>
            /// Returns false for null or empty text. Otherwise it returns true as soon as any
            /// filter keyword occurs as a substring of the lowercased text, so a keyword embedded
            /// in a longer word also counts.
            /// </summary>
            public static bool IsStatusMessage(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return false;

                string lowerText = text.ToLower();
                foreach (string keyword in X2ExportConstants.StatusMessageKeywords.FilterKeywords)
                {
                    if (lowerText.Contains(keyword))
                        return true;
                }

                return false;
            }
        }
    }
}
