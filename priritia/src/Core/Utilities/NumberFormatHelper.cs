using System.Globalization;

namespace priritia.Core.Utilities
{
    /// <summary>
    /// Formats measured values for display and export, always with the invariant culture.
    /// </summary>
    public static class NumberFormatHelper
    {
        public static string FormatValue(decimal? value, string placeholder)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : placeholder;
        }

        /// <summary>
        /// Rounds to the significant digits the device reports and writes the result in
        /// fixed-point, e.g. 12.345 with 3 digits gives "12.3" and 0.0012345 with 2 gives "0.0012".
        /// Without digits the shortest form is used.
        /// </summary>
        public static string FormatValue(double value, int? digits)
        {
            if (digits is not int significant || significant <= 0 || double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(CultureInfo.InvariantCulture);

            var magnitude = value == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)));
            var decimals = significant - 1 - magnitude;
            if (decimals <= 0)
            {
                var scale = Math.Pow(10, -decimals);
                return (Math.Round(value / scale, MidpointRounding.AwayFromZero) * scale).ToString("F0", CultureInfo.InvariantCulture);
            }

            // Rounded as decimal, so 0.1025 rounds up as written rather than as its binary value.
            decimals = Math.Min(decimals, 28);
            return Math.Round((decimal)value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture);
        }
    }
}
