using System.Globalization;
using System.Text;

namespace FenneVia.Core;

/// <summary>Text helpers used in hymn search and playback.</summary>
public static class TextUtil
{
    /// <summary>
    /// Lowercase, strip combining marks, and keep only ASCII letters and digits.
    /// </summary>
    public static string PrepareStringForSearch(string str)
    {
        if (string.IsNullOrEmpty(str))
            return "";

        // Decomposing splits accents off their base letters, so "Canción 12!" becomes "cancion12".
        // Spaces, punctuation and letters with no ASCII base are dropped.
        var decomposed = str.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns null when the input is not exactly two integer bounds or when the
    /// range lies wholly outside the list.
    /// </summary>
    public static (int Start, int End)? ParseRange(string? range, int listSize)
    {
        if (range is null || listSize <= 0)
            return null;

        var split = range.Split('-');
        // A leading minus adds a part, so "-5-3" is rejected.
        if (split.Length != 2)
            return null;
        if (!int.TryParse(split[0].Trim(), out var first) || !int.TryParse(split[1].Trim(), out var second))
            return null;
        if (first > second)
            (first, second) = (second, first);
        if (second < 1 || first > listSize)
            return null;

        // A partly overlapping range is clamped: "700-10" with 613 entries gives (10, 613).
        return (Math.Max(first, 1), Math.Min(second, listSize));
    }

    /// <summary>
    /// Format a millisecond duration as MM:SS.
    /// </summary>
    public static string FormatDuration(double milliseconds)
    {
        if (double.IsNaN(milliseconds) || milliseconds < 0)
            milliseconds = 0;
        // Partial seconds are dropped and minutes never wrap: 3,725,000 ms shows "62:05".
        var totalSeconds = (int)Math.Floor(milliseconds / 1000);
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }
}
