namespace FenneVia.Core;

/// <summary>
/// Karaoke-style word highlight: per-word timings mapped against the lyrics.
/// </summary>
public sealed class KaraokeEngine
{
    public string Titulo { get; }
    public IReadOnlyList<string> Estrofas { get; }
    public IReadOnlyList<double> TimesMs => _timesMs;
    private readonly List<WordPosition> _words = new();
    private readonly List<int> _stanzaFirstWord = new();   // global index of a stanza's first word
    private readonly List<double> _stanzaSwitchMs = new(); // slide switch onset per stanza transition
    private readonly List<int> _stanzaOffsetInFullText = new(); // offset of each stanza's text within the joined full text
    private readonly List<double> _timesMs;

    public int WordCount => _words.Count;
    public double TotalMs => _timesMs.Count > 0 ? _timesMs[^1] : 0;
    public double FirstWordMs => _timesMs.Count > 0 ? _timesMs[0] : 0;

    /// <summary>Track complete and aligned with the lyrics (not empty, not truncated).</summary>
    public bool IsConsistent => _timesMs.Count == _words.Count && _words.Count > 0;

    public KaraokeEngine(string titulo, IReadOnlyList<string> estrofas, IReadOnlyList<double> timesSeconds)
    {
        Titulo = titulo;
        Estrofas = estrofas;
        _timesMs = timesSeconds.Select(t => t * 1000).ToList();

        // Replicate the viewer's rendering text exactly so per-stanza character
        // offsets land on the words the user actually sees — a mismatch here
        // silently highlights a word in the wrong stanza.
        int offset = titulo.Length + 2;
        for (int si = 0; si < estrofas.Count; si++)
        {
            _stanzaFirstWord.Add(_words.Count);
            _stanzaOffsetInFullText.Add(offset);
            string stanza = estrofas[si];
            int pos = 0, wordInStanza = 0;
            while (pos < stanza.Length)
            {
                while (pos < stanza.Length && char.IsWhiteSpace(stanza[pos])) pos++;
                if (pos >= stanza.Length) break;
                int start = pos;
                while (pos < stanza.Length && !char.IsWhiteSpace(stanza[pos])) pos++;
                _words.Add(new WordPosition(si, wordInStanza++, start, pos - start));
            }
            // Each later stanza begins after the previous stanza and another two-character
            // separator, so these offsets track the joined text.
            offset += stanza.Length + 2;
        }

        // There is one switch time per transition, starting at stanza 1, so _stanzaSwitchMs[i - 1]
        // is the moment stanza i appears.
        for (int i = 1; i < estrofas.Count; i++)
        {
            int first = _stanzaFirstWord[i];
            int prev = first - 1;
            if (first < _timesMs.Count && prev >= 0 && prev < _timesMs.Count)
            {
                // Switch onset = one third into the previous-last → new-first gap.
                double pen = _timesMs[prev], dr = _timesMs[first];
                // With the previous word at 9000 ms and the new first word at 12000 ms, the switch
                // lands at 10000 ms.
                _stanzaSwitchMs.Add(pen + (dr - pen) / 3.0);
            }
            else if (first < _timesMs.Count) _stanzaSwitchMs.Add(_timesMs[first]);
            else _stanzaSwitchMs.Add(double.MaxValue);
        }
    }

    /// <summary>Whitespace split matching the viewer rendering.</summary>
    public static List<string> WordsOf(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>Word n begins at Times[n]: a word counts
    /// once the playhead reaches its start.</summary>
    public int WordIndexAt(double elapsedMs)
    {
        // The search finds the last time that is less than or equal to elapsedMs. With times 0,
        // 500 and 900 and 600 elapsed, it returns 1. Before the first time it returns -1.
        int i = 0;
        int lo = 0, hi = _timesMs.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_timesMs[mid] <= elapsedMs) lo = mid + 1; else hi = mid;
        }
        i = lo - 1;
        // This caps the result when the track has more times than the lyrics have words.
        return Math.Min(i, _words.Count - 1);
    }

    public WordPosition? Locate(int wordIndex) =>
        (wordIndex >= 0 && wordIndex < _words.Count) ? _words[wordIndex] : null;

    public double TimeOfWord(int wordIndex) =>
        _timesMs.Count == 0 ? 0 : _timesMs[Math.Clamp(wordIndex, 0, _timesMs.Count - 1)];

    public int StanzaAt(double elapsedMs)
    {
        int s = 0;
        // Each switch already passed advances one stanza. A NaN elapsed value fails the comparison
        // and stays on stanza 0.
        foreach (var t in _stanzaSwitchMs) { if (!(elapsedMs >= t)) break; s++; }
        return Math.Min(s, Math.Max(0, Estrofas.Count - 1));
    }

    public int FirstWordOfStanza(int stanza) =>
        stanza >= 0 && stanza < _stanzaFirstWord.Count ? _stanzaFirstWord[stanza] : 0;

    /// <summary>
    /// The word must come from this engine, because its Stanza indexes this engine's offsets.
    /// </summary>
    public int OffsetInFullText(WordPosition word) => _stanzaOffsetInFullText[word.Stanza] + word.Start;

    /// <summary>True for the unsung refrain markers.</summary>
    public bool IsUnsungLabel(WordPosition word)
    {
        string text = Estrofas[word.Stanza].Substring(word.Start, word.Length);
        return text == "Coro:" || text == "Côro:";
    }
}

/// <summary>
/// Picture-only tracks have no lyric text: pages advance by plain elapsed time.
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
    /// <summary>Page 0 is shown until 2000 ms before the first time; from then on page 1,
    /// and each later time advances one page.</summary>
    public int PageAt(double elapsedMs)
    {
        if (_timesMs.Count == 0 || PageCount <= 1) return 0;
        // Page 1 appears this long before the first time. TimeOfPage repeats the same 2000 ms and
        // must stay in step with it.
        const double lead = 2000;
        int idx = 0;
        // With times of 10 s and 20 s, page 1 shows from 8000 ms and page 2 from 20000 ms.
        if (elapsedMs >= _timesMs[0] - lead)
        {
            idx = 1;
            for (int i = 1; i < _timesMs.Count; i++)
            {
                // The times must be ascending. The scan stops at the first time not yet reached.
                if (!(elapsedMs >= _timesMs[i])) break;
                idx = i + 1;
            }
        }
        return Math.Min(idx, PageCount - 1);
    }
    public double TimeOfPage(int page)
    {
        if (page <= 0 || _timesMs.Count == 0) return 0;
        // This mirrors PageAt. Page 1 seeks to the lead point, floored at 0, and page n from 2
        // onward seeks to time n - 1.
        return page == 1 ? Math.Max(0, _timesMs[0] - 2000) : _timesMs[Math.Clamp(page - 1, 0, _timesMs.Count - 1)];
    }
}
