using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Common.Helper.Extention
{
    /// <summary>
    /// Parsing helpers for the fields of the imported files. They trim, and never throw on bad
    /// text: ToInt gives 0, the OrNull ones give null.
    /// </summary>
    public static class Extentions
    {
        public static bool IsNullOrEmpties(this string value) => string.IsNullOrWhiteSpace(value);

        public static int ToInt(this string value) => value.ToIntOrNull() ?? 0;

        public static int ToInt(this int value) => value;

        public static int ToInt(this double value) => Convert.ToInt32(value);

        public static int? ToIntOrNull(this string value)
        {
            return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : (int?)null;
        }

        /// <summary>
        /// Takes ',' or '.' as the decimal separator.
        /// </summary>
        public static double ToDouble(this string value) => value.ToDoubleOrNull() ?? 0;

        public static double? ToDoubleOrNull(this string value)
        {
            return double.TryParse(value?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : (double?)null;
        }

        public static string RemoveCharLeft(this string value, char c) => value.TrimStart(c);

        /// <summary>
        /// Turns an accented letter into its plain letter and drops what is not printable ASCII.
        /// </summary>
        public static string CleanForAscii(this string value) => new string(value.Normalize(NormalizationForm.FormD).Where(c => c >= ' ' && c <= '~').ToArray());

        /// <summary>
        /// Turns accented letters into plain ones, drops what is not printable ASCII and keeps at
        /// most maxLength characters.
        /// </summary>
        public static string CleanForAscii(this string value, int maxLength) => value.CleanForAscii().Left(maxLength);

        public static string Left(this string value, int length) => value.Length > length ? value.Substring(0, length) : value;

        public static string Right(this string value, int length) => value.Length > length ? value.Substring(value.Length - length) : value;

        public static DateTime? ToDateTimeExactOrNull(this string value, string format)
        {
            return DateTime.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : (DateTime?)null;
        }

        public static string ToStringable(this IEnumerable<string> values, char separator) => string.Join(separator.ToString(), values);
    }
}
