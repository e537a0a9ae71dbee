using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVia.Core;

/// <summary>
/// One usable word: where it sits inside its stanza's text, in character positions.
/// </summary>
public readonly record struct WordSpan(int Start, int Length);

/// <summary>
/// Word-by-word karaoke over a hymn's stanzas. The word positions come out of one pass
/// over the stanza texts, and the timing list gives each word's time in the same order.
/// A stanza is displayed from a third of the way into the gap between the previous
/// stanza's last word and its own first word.
/// </summary>
public sealed class KaraokeEngine
{
    public string Titulo { get; }
    public IReadOnlyList<string> Estrofas { get; }
    private readonly List<double> _timesMs;
    public IReadOnlyList<double> TimesMs => _timesMs;

    /// <summary>Words in the stream — the number the timing list must match.</summary>
    public int WordCount => _words.Count;

    /// <summary>When the whole hymn ends; 0 without usable times.</summary>
    public double TotalMs => _timesMs.Count > 0 ? _timesMs[^1] : 0;
    /// <summary>When the first word is sung; 0 without usable times.</summary>
    public double FirstWordMs => _timesMs.Count > 0 ? _timesMs[0] : 0;

    /// <summary>
    /// Whether the timing list has one time per word and there are words at all;
    /// karaoke must not run when it is false.
    /// </summary>
    public bool IsConsistent => _timesMs.Count == _words.Count && _words.Count > 0;

    private readonly List<WordPosition> _words = new();
    private readonly List<int> _stanzaFirstWord = new();
    private readonly List<double> _stanzaSwitchMs = new();
    private readonly List<int> _stanzaOffsetInFullText = new();

    /// <param name="titulo">the hymn's title, shown ahead of the stanzas</param>
    public KaraokeEngine(string titulo, IReadOnlyList<string> estrofas, IReadOnlyList<double> timesSeconds)
    {
        Titulo = titulo;
        Estrofas = estrofas;
        // Times arrive in seconds and are kept in milliseconds, so 12.5 becomes 12500.
        _timesMs = timesSeconds.Select(t => t * 1000).ToList();

        // The full text is the title + "\n\n" + all stanzas joined by "\n\n". Every
        // position the UI reports is given back in those terms.
        int offset = titulo.Length + 2;
        // The step adds the stanza's length plus 2 for the "\n\n" after it. For example, a
        // 5-character title puts stanza 0 at offset 7, and a 30-character stanza 0 puts stanza 1
        // at 39.
        for (int s = 0; s < estrofas.Count; offset += estrofas[s].Length + 2, s++)
        {
            // A stanza with no words records the same first index as the next stanza.
            _stanzaFirstWord.Add(_words.Count);
            _stanzaOffsetInFullText.Add(offset);

            int i = 0;                                   // word index inside the stanza
            var stanza = estrofas[s];
            for (int m = 0; m < stanza.Length;)
            {
                while (m < stanza.Length && char.IsWhiteSpace(stanza[m])) m++;
                if (m >= stanza.Length) break;
                int start = m;
                while (m < stanza.Length && !char.IsWhiteSpace(stanza[m])) m++;
                _words.Add(new WordPosition(s, i++, start, m - start));
            }
        }

        // a stanza takes over a third of the way through the gap between the previous
        // stanza's last word and its own first word
        for (int s = 1; s < estrofas.Count; s++)
        {
            int first = _stanzaFirstWord[s];
            int prev = first - 1;
            if (first < _timesMs.Count && prev >= 0 && prev < _timesMs.Count)
            {
                double prevEnd = _timesMs[prev], thisStart = _timesMs[first];
                // For example, a previous word at 30000 ms and a first word at 36000 ms give a
                // switch at 32000 ms.
                _stanzaSwitchMs.Add(prevEnd + (thisStart - prevEnd) / 3.0);
            }
            else if (first < _timesMs.Count)
            {
                // No earlier stanza has words, so the switch falls on this stanza's first word.
                _stanzaSwitchMs.Add(_timesMs[first]);
            }
            else
            {
                // There is no time for this stanza's first word, so it never comes up. The entry
                // is still added so that StanzaAt can count one switch per stanza after the first.
                _stanzaSwitchMs.Add(double.MaxValue);
            }
        }
    }

    /// <summary>
    /// This must split exactly as the constructor does, or word counts stop matching the timing
    /// list.
    /// </summary>
    public static List<string> WordsOf(string text)
        => text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Which word is sung at elapsedMs: the last word whose time has been reached,
    /// or -1 before the first.
    /// </summary>
    public int WordIndexAt(double elapsedMs)
    {
        // first index whose time is not yet passed
        int lo = 0, hi = _timesMs.Count;
        // This relies on the times being in non-decreasing order.
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_timesMs[mid] <= elapsedMs) lo = mid + 1; else hi = mid;
        }
        // lo - 1 is -1 before the first time. Extra times past the last word are capped. With
        // times 1000, 2000, 3000 and 2500 ms elapsed, lo is 2 and word 1 is sung.
        return Math.Min(lo - 1, _words.Count - 1);
    }

    public WordPosition? Locate(int wordIndex)
        => wordIndex >= 0 && wordIndex < _words.Count ? _words[wordIndex] : null;

    /// <summary>
    /// An out-of-range index gives the first or last time; with no times it gives 0.
    /// </summary>
    public double TimeOfWord(int wordIndex)
        => _timesMs.Count == 0 ? 0 : _timesMs[Math.Clamp(wordIndex, 0, _timesMs.Count - 1)];

    /// <summary>
    /// Which stanza row is displayed at elapsedMs. Row 0 until the first switch.
    /// </summary>
    public int StanzaAt(double elapsedMs)
    {
        int row = 0;
        // Counts the switches already reached, stopping at the first one still ahead.
        foreach (double sw in _stanzaSwitchMs)
        {
            if (elapsedMs < sw) break;
            row++;
        }
        // The result is capped to the last stanza, or 0 when there are no stanzas.
        return Math.Min(row, Math.Max(0, Estrofas.Count - 1));
    }

    /// <summary>
    /// An out-of-range stanza gives word 0.
    /// </summary>
    public int FirstWordOfStanza(int stanza)
        => stanza < 0 || stanza >= _stanzaFirstWord.Count ? 0 : _stanzaFirstWord[stanza];

    /// <summary>Where in the full displayed text this word sits.</summary>
    public int OffsetInFullText(WordPosition word) => _stanzaOffsetInFullText[word.Stanza] + word.Start;

    /// <summary>
    /// "Coro:" / "Côro:" are chorus labels, not sung words.
    /// </summary>
    public bool IsUnsungLabel(WordPosition word)
    {
        var text = Estrofas[word.Stanza].Substring(word.Start, word.Length);
        // The comparison is exact and case-sensitive.
        return text == "Coro:" || text == "Côro:";
    }
}

/// <summary>
/// Maps elapsed time to the slide page shown; page 0 covers the intro.
/// </summary>
public sealed class SlideTimingEngine
{
    private readonly List<double> _timesMs;

    public int PageCount { get; }

    public SlideTimingEngine(IReadOnlyList<double> timesSeconds, int pageCount)
    {
        _timesMs = timesSeconds.Select(t => t * 1000).ToList();
        PageCount = pageCount;
    }

    public bool HasTimes => _timesMs.Count > 0;
    public double TotalMs => _timesMs.Count > 0 ? _timesMs[^1] : 0;
    public double FirstMs => _timesMs.Count > 0 ? _timesMs[0] : 0;

    /// <summary>
    /// 0 until 2 seconds before the first time, then 1 plus the number of later times
    /// that have passed, capped at the last page.
    /// </summary>
    public int PageAt(double elapsedMs)
    {
        // With no times or at most one page, the intro page is always shown.
        if (_timesMs.Count == 0 || PageCount <= 1) return 0;
        int page = 0;
        // With times 10000, 25000, 40000: page 1 shows from 8000 ms, page 2 from 25000 ms and page
        // 3 from 40000 ms.
        if (elapsedMs >= _timesMs[0] - 2000)
        {
            page = 1;
            for (int i = 1; i < _timesMs.Count; i++)
            {
                if (elapsedMs < _timesMs[i]) break;
                page = i + 1;
            }
        }
        // More times than pages leaves the later times on the last page.
        return Math.Min(page, PageCount - 1);
    }

    /// <summary>
    /// When the given page comes up. Page 0 is the whole intro and therefore 0; page 1
    /// comes up 2 seconds before the first time.
    /// </summary>
    public double TimeOfPage(int page)
    {
        if (page <= 0 || _timesMs.Count == 0) return 0;
        // Max keeps page 1 at 0 when the first time is under 2 seconds. Pages past the times take
        // the last time.
        return page == 1
            ? Math.Max(0, _timesMs[0] - 2000)
            : _timesMs[Math.Clamp(page - 1, 0, _timesMs.Count - 1)];
    }
}
