/*
 * Covers text helpers: search normalisation, range parsing, duration formatting, the search for
 * the largest text size that fits, stanza line splitting for the projector, string lookup with
 * fallback and the theme index per language. The strings collection keeps changes to
 * Strings.Language from running alongside the other test that uses that collection.
 */
namespace FenneVia.Core.Tests;

public class TextTests
{
    [Fact]
    public void SearchTextDropsAccentsCaseAndPunctuation()
    {
        // Accents are removed, case lowered and punctuation and spaces dropped. Null gives an
        // empty string.
        Assert.Equal("cancion12", TextUtil.PrepareStringForSearch("¡Canción 12!"));
        Assert.Equal("coracao", TextUtil.PrepareStringForSearch("Coração"));
        Assert.Equal("", TextUtil.PrepareStringForSearch(null!));
    }

    [Theory]
    [InlineData("12 - 45", 100, 12, 45)]
    [InlineData("45-12", 30, 12, 30)]
    [InlineData("0-5", 30, 1, 5)]
    public void RangesAreOrderedAndClamped(string text, int size, int start, int end) =>
        Assert.Equal((start, end), TextUtil.ParseRange(text, size));

    /// <summary>
    /// A start beyond the size, a leading minus, non-numbers or a size of 0 all give null.
    /// </summary>
    [Theory]
    [InlineData("40-50", 30)]
    [InlineData("-5-10", 30)]
    [InlineData("a-b", 30)]
    [InlineData("1-5", 0)]
    public void TextThatIsNoRangeGivesNull(string text, int size) => Assert.Null(TextUtil.ParseRange(text, size));

    [Fact]
    public void DurationsAreWholeMinutesAndSeconds()
    {
        // Milliseconds are truncated to whole seconds, so 125999 ms is 02:05. An hour shows as
        // 60:00 and NaN as 00:00.
        Assert.Equal("02:05", TextUtil.FormatDuration(125_999));
        Assert.Equal("60:00", TextUtil.FormatDuration(3_600_000));
        Assert.Equal("00:00", TextUtil.FormatDuration(double.NaN));
    }

    [Fact]
    public void FitFindsTheLargestSizeThatFitsAndSharesItAcrossTexts()
    {
        var measured = new List<double>();
        // The result lies within 0.1 of the true limit of 33 and is at least every fitting size
        // that was measured. When the maximum is below the minimum, the minimum comes back without
        // measuring.
        double size = TextFit.LargestFitting(100, 8, s => { measured.Add(s); return s <= 33; });
        Assert.InRange(size, 32.9, 33);
        Assert.All(measured.Where(s => s <= 33), s => Assert.True(s <= size));
        Assert.Equal(100, TextFit.LargestFitting(100, 8, _ => true));
        Assert.Equal(8, TextFit.LargestFitting(5, 8, _ => throw new InvalidOperationException()));

        // One size serves all texts, so the longest text decides it: 18 characters times the size
        // must stay within 400, giving just over 22.
        double shared = TextFit.HymnSize(["short", "a much longer text"], 100, 8, (text, s) => text.Length * s <= 400);
        Assert.True(shared * "a much longer text".Length <= 400);
        Assert.True(shared > 20);
        // With fit off, SlideSize gives the smaller of the two sizes; with fit on, it gives the
        // second.
        Assert.Equal(20, TextFit.SlideSize(false, 20, 30));
        Assert.Equal(30, TextFit.SlideSize(false, 40, 30));
        Assert.Equal(30, TextFit.SlideSize(true, 10, 30));
    }

    [Fact]
    public void LongLinesSplitAtPunctuationNearTheMiddle()
    {
        // The line is split at the comma near its middle. A short line, and a 60-character line
        // with nowhere to split, stay whole.
        var line = "Cantad alegres al Señor, mortales todos por doquier";
        Assert.Equal(["Cantad alegres al Señor,", "mortales todos por doquier"], ProjectorStanzas.SplitLong(line));
        Assert.Equal(["corto"], ProjectorStanzas.SplitLong("corto"));
        Assert.Single(ProjectorStanzas.SplitLong(new string('x', 60)));
    }

    [Fact]
    public void StanzaScreensPairLinesAndKeepTheChorusLabelOnTop()
    {
        // A blank line starts a new screen, and the Coro: label stays above its two lines. A long
        // line is split and gets a screen of its own, and blank text still yields one screen.
        var screens = ProjectorStanzas.Screens("Coro:\nuno\ndos\n\ntres");
        Assert.Equal([["Coro:", "uno", "dos"], ["tres"]], screens);

        var withLong = ProjectorStanzas.Screens("a\nCantad alegres al Señor, mortales todos por doquier\nb");
        Assert.Equal([["a"], ["Cantad alegres al Señor,", "mortales todos por doquier"], ["b"]], withLong);
        Assert.Single(ProjectorStanzas.Screens("  "));
    }
}

[Collection("strings")]
public class StringsTests
{
    [Fact]
    public void LookupsFallBackToTheKeyAndLeaveTheLanguageAlone()
    {
        // T with an explicit language leaves the current one alone, and an unknown key comes back
        // as itself. Setting "EN" leaves the language at "es".
        Strings.Language = "es";
        Assert.Equal("All", Strings.T("todos_label", "en"));
        Assert.Equal("Todos", Strings.T("todos_label"));
        Assert.Equal("no_such_key", Strings.T("no_such_key", "pt"));
        Assert.Equal("Página 3 de 10", Strings.Format("page_of", 3, 10));
        Strings.Language = "EN";
        Assert.Equal("es", Strings.Language);
    }

    [Fact]
    public void ThemeIndexPagesTheHymnsAndAddsTopicsForSpanishAndEnglish()
    {
        // With a count of 0, Spanish pages 613 hymns: a whole-range entry, then blocks of 50
        // ending with 601 - 613. A letter group of 26 follows, then topic groups whose ranges
        // parse within 613. English ends at 695, and pt with 12 gets only the first two groups.
        var es = ThemeIndex.Build("es", 0);
        var numeric = es[0].Entries;
        Assert.Equal(("1 - 613", IndexEntryKind.All), (numeric[0].Range, numeric[0].Kind));
        Assert.Equal("551 - 600", numeric[^2].Range);
        Assert.Equal("601 - 613", numeric[^1].Range);
        Assert.Equal(26, es[1].Entries.Count(e => e.Kind == IndexEntryKind.Letter));
        Assert.True(es.Count > 2);
        Assert.All(es.Skip(2).SelectMany(g => g.Entries), e => Assert.NotNull(TextUtil.ParseRange(e.Range, 613)));

        Assert.Equal("651 - 695", ThemeIndex.Build("en", 0)[0].Entries[^1].Range);
        var pt = ThemeIndex.Build("pt", 12);
        Assert.Equal(2, pt.Count);
        Assert.Equal(["1 - 12", "1 - 12"], pt[0].Entries.Select(e => e.Range));
    }
}

[CollectionDefinition("strings", DisableParallelization = true)]
public sealed class StringsCollection;
