using System;
using System.Globalization;
using System.Linq;

namespace DraneRia.Images
{
    public static class DicomUtils
    {
        /// <summary>
        /// DICOM separates multiple values in one element with a backslash.
        /// </summary>
        public const char TagValueSeparator = '\\';

        /// <summary>
        /// Returns null rather than an empty array for null or empty input.
        /// </summary>
        public static string[] GetStrValues(string data)
        {
            return String.IsNullOrEmpty(data) ? null : data.Split(TagValueSeparator);
        }

        /// <summary>
        /// Parts that fail to parse become defaultValue, so the array keeps one entry per value.
        /// Parsing uses the invariant culture.
        /// </summary>
        public static float[] GetArray(string strData, float defaultValue = 0.0F)
        {
            return string.IsNullOrEmpty(strData)
                ? null
                : strData.Split(TagValueSeparator).Select(t => { float o; return float.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out o) ? o : defaultValue; }).ToArray();
        }

        /// <summary>
        /// Reads a two-valued number tag such as Pixel Spacing ("0.5\0.25"). False unless both
        /// values parse.
        /// </summary>
        public static bool GetDoublePair(string data, out double first, out double second)
        {
            first = second = 0;
            string[] values = GetStrValues(data);
            return values != null && values.Length > 1
                && double.TryParse(values[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out first)
                && double.TryParse(values[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out second);
        }
    }
}
