/*
 * Tests the karaoke engine, the word counting HymnTimings shares with it, slide page timing and
 * the backdrop picker. Word times are given in seconds, while the engine's queries take
 * milliseconds, so 3500 means 3.5 s.
 */
namespace FenneVia.Core.Tests;

public class KaraokeTests
{
    /// <summary>
    /// Two stanzas with six words: the Coro: label counts as a word, and newlines and double spaces
    /// only separate words.
    /// </summary>
    private static readonly string[] Stanzas = ["Coro: uno dos", "tres\ncuatro  cinco"];

    [Fact]
    public void EngineFollowsTheWordsAndStanzasOfTheRecording()
    {
        var engine = new KaraokeEngine("T", Stanzas, [1, 2, 3, 5, 6, 7]);

        Assert.True(engine.IsConsistent);
        // Before the first word at 1 s no word is current (-1). At 3.5 s word 2, which started at
        // 3 s, is current, and past the end the last word stays current.
        Assert.Equal(-1, engine.WordIndexAt(999));
        Assert.Equal(2, engine.WordIndexAt(3500));
        Assert.Equal(5, engine.WordIndexAt(99_000));
        // stanza 1 takes over a third of the way from 3 s to 5 s
        Assert.Equal(0, engine.StanzaAt(3600));
        Assert.Equal(1, engine.StanzaAt(3700));
        // Locate gives stanza, word within stanza, character offset and length: "cuatro" follows
        // "tres\n", so it is at offset 5 with length 6.
        var cuatro = engine.Locate(4)!.Value;
        Assert.Equal(new WordPosition(1, 1, 5, 6), cuatro);
        // The full-text offset is 3 before stanza 0, 13 for its text, 2 between stanzas, then 5
        // within stanza 1.
        Assert.Equal(3 + 13 + 2 + 5, engine.OffsetInFullText(cuatro));
        Assert.True(engine.IsUnsungLabel(engine.Locate(0)!.Value));
        Assert.Equal(3, engine.FirstWordOfStanza(1));
        // TotalMs is the last word's time, 7 s.
        Assert.Equal(7000, engine.TotalMs);
    }

    [Fact]
    public void TimesThatDoNotMatchTheWordsAreInconsistent()
    {
        // A time list shorter than the words, or empty words with empty times, is inconsistent.
        // With no times, TimeOfWord gives 0 rather than failing.
        Assert.False(new KaraokeEngine("T", Stanzas, [1, 2]).IsConsistent);
        Assert.False(new KaraokeEngine("T", [], []).IsConsistent);
        Assert.Equal(0, new KaraokeEngine("T", Stanzas, []).TimeOfWord(3));
    }

    [Fact]
    public void HymnTimingsCountWordsAsTheEngineDoes()
    {
        var words = HymnTimings.WordsOf(Stanzas);
        Assert.Equal(["Coro:", "uno", "dos", "tres", "cuatro", "cinco"], words);
        Assert.True(HymnTimings.Fits(words, [1, 2, 3, 4, 5, 6]));
        Assert.False(HymnTimings.Fits(words, [1, 2, 3]));
        // Fits needs matching counts, and empty lists do not fit.
        Assert.False(HymnTimings.Fits([], []));
        Assert.Equal(1, HymnTimings.FirstWordOfStanza(Stanzas, 0));
        Assert.Equal(4, HymnTimings.FirstWordOfStanza(Stanzas, 1));
    }

    [Fact]
    public void SlidePagesComeTwoSecondsBeforeTheFirstTime()
    {
        // Page 1 starts at 8 s, two seconds before the 10 s time, and page 2 at 25 s. PageAt stays
        // on page 2 past 40 s.
        var slides = new SlideTimingEngine([10, 25, 40], 3);
        Assert.Equal(0, slides.PageAt(7999));
        Assert.Equal(1, slides.PageAt(8000));
        Assert.Equal(2, slides.PageAt(30_000));
        Assert.Equal(2, slides.PageAt(50_000));
        Assert.Equal(8000, slides.TimeOfPage(1));
        Assert.Equal(25_000, slides.TimeOfPage(2));
        Assert.Equal(0, new SlideTimingEngine([1], 1).PageAt(5000));
        // Two seconds before 1 s would be negative, so TimeOfPage(1) gives 0.
        Assert.Equal(0, new SlideTimingEngine([1], 4).TimeOfPage(1));
    }

    [Fact]
    public void BackdropKeepsEachVersesPickAndSharesTheTitlesWithTheFirstVerse()
    {
        // A fixed seed makes the random picks repeatable.
        var backdrop = new BackdropModel(new Random(3));
        backdrop.SetTitle("Title");
        backdrop.Start(3);

        // The title shares its pick with the first verse, while a later verse gets its own picture
        // and a wash from VeilColors. Asking for the same verse again returns the remembered pick.
        var title = backdrop.OnVerse("Title", colors: true);
        var first = backdrop.OnVerse("v1", colors: true);
        var second = backdrop.OnVerse("v2", colors: true);
        Assert.Equal(title, first);
        Assert.Equal(1, second.PictureIndex);
        Assert.NotEqual(title.WashRgb, second.WashRgb);
        Assert.Contains(second.WashRgb, BackdropModel.VeilColors);
        Assert.Equal(second, backdrop.OnVerse("v2", colors: true));
        Assert.Equal((2, 0), backdrop.OnVerse("v3"));
        // With three pictures, v4 wraps back to picture 0, and with perVerse: false, v5 also stays
        // on picture 0.
        Assert.Equal(0, backdrop.OnVerse("v4").PictureIndex);
        Assert.Equal(0, backdrop.OnVerse("v5", perVerse: false).PictureIndex);
        // ClampVeil keeps the veil between 0 and 80: -3 becomes 0, 99 becomes 80 and 42 becomes
        // 40.
        Assert.Equal([0, 40, 80], new[] { -3, 42, 99 }.Select(BackdropModel.ClampVeil));
    }
}
