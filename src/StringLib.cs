/*
 * Gathers the string helpers used across the client: ordinal comparisons that tolerate null,
 * suffix replacement, and conversion between strings and UTF-8 bytes.
 */
using System;
using System.Text;

namespace LansaLin
{
    internal static class StringLib
    {
        /// <summary>
        /// The one text encoding of all wire strings.
        /// </summary>
        static readonly Encoding myEncoding = Encoding.UTF8;

        public static bool StrEquals(string a, string b, bool ignoreCase)
        {
            // Two nulls compare equal; one null against text compares unequal.
            return string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static bool StrEqualsNoCase(string a, string b)
        {
            return StrEquals(a, b, true);
        }

        public static bool StrEqualsLeft(string text, string part, bool ignoreCase)
        {
            // Null text or part gives false instead of throwing, and an empty part matches any
            // non-null text.
            return text != null && part != null && text.StartsWith(part, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static bool StrEqualsRight(string text, string part, bool ignoreCase)
        {
            return text != null && part != null && text.EndsWith(part, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static string ReplaceRightString(string text, string oldValue, string newValue, bool ignoreCase)
        {
            if (!StrEqualsRight(text, oldValue, ignoreCase))
                return text;
            // Only a matching suffix is swapped: ("lecture.tmp", ".tmp", ".vod") gives
            // "lecture.vod"; otherwise the text, even null, comes back unchanged.
            return text.Substring(0, text.Length - oldValue.Length) + newValue;
        }

        public static byte[] StrToBytes(string str)
        {
            // A null str throws from Encoding.GetBytes.
            return myEncoding.GetBytes(str);
        }

        public static string BytesToStr(byte[] bytes)
        {
            return myEncoding.GetString(bytes);
        }

        public static string BytesToStr(byte[] bytes, int offset, int count)
        {
            return myEncoding.GetString(bytes, offset, count);
        }

        public static bool IsNullOrWhiteSpace(string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }
    }
}
