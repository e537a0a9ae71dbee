namespace FenneVia.Core;

/// <summary>
/// One slide of a <see cref="StageLayout"/>: its text, the stanza it belongs to, the global index of
/// its first word, and where each of its words sits in its text.
/// </summary>
public sealed record StageUnit(string Text, int Stanza, int FirstWord, IReadOnlyList<WordSpan> Words)
{
    public bool Holds(int word) => word >= FirstWord && word < FirstWord + Words.Count;
}

/// <summary>
/// The slides a hymn's stanzas show as. Normal: one slide per stanza, its text as it is. Adapted:
/// each stanza split into the screens of <see cref="ProjectorStanzas.Screens"/>, lines joined by
/// "\n". Words are counted as <see cref="KaraokeEngine"/> counts them, so a global word index means
/// the same word in both layouts. Unit -1 is the title view.
/// </summary>
public sealed class StageLayout
{
    private readonly List<StageUnit> _units = new();

    public bool Adapted { get; }
    public IReadOnlyList<StageUnit> Units => _units;
    public int Count => _units.Count;
    public IReadOnlyList<string> Texts => _units.Select(u => u.Text).ToList();

    public StageLayout(IReadOnlyList<string> estrofas, bool adapted)
    {
        Adapted = adapted;
        int word = 0;
        for (int s = 0; s < estrofas.Count; s++)
        {
            var texts = adapted
                ? ProjectorStanzas.Screens(estrofas[s]).Select(lines => string.Join("\n", lines))
                : [estrofas[s]];
            foreach (var text in texts)
            {
                var spans = SpansOf(text);
                _units.Add(new StageUnit(text, s, word, spans));
                word += spans.Count;
            }
        }
    }

    /// <summary>Each word's place in the text, found by the karaoke's own split.</summary>
    private static List<WordSpan> SpansOf(string text)
    {
        var engine = new KaraokeEngine("", [text], []);
        return Enumerable.Range(0, engine.WordCount)
            .Select(i => engine.Locate(i)!.Value)
            .Select(w => new WordSpan(w.Start, w.Length)).ToList();
    }

    /// <summary>The stanza a unit shows; -1 for the title view or a unit outside the layout.</summary>
    public int StanzaOf(int unit) => unit >= 0 && unit < Count ? _units[unit].Stanza : -1;

    /// <summary>The stanza's first unit; -1 (the title view) when the stanza is not in the layout.</summary>
    public int FirstUnitOf(int stanza) => _units.FindIndex(u => u.Stanza == stanza);

    /// <summary>Where the global word sits in that unit's text, or null when it is not on it.</summary>
    public WordSpan? SpanOf(int unit, int word)
        => unit >= 0 && unit < Count && _units[unit].Holds(word) ? _units[unit].Words[word - _units[unit].FirstWord] : null;

    /// <summary>The unit on screen at that time: the engine's stanza, and inside it the unit that
    /// holds the current word, else the stanza's first unit.</summary>
    public int UnitAt(KaraokeEngine engine, double ms)
    {
        int stanza = engine.StanzaAt(ms);
        int word = engine.WordIndexAt(ms);
        int holding = _units.FindIndex(u => u.Stanza == stanza && u.Holds(word));
        return holding >= 0 ? holding : FirstUnitOf(stanza);
    }

    /// <summary>The same place in another layout: the unit there holding the word when it is in the
    /// same stanza, else that stanza's first unit; the title view stays the title view.</summary>
    public int PlaceIn(StageLayout next, int unit, int word)
    {
        int stanza = StanzaOf(unit);
        if (stanza < 0) return -1;
        int holding = next._units.FindIndex(u => u.Stanza == stanza && u.Holds(word));
        return holding >= 0 ? holding : next.FirstUnitOf(stanza);
    }
}
