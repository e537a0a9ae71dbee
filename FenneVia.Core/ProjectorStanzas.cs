using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenneVia.Core;

/// <summary>Splitting a stanza into the screens the projector shows.</summary>
public static class ProjectorStanzas
{
    private const string After = ",;:.!?";
    private const string Before = "¡¿";
    public const int MaxLine = 45;
    public const int MaxLines = 2;
    private static readonly Regex Label = new(@"^\s*(coro|côro|estribillo|chorus|refrain|refrão)\s*:\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Breaking a line that has got too long. A line over 45 characters is split at the
    /// space nearest its middle, preferring a space next to punctuation in the middle half,
    /// then one after a word of more than three letters.
    /// </summary>
    public static List<string> SplitLong(string line)
    {
        // Lines of 45 characters or fewer, or without a space, come back unchanged.
        if (line.Length <= MaxLine || !line.Contains(' ')) return new List<string> { line };
        int n = line.Length;
        double half = n / 2.0;
        var gaps = new List<int>();
        // Spaces at the first or last position are skipped, so no part comes out empty.
        for (int i = 1; i < n - 1; i++) if (line[i] == ' ') gaps.Add(i);
        if (gaps.Count == 0) return new List<string> { line };
        // The middle half: for a 60-character line, positions 15 to 45.
        var punct = gaps.Where(i => n * 0.25 <= i && i <= n * 0.75
            && (After.Contains(line[i - 1]) || Before.Contains(line[i + 1]))).ToList();
        // Counts only the letters of the word just before the space.
        var words = gaps.Where(i => WordBefore(line, i).Count(char.IsLetter) > 3).ToList();
        var candidates = punct.Count > 0 ? punct : words.Count > 0 ? words : gaps;
        int split = candidates[0];
        foreach (var i in candidates)
            if (Math.Abs(i - half) < Math.Abs(split - half)) split = i;
        // Recurses until every part fits or has no space left.
        var parts = SplitLong(line[..split].TrimEnd(' '));
        parts.AddRange(SplitLong(line[(split + 1)..].TrimStart(' ')));
        return parts;
    }

    private static string WordBefore(string line, int i)
    {
        var head = line[..i];
        return head[(head.LastIndexOf(' ') + 1)..];
    }

    /// <summary>
    /// A stanza's screens of up to two lines each. Lines are paired two at a time; a line
    /// too long for one screen line is split and takes screens of its own, closing any
    /// unpaired line's screen first. A leading chorus label is put on the first screen.
    /// </summary>
    public static List<List<string>> Screens(string stanza)
    {
        // Blank lines are dropped.
        var lines = stanza.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        string? label = null;
        // Only the first line is tested, and it must be the label alone.
        if (lines.Count > 0 && Label.IsMatch(lines[0]))
        {
            label = lines[0];
            lines.RemoveAt(0);
        }

        var screens = new List<List<string>>();
        string? pending = null;
        foreach (var line in lines)
        {
            var parts = SplitLong(line);
            if (parts.Count > 1)
            {
                // An unpaired line gets its own screen first, so line order is kept.
                if (pending is not null) { screens.Add(new List<string> { pending }); pending = null; }
                for (int i = 0; i < parts.Count; i += MaxLines)
                    screens.Add(parts.Skip(i).Take(MaxLines).ToList());
            }
            else if (pending is null)
            {
                pending = line;
            }
            else
            {
                screens.Add(new List<string> { pending, line });
                pending = null;
            }
        }
        if (pending is not null) screens.Add(new List<string> { pending });
        if (screens.Count == 0) screens.Add(new List<string>());   // an empty stanza still takes a screen
        // The label can make the first screen three lines long.
        if (label is not null) screens[0].Insert(0, label);
        return screens;
    }
}
