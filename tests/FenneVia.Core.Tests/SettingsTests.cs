/*
 * Checks how AppSettings stores and reads values. Values round-trip through settings.json, and
 * broken files or out-of-range values read as defaults or limits. Colours and favourites are kept
 * per language under prefixed keys, audio quality and backdrop options depend on donor state, and
 * presets and fallbacks change several values together.
 */
namespace FenneVia.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void ValueSavedIsReadBackByANewLoad()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        settings.TextSize = 64;
        settings.KaraokeColor = 0xFF112233;
        settings.DefaultPlayMode = "Random";

        // A fresh Load of the same file sees the values, so each setter writes the file.
        var again = AppSettings.Load(temp.File("settings.json"));
        Assert.Equal(64, again.TextSize);
        Assert.Equal(0xFF112233u, again.KaraokeColor);
        Assert.Equal("Random", again.DefaultPlayMode);
    }

    [Fact]
    public void BrokenFileAndUnknownValuesReadAsDefaults()
    {
        using var temp = new TempFolder();
        // The file holds a truncated array instead of an object. Load still succeeds and gives
        // defaults, such as text size 50.
        File.WriteAllText(temp.File("settings.json"), "[1, 2");
        var settings = AppSettings.Load(temp.File("settings.json"));
        Assert.Equal(50, settings.TextSize);

        // An unsupported language is ignored: setting "fr" leaves "es" stored under
        // DefaultLanguage, and "de" written straight into the key still reads as "es".
        settings.Language = "fr";
        Assert.Equal("es", settings.GetString("DefaultLanguage", ""));
        settings.SetString("DefaultLanguage", "de");
        Assert.Equal("es", settings.Language);
        // Text size is clamped, so 500 reads as 150. An unknown StanzaMode reads as adapted
        // stanzas.
        settings.TextSize = 500;
        Assert.Equal(150, settings.TextSize);
        settings.SetString("StanzaMode", "whatever");
        Assert.True(settings.AdaptedStanzas);
    }

    [Fact]
    public void ColoursAndListsAreKeptPerLanguage()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("es");
        settings.TextColor = 0xFF010203;
        settings.FavoritesCsv = "1,2";
        // Switching to en shows en's own values (white text, no favourites) while es keeps its
        // own. The pt key ptNewFavoritesCSV shows the language prefix.
        settings.Language = "en";
        Assert.Equal(0xFFFFFFFFu, settings.TextColor);
        Assert.Equal("", settings.FavoritesCsv);

        settings.Language = "pt";
        settings.FavoritesCsv = "7";
        Assert.Equal("7", settings.GetString("ptNewFavoritesCSV", ""));
        settings.Language = "es";
        Assert.Equal(0xFF010203u, settings.TextColor);
    }

    [Fact]
    public void SignedColourValuesReadAsTheSameBits()
    {
        using var temp = new TempFolder();
        // Colours may be stored as signed strings or unsigned numbers: "-256" has the same 32 bits
        // as 0xFFFFFF00. The unparsable "red" reads as 0xFFFFFF00.
        File.WriteAllText(temp.File("settings.json"),
            """{ "esDefaultTextColor": "-256", "esDefaultBorderColor": 4278190335, "esDefaultKareokeColor": "red" }""");
        var settings = AppSettings.Load(temp.File("settings.json"));
        Assert.Equal(0xFFFFFF00u, settings.TextColor);
        Assert.Equal(0xFF0000FFu, settings.BorderColor);
        Assert.Equal(0xFFFFFF00u, settings.KaraokeColor);
    }

    [Fact]
    public void QualityFollowsTheTypeLanguageAndDonation()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("es");
        // In es, a non-donor reads MQ for sung audio and HQ for notes and alternates, whatever was
        // saved. Once a donor, the saved HQ and EHD are read back.
        settings.SetQuality(Globals.Cantado, "HQ");
        settings.SetQuality(Globals.Notas, "EHD");
        settings.SetQuality(Globals.Alternativos, "EHD");
        Assert.Equal("MQ", settings.GetQuality(Globals.Cantado));
        Assert.Equal("HQ", settings.GetQuality(Globals.Notas));
        Assert.Equal("HQ", settings.GetQuality(Globals.Alternativos));

        TempFolder.MakeDonor(settings);
        Assert.True(settings.IsDonor);
        Assert.Equal("HQ", settings.GetQuality(Globals.Cantado));
        Assert.Equal("EHD", settings.GetQuality(Globals.Notas));

        // In en, the saved LQ for Instrumental reads as HQ, and Instrumental is the default audio
        // type.
        settings.Language = "en";
        settings.SetQuality(Globals.Instrumental, "LQ");
        Assert.Equal("HQ", settings.GetQuality(Globals.Instrumental));
        Assert.Equal("Instrumental", settings.DefaultAudioType);
    }

    [Fact]
    public void DonorOnlyBackdropSettingsReadPlainForOthers()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        // Non-donors read veil 0 and colors off even after saving. For a donor, the saved 42 reads
        // as 40.
        settings.BackdropVeil = 42;
        settings.BackdropColors = true;
        Assert.Equal(0, settings.BackdropVeil);
        Assert.False(settings.BackdropColors);
        TempFolder.MakeDonor(settings);
        Assert.Equal(40, settings.BackdropVeil);
        Assert.True(settings.BackdropColors);
    }

    /// <summary>
    /// With no saved flag, fit depends on the size: the default and 70 give true, 200 gives false.
    /// A saved flag is used as given, whatever the size.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData(null, "70", true)]
    [InlineData(null, "200", false)]
    [InlineData("false", "50", false)]
    [InlineData("true", "200", true)]
    public void TextFitResolvesFromTheSavedFlagAndSize(string? fit, string? size, bool expected)
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        if (fit != null) settings.SetString("TextFit", fit);
        if (size != null) settings.SetString("DefaultTextSize", size);
        Assert.Equal(expected, settings.TextFit);
    }

    [Fact]
    public void EasyAndImmersivePresetsSetTheLook()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        settings.SetString("TextFit", "false");
        // Each preset sets colours, background type, size, reading mode and shadow together. The
        // immersive one also turns fit on, with size 70.
        settings.ApplyEasyMode();
        Assert.Equal((0xFF565353u, 0xFFFFFFFFu, "Color", 23, "Vertical", false),
            (settings.TextColor, settings.BackgroundColor, settings.DefaultBackgroundType, settings.TextSize,
             settings.DefaultReadMode, settings.ActiveTextShadow));

        settings.ApplyImmersiveMode();
        Assert.Equal((0xFFFFFFFFu, 0xFFFFFFFFu, "Image", 70, "Horizontal", true, true),
            (settings.TextColor, settings.BackgroundColor, settings.DefaultBackgroundType, settings.TextSize,
             settings.DefaultReadMode, settings.ActiveTextShadow, settings.TextFit));
    }

    [Fact]
    public void HimnarioTypeFallsBackWhereTheLanguageLacksIt()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("pt");
        // In pt, NotesImgs reads as MickeCastImgs while AlternateImgs is kept. In en,
        // AlternateImgs is replaced as well.
        settings.DefaultHimnarioType = "NotesImgs";
        Assert.Equal("MickeCastImgs", settings.DefaultHimnarioType);
        settings.DefaultHimnarioType = "AlternateImgs";
        Assert.Equal("AlternateImgs", settings.DefaultHimnarioType);
        settings.Language = "en";
        settings.DefaultHimnarioType = "AlternateImgs";
        Assert.Equal("MickeCastImgs", settings.DefaultHimnarioType);
    }
}
