using System;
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
        /// Parsing uses the current culture.
        /// </summary>
        public static float[] GetArray(string strData, float defaultValue = 0.0F)
        {
            return string.IsNullOrEmpty(strData)
                ? null
                : strData.Split(TagValueSeparator).Select(t => { float o; return float.TryParse(t, out o) ? o : defaultValue; }).ToArray();
        }
    }
}
