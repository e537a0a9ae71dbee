using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenneVia.Core
{
    /// <summary>
    /// Text helpers for search, range selection and durations.
    /// </summary>
    public static class TextUtil
    {
        /// <summary>
        /// Lowercase, decompose accents, and
        /// keep only a-z and 0-9.
        /// </summary>
        public static string PrepareStringForSearch(string str)
        {
            // Null and empty input both give "".
            if (string.IsNullOrEmpty(str)) return "";

            // Lowercasing comes before the FormD decomposition. The decomposition splits an
            // accented letter into its base letter plus a combining mark, and the loop then drops
            // the mark. For example, "Canción 12" becomes "cancion12".
            var normalized = str.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                // Drop combining accent marks (Mn: acute, grave, diaeresis, ...).
                if (category == UnicodeCategory.NonSpacingMark) continue;

                // Only ASCII a-z and 0-9 are kept.
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// "12-45" becomes (12, 45), clamped to [1, listSize]
        /// and swapped if reversed. Returns null when the text is not such a
        /// range or lies wholly outside the list.
        /// </summary>
        public static (int start, int end)? ParseRange(string range, int listSize)
        {
            if (range == null || listSize <= 0) return null;
            var parts = range.Split('-');
            // Exactly one hyphen is accepted, so a negative bound such as "-5-10" splits into
            // three parts and gives null.
            if (parts.Length != 2) return null;
            if (!int.TryParse(parts[0].Trim(), out var a) || !int.TryParse(parts[1].Trim(), out var b))
                return null;
            if (a > b) (a, b) = (b, a);
            // The swap comes before this check. For example, "45-12" with listSize 30 gives (12,
            // 30), and "40-50" with listSize 30 gives null.
            if (b < 1 || a > listSize) return null;
            return (Math.Max(a, 1), Math.Min(b, listSize));
        }

        /// <summary>
        /// Truncates milliseconds to whole seconds and
        /// renders mm:ss.
        /// </summary>
        public static string FormatDuration(double milliseconds)
        {
            // NaN and negative values render as "00:00".
            if (double.IsNaN(milliseconds) || milliseconds < 0) milliseconds = 0;
            // For example, 125999 ms floors to 125 s, which renders as "02:05". Minutes are not
            // wrapped at 60, so 3600000 ms renders as "60:00".
            var totalSeconds = (int)Math.Floor(milliseconds / 1000.0);
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return $"{minutes:00}:{seconds:00}";
        }
    }
}
