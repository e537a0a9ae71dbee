/*
 * Exercises the hymn repository against the sample hymns in the test output's Assets folder, and
 * the code built on it: saved timing corrections, the favourites CSV, the stage layout that splits
 * long stanzas, user lists, correction specs, share text, sending corrections and the rules for
 * dragging a word's time. Most tests open a fresh TempFolder, so settings and correction files do
 * not leak from one test to another. The Open helper gives the repository settings.HymnVersionOf
 * and a TimingFixStore in that same folder. A version change in settings or a saved fix is
 * therefore seen by the next repository call.
 */
namespace FenneVia.Core.Tests;

/// <summary>The repository and what stands on it, over the sample hymns the desktop ships.</summary>
public class HymnTests
{
    /// <summary>
    /// Every count, title and word index asserted below depends on the sample hymns in this folder
    /// beside the test binaries.
    /// </summary>
    public static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");

    /// <summary>
    /// The settings and the fix store are returned with the repository because tests change the
    /// chosen version through settings and save fixes through the store. The repository sees both,
    /// because it takes HymnVersionOf as a delegate rather than a fixed version.
    /// </summary>
    private static (HymnRepository Repo, AppSettings Settings, TimingFixStore Fixes) Open(TempFolder temp, string language = "es")
    {
        var settings = temp.Settings(language);
        var fixes = TimingFixStore.InFolder(temp.Path);
        return (new HymnRepository(Assets, language, settings.HymnVersionOf, fixes), settings, fixes);
    }

    [Fact]
    public void RepositoryListsFindsAndLoadsTheChosenVersion()
    {
        using var temp = new TempFolder();
        var (repo, settings, _) = Open(temp);

        // The sample set holds three hymns. Find takes the hymn number, while Index is zero-based:
        // hymn 2 is at index 1, so Find(Index + 2) is Find(3), the same object as Himnos[2].
        Assert.Equal(3, repo.Count);
        var entry = repo.Find(2)!;
        Assert.Equal((1, "2. Luz de la mañana"), (entry.Index, entry.Titulo));
        Assert.Same(repo.Find(entry.Index + 2), repo.Himnos[2]);
        Assert.Null(repo.Find(99));

        // LoadFull returns a new object with the stanzas filled in, and the list entry stays
        // without stanzas. Text and times must therefore come from the loaded copy.
        var full = repo.LoadFull(entry);
        Assert.NotSame(entry, full);
        Assert.Empty(entry.Estrofas);
        Assert.Equal(2, full.Estrofas.Count);
        Assert.True(repo.HasTextTimes(full));
        Assert.Equal(6.0, repo.GetTimesText(full)[0]);

        // Storing the next version after the default under "002" makes the following LoadFull
        // return that version, whose first word starts at 8.0 s instead of 6.0 s. NextVersion("2")
        // returning "" shows the cycle going back to the default.
        settings.SetHymnVersion("002", entry.NextVersion(""));
        var version = repo.LoadFull(entry);
        var times = repo.GetTimesText(version);
        Assert.Equal(8.0, times[0]);
        // IsConsistent ties the chosen version's text to its times, so a time list that does not
        // match the word count would fail here.
        Assert.True(new KaraokeEngine(version.Titulo, version.Estrofas, times).IsConsistent);
        Assert.Equal("", entry.NextVersion("2"));
        Assert.Equal("12", repo.Find(1)!.Old);
    }

    [Fact]
    public void EveryShippedHymnHasOneTimePerWord()
    {
        using var temp = new TempFolder();
        // The same temp folder is reused for each language; Open only switches the stored language
        // before building a repository.
        foreach (var language in Globals.Languages)
        {
            var (repo, settings, _) = Open(temp, language);
            foreach (var entry in repo.Himnos)
                foreach (var version in entry.Versions.Select(v => v.Version).Prepend(""))
                {
                    // Setting the stored version before each LoadFull is what makes the repository
                    // load it. The prepended empty version covers the default text, and the
                    // message names language, number and version so that a failing hymn can be
                    // found.
                    settings.SetHymnVersion(entry.NumeroHimno, version);
                    var full = repo.LoadFull(entry);
                    Assert.True(HymnTimings.Fits(HymnTimings.WordsOf(full.Estrofas), repo.GetTimesText(full)), $"{language} {entry.NumeroHimno} {version}");
                }
        }
    }

    [Fact]
    public void SavedCorrectionsApplyOnlyToTheWordsTheyWereMadeFor()
    {
        using var temp = new TempFolder();
        var (repo, _, fixes) = Open(temp);
        var hymn = repo.LoadFull(repo.Find(3)!);
        var words = HymnTimings.WordsOf(hymn.Estrofas);
        var shipped = repo.GetTimesText(hymn);
        var moved = shipped.ToList();
        // The third word is moved a quarter second later, so the correction differs from the
        // shipped times.
        moved[2] += 0.25;

        // Save records the words and shipped times the correction was made against. GetTimesText
        // then gives the corrected times by default and the shipped ones with corrected: false.
        fixes.Save("es", "003", words, shipped, moved);
        Assert.Equal(moved, repo.GetTimesText(hymn));
        Assert.Equal(shipped, repo.GetTimesText(hymn, corrected: false));

        // A second store over the same folder sees the saved fix, so corrections are kept on disk.
        // A new fix starts unsent until MarkSent records the send time in milliseconds.
        var reopened = TimingFixStore.InFolder(temp.Path);
        Assert.True(reopened.Get("es", "003")!.Unsent);
        reopened.MarkSent("es", "003", 1234);
        Assert.Equal((1234L, false), (reopened.Get("es", "003")!.SentMs, reopened.Get("es", "003")!.Unsent));

        // Adding one word changes the word list, so Apply falls back to the shipped times and
        // SetAsideCount reports the one fix that no longer matches. Fixes are kept per hymnal, so
        // "en" has none for "003".
        var changedWords = words.Append("más").ToList();
        Assert.Equal(shipped, reopened.Apply("es", "003", changedWords, shipped));
        Assert.Equal(1, reopened.SetAsideCount("es", "003", changedWords));
        Assert.Null(reopened.Get("en", "003"));

        // Saving times equal to the shipped ones removes the entry rather than storing a
        // correction that changes nothing.
        reopened.Save("es", "003", words, shipped, shipped);
        Assert.Null(reopened.Get("es", "003"));
    }

    [Fact]
    public void AMissingOrBrokenHymnFileThrows()
    {
        using var temp = new TempFolder();
        // A minimal hymnal is written by hand: a title list with two hymns, a truncated JSON file
        // for hymn 1 and no file for hymn 2. The version lookup always gives the default "".
        Directory.CreateDirectory(temp.File("es/himnos"));
        File.WriteAllText(temp.File("es/HimnosTitulosFull.json"), """[{"NumeroHimno": "1", "TituloHimno": "A"}, {"NumeroHimno": "2", "TituloHimno": "B"}]""");
        File.WriteAllText(temp.File("es/himnos/1.json"), """{"": {"Estrofas": ["a b""");
        var repo = new HymnRepository(temp.Path, "es", _ => "", TimingFixStore.InFolder(temp.Path));

        // A broken file surfaces as a JsonException, and ThrowsAny accepts its subclasses. A
        // missing file surfaces as FileNotFoundException.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => repo.LoadFull(repo.Find(1)!));
        Assert.Throws<FileNotFoundException>(() => repo.LoadFull(repo.Find(2)!));
    }

    [Fact]
    public void FavouritesCsvTogglesTheNumber()
    {
        var hymn = new Himno { NumeroHimno = "012" };
        // Toggling adds the number when it is absent ("003" becomes "003,012") and removes it when
        // present, and added reports which. CsvContains matches whole entries, so "0123" does not
        // contain "012".
        var csv = HymnRepository.CsvToggle("003", hymn, out bool added);
        Assert.True(added);
        Assert.Equal("003,012", csv);
        Assert.True(HymnRepository.CsvContains(csv, hymn));
        Assert.False(HymnRepository.CsvContains("0123", hymn));
        Assert.Equal("003", HymnRepository.CsvToggle(csv, hymn, out added));
        Assert.False(added);
        // Toggling on an empty string gives the number alone, with no stray comma.
        Assert.Equal("012", HymnRepository.CsvToggle("", hymn, out _));
    }

    [Fact]
    public void AdaptedLayoutSplitsLongStanzasAndKeepsTheWordPlaces()
    {
        using var temp = new TempFolder();
        var (repo, _, _) = Open(temp);
        var hymn = repo.LoadFull(repo.Find(2)!);
        var engine = new KaraokeEngine(hymn.Titulo, hymn.Estrofas, repo.GetTimesText(hymn));
        // The second argument selects the adapted layout. The normal layout has one unit per
        // stanza, while the adapted one cuts hymn 2's first stanza into two screens, so three
        // units cover two stanzas.
        var normal = new StageLayout(hymn.Estrofas, false);
        var adapted = new StageLayout(hymn.Estrofas, true);

        Assert.Equal(2, normal.Count);
        Assert.Equal(["Cuando la luz de la mañana\nvuelve a brillar sobre el campo,", "alzo mi voz en gratitud.", hymn.Estrofas[1]], adapted.Texts);
        // StanzaOf maps a unit to its stanza and FirstUnitOf maps a stanza to its first unit:
        // adapted stanza 1 starts at unit 2. For -1, both give -1.
        Assert.Equal([0, 0, 1], Enumerable.Range(0, 3).Select(adapted.StanzaOf));
        Assert.Equal(-1, adapted.StanzaOf(-1));
        Assert.Equal(2, adapted.FirstUnitOf(1));
        Assert.Equal(-1, adapted.FirstUnitOf(-1));

        // word 12 is "alzo": the first word of the second screen
        Assert.Equal(new WordSpan(0, 4), adapted.SpanOf(1, 12));
        // SpanOf gives the word's character start and length within a unit's text, or null when
        // the unit lacks the word. In the normal stanza, "alzo" starts at 60: the first screen's
        // two lines are 26 + 1 + 32 = 59 characters, plus one separating character.
        Assert.Null(adapted.SpanOf(0, 12));
        Assert.Equal(new WordSpan(60, 4), normal.SpanOf(0, 12));

        // UnitAt picks the unit showing the word sung at a time. At TimeOfWord(12), the adapted
        // layout is already on its second screen while the normal one still shows stanza 0. Word
        // 20 falls in the second stanza, which is adapted unit 2.
        Assert.Equal(0, adapted.UnitAt(engine, 0));
        Assert.Equal(1, adapted.UnitAt(engine, engine.TimeOfWord(12)));
        Assert.Equal(0, normal.UnitAt(engine, engine.TimeOfWord(12)));
        Assert.Equal(2, adapted.UnitAt(engine, engine.TimeOfWord(20)));

        // PlaceIn carries a position into the other layout, given the unit and the sung word. From
        // normal stanza 0, word 12 goes to adapted unit 1, no word (-1) goes to unit 0 and stanza
        // 1 goes to unit 2. Adapted unit 1 maps back to stanza 0, and unit -1 stays -1.
        Assert.Equal(1, normal.PlaceIn(adapted, 0, 12));
        Assert.Equal(0, normal.PlaceIn(adapted, 0, -1));
        Assert.Equal(2, normal.PlaceIn(adapted, 1, 3));
        Assert.Equal(0, adapted.PlaceIn(normal, 1, 12));
        Assert.Equal(-1, adapted.PlaceIn(normal, -1, 12));
    }

    [Fact]
    public void UserListsFollowTheNameRulesAndSurviveAReload()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        var lists = new UserListsStore(settings);

        // Create returns an error key, or null on success. Names are trimmed before the checks, so
        // a blank name counts as empty, and duplicates are found ignoring case, so "domingo"
        // clashes with " Domingo ".
        Assert.Equal("user_lists_name_empty", lists.Create("   "));
        Assert.Equal("user_lists_name_too_long", lists.Create(new string('x', UserListsStore.MaxNameLength + 1)));
        Assert.Null(lists.Create(" Domingo "));
        Assert.Equal("user_lists_name_duplicate", lists.Create("domingo"));
        // Adding the same number twice and adding to a list that does not exist are both
        // tolerated. After the reload only Domingo exists, and a single Remove leaves 012 in no
        // list.
        lists.Add("Domingo", "012");
        lists.Add("Domingo", "012");
        lists.Add("Nowhere", "013");
        Assert.True(lists.IsInAnyListBesidesFavorites("012"));
        Assert.False(lists.IsInAnyListBesidesFavorites("013"));

        // A new store over freshly loaded settings sees the lists, so changes are written to
        // settings.json as they are made.
        var reloaded = new UserListsStore(AppSettings.Load(temp.File("settings.json")));
        Assert.Equal(["Domingo"], reloaded.Names);
        Assert.True(reloaded.Contains("Domingo", "012"));
        reloaded.Remove("Domingo", "012");
        Assert.False(reloaded.IsInAnyListBesidesFavorites("012"));

        // Unparsable stored lists yield no lists rather than an exception.
        settings.UserListsJson = "{broken";
        Assert.Empty(new UserListsStore(settings).Names);
    }

    [Fact]
    public void SpecForTakesTheShippedTimesTheStartWordAndTheAllowedAudio()
    {
        using var temp = new TempFolder();
        var (repo, settings, fixes) = Open(temp);
        var files = new LocalFiles(settings);
        var hymn = repo.LoadFull(repo.Find(1)!);
        var shipped = repo.GetTimesText(hymn);
        var words = HymnTimings.WordsOf(hymn.Estrofas);
        // A fix moving every word a second later is saved first, so the spec can be shown to carry
        // the shipped times and not the corrected ones.
        fixes.Save("es", "001", words, shipped, shipped.Select(t => t + 1).ToList());

        // The start word comes from HymnTimings.FirstWordOfStanza for stanza 1, which for hymn 1
        // is the Coro: label.
        var spec = TimingCorrections.SpecFor(repo, files, settings, hymn, HymnTimings.FirstWordOfStanza(hymn.Estrofas, 1));

        Assert.True(spec.Fits);
        Assert.Equal(shipped, spec.ShippedWords);
        Assert.Equal("Coro:", spec.Words[spec.StartWord]);
        Assert.Equal(("es", "001", "", Globals.AppType), (spec.Hymnal, spec.HymnKey, spec.Version, spec.AppType));
        // With no local file, the spec has the remote address for sung audio at MQ and an empty
        // fallback. Once a file exists at the path LocalFiles gives, that path becomes the
        // fallback.
        Assert.Equal(ServerPaths.AudioDownloadUrl("es", "Cantado", "MQ", hymn, ""), spec.AudioRemote);
        Assert.Equal("", spec.AudioFallback);
        Assert.Equal(0, TimingCorrections.SpecFor(repo, files, settings, hymn, 0).StartWord);

        var local = files.AudioPath(hymn, "Cantado");
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.WriteAllText(local, "x");
        Assert.Equal(local, TimingCorrections.SpecFor(repo, files, settings, hymn, 1).AudioFallback);
    }
}

[Collection("strings")]
public class HymnShareTests
{
    [Fact]
    public void ShareTextHoldsTheHeadingStanzasAndLink()
    {
        var hymn = new Himno { NumeroHimno = "012", TituloHimno = "Doce", Estrofas = ["uno", "dos"] };
        // The share text joins a heading with the unpadded number ("012" becomes 12) and the
        // title, then the stanzas and the language's link, separated by blank lines.
        Assert.Equal("https://hymnal.example/en/012", HymnShare.Url("en", "012"));
        Assert.Equal("Himno 12, Doce, del FenneVia\n\nuno\n\ndos\n\nhttps://hymnal.example/es/012", HymnShare.Text(hymn, "es"));
    }
}

/// <summary>
/// Each test points HIMNARIO_API_URL at its own server, so the api collection keeps them from
/// overlapping.
/// </summary>
[Collection("api")]
public class TimingSendTests
{
    private static readonly TimingCorrectionSpec Spec = new()
    {
        Hymnal = "es", Number = "003", Stanzas = ["a b"], ShippedWords = [1, 2],
    };

    [Fact]
    public async Task SendPostsTheCorrectionsAndReadsTheAnswer()
    {
        // SendAsync reads status and id from the JSON answer into a TimingSendAnswer.
        using var server = TestServer.Text((_, _) => (200, """{"status":"ok","id":41}"""));
        Environment.SetEnvironmentVariable("HIMNARIO_API_URL", server.Url);

        // Passing times sends kind=corrections with the times as a JSON array. The desktop id,
        // number, comment and hymnal go in the form body, which the server URL-decodes before
        // recording it.
        var answer = await TimingCorrections.SendAsync(Spec, "desk-1", [1, 2.5], "tarde");

        Assert.Equal(new TimingSendAnswer("ok", 41), answer);
        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/methods/?method=sendTimingCorrections", path);
        foreach (var field in new[] { "desktopId=desk-1", "number=003", "kind=corrections", "words=[1,2.5]", "comment=tarde", "hymnal=es" })
            Assert.Contains(field, body);
    }

    [Fact]
    public async Task MarkingAsRightWithNoServerIsOffline()
    {
        // The server is disposed before the call, so the connection is refused; SendAsync reports
        // this as offline rather than throwing.
        var server = TestServer.Text((_, _) => (200, "{}"));
        Environment.SetEnvironmentVariable("HIMNARIO_API_URL", server.Url);
        server.Dispose();

        Assert.Equal("offline", (await TimingCorrections.SendAsync(Spec, "desk-1", null, "")).Status);
    }

    [Fact]
    public async Task AnUnreadableAnswerIsAnError()
    {
        using var server = TestServer.Text((_, _) => (500, "<html>"));
        Environment.SetEnvironmentVariable("HIMNARIO_API_URL", server.Url);

        // A 500 status with a non-JSON body gives status error. With no times, the request is
        // still sent, as kind=checked.
        Assert.Equal("error", (await TimingCorrections.SendAsync(Spec, "desk-1", null, "")).Status);
        Assert.Contains("kind=checked", server.Requests[0].Body);
    }
}

public class TimingRulesTests
{
    /// <summary>
    /// Words 1 and 2 are only 0.02 s apart. The cases below keep a moved word 0.01 s from each
    /// neighbour.
    /// </summary>
    private static readonly double[] Times = [1.0, 2.0, 2.02, 3.0];

    /// <summary>
    /// 1.0 + 0.25 + 0.05 = 1.3 lies between zero and word 1 at 2.0, so word 0 takes that time
    /// unchanged.
    /// </summary>
    [Fact]
    public void AWordMovesFreelyBetweenItsNeighbours() =>
        Assert.Equal(new TimingMove(1.3, TimingHold.None), TimingRules.Place(Times, 0, 1.0 + 0.25 + 0.05));

    /// <summary>
    /// Below zero clamps to 0 (AtZero). Before the previous word gives that word's time plus 0.01
    /// (AfterWord), and past the next word gives its time minus 0.01 (BeforeWord). Word 3 moved to
    /// 1.0 is held after word 2 at 2.02, giving 2.03.
    /// </summary>
    [Theory]
    [InlineData(0, -0.25, 0.0, TimingHold.AtZero)]
    [InlineData(1, 0.5, 1.01, TimingHold.AfterWord)]
    [InlineData(2, 3.25, 2.99, TimingHold.BeforeWord)]
    [InlineData(3, 1.0, 2.03, TimingHold.AfterWord)]
    public void AWordIsHeldBackByWhatLiesBeyondIt(int index, double wanted, double time, TimingHold hold) =>
        Assert.Equal(new TimingMove(time, hold), TimingRules.Place(Times, index, wanted));

    [Fact]
    public void AWordWithNoRoomKeepsItsTime()
    {
        // Word 1's window runs from 1.0 + 0.01 to 1.02 - 0.01, both 1.01, so it keeps its time
        // with NoRoom. The last word has no next word and can go to 7.5.
        double[] tight = [1.0, 1.01, 1.02];
        Assert.Equal(new TimingMove(1.01, TimingHold.NoRoom), TimingRules.Place(tight, 1, 1.2));
        Assert.Equal(new TimingMove(7.5, TimingHold.None), TimingRules.Place(Times, 3, 7.5));
    }
}
