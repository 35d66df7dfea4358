/*
 * Extension helpers that format integers as 0x-prefixed uppercase hex and cut multi-line text by
 * line. SkipLines and TakeUntil read the input line by line with a StringReader and rebuild the
 * kept lines with AppendLine, so every kept line, the last one included, ends in
 * Environment.NewLine whatever endings the input had.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO;

namespace Common.Util
{
    public static class StringUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToHexString(this byte value) => $"0x{value:X2}";

        /// <summary>
        /// X2 only sets a minimum width, so 10 becomes 0x0A but an int of 300 becomes 0x12C.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToHexString(this int value) => $"0x{value:X2}";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToHexString(this uint value) => $"0x{value:X2}";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToHexString(this short value) => $"0x{value:X2}";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToHexString(this ushort value) => $"0x{value:X2}";

        /// <summary>
        /// Skips the first N lines of a string and returns the result
        /// </summary>
        public static string SkipLines(this string str, int skipAmount)
        {
            // Null, empty or whitespace-only input comes back unchanged and gains no trailing
            // newline.
            if (string.IsNullOrWhiteSpace(str)) return str;
            StringReader strReader = new StringReader(str);
            StringBuilder stringBuilder = new StringBuilder(str.Length);
            int linesSkipped = 0;
            while (true)
            {
                string? line = strReader.ReadLine();
                if (line == null) break;
                linesSkipped++;
                // With skipAmount 2 and lines a, b, c, the counter reaches 1 and 2 on a and b,
                // which are dropped. A count of zero or less keeps every line.
                if (linesSkipped <= skipAmount) continue;
                stringBuilder.AppendLine(line);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Keeps reading the string until the predicate doesn't match
        /// Returns the result
        /// </summary>
        public static string TakeUntil(this string str, Func<string, bool> predicate)
        {
            if (string.IsNullOrWhiteSpace(str)) return str;
            StringReader strReader = new StringReader(str);
            StringBuilder stringBuilder = new StringBuilder(str.Length);
            while (true)
            {
                string? line = strReader.ReadLine();
                if (line == null) break;
                // Reading stops at the first line for which the predicate returns true. That line
                // and all after it are left out, and if no line matches, every line is kept.
                if (predicate(line)) return stringBuilder.ToString();
                stringBuilder.AppendLine(line);
            }
            return stringBuilder.ToString();
        }
    }
}
