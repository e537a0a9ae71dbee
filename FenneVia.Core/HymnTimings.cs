namespace FenneVia.Core;

/// <summary>
/// Word counting over a hymn's stanzas, split exactly as <see cref="KaraokeEngine"/> splits them,
/// so a list of word times can be checked against the text it was made for.
/// </summary>
public static class HymnTimings
{
    /// <summary>All words of the hymn in reading order.</summary>
    public static List<string> WordsOf(IEnumerable<string> stanzas)
        => stanzas.SelectMany(KaraokeEngine.WordsOf).ToList();

    /// <summary>Whether there is one time per word, and words at all.</summary>
    public static bool Fits(IReadOnlyCollection<string> words, IReadOnlyCollection<double> times)
        => words.Count > 0 && times.Count == words.Count;

    /// <summary>1-based label of the stanza's first word, e.g. 9 for stanza 1 after an
    /// eight-word stanza 0.</summary>
    public static int FirstWordOfStanza(IEnumerable<string> stanzas, int stanza)
        => stanzas.Take(stanza).Sum(s => KaraokeEngine.WordsOf(s).Count) + 1;
}
