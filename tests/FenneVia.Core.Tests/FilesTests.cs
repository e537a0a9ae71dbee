namespace FenneVia.Core.Tests;

public class FilesTests
{
    /// <summary>
    /// The base hymn has 2 slides and two notes pages. Version "2" has 3 slides of its own.
    /// </summary>
    private static Himno Hymn() => new()
    {
        NumeroHimno = "012", TituloHimno = "Doce", Slides = 2, NotesPages = ["012-1", "012-2"], Index = 11,
        Versions = [new HymnVersion { Version = "2", Slides = 3 }],
    };

    private static void Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
    }

    [Fact]
    public void AudioIsFiledByLanguageTypeVersionAndQuality()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("es");
        var files = new LocalFiles(settings);
        var hymn = Hymn();
        var folder = Path.Combine(temp.Path, "assets", "esCantado");

        // The path is assets/{language}{type}/{number}[_{version}][.lite].mp3. LQ adds ".lite".
        Assert.Equal(Path.Combine(folder, "012.mp3"), files.AudioPath(hymn, Globals.Cantado));
        settings.SetQuality(Globals.Cantado, "LQ");
        Assert.Equal(Path.Combine(folder, "012.lite.mp3"), files.AudioPath(hymn, Globals.Cantado));
        settings.SetHymnVersion("012", "2");
        Assert.Equal("2", files.VersionOf(hymn));
        Assert.Equal(Path.Combine(folder, "012_2.lite.mp3"), files.AudioPath(hymn, Globals.Cantado));
        // A version the hymn does not have falls back to the base hymn ("").
        settings.SetHymnVersion("012", "9");
        Assert.Equal("", files.VersionOf(hymn));
    }

    [Fact]
    public void StoredAudioFallsBackToAnotherQualityAndClearsALeftoverTemp()
    {
        using var temp = new TempFolder();
        var files = new LocalFiles(temp.Settings("es"));
        var hymn = Hymn();
        var folder = Path.Combine(temp.Path, "assets", "esCantado");
        // A leftover .temp file is not a stored file, and looking for stored audio deletes it.
        Touch(Path.Combine(folder, "012.mp3.temp"));

        Assert.Null(files.StoredAudioPath(hymn, Globals.Cantado));
        Assert.False(File.Exists(Path.Combine(folder, "012.mp3.temp")));
        Assert.False(files.IsDownloaded(hymn, Globals.Cantado));

        // Only the lite file exists, yet it is found although the chosen quality is the default.
        Touch(Path.Combine(folder, "012.lite.mp3"));
        Assert.Equal(Path.Combine(folder, "012.lite.mp3"), files.StoredAudioPath(hymn, Globals.Cantado));
        Assert.True(files.IsDownloaded(hymn, Globals.Cantado));
        files.Delete(hymn, Globals.Cantado);
        Assert.False(File.Exists(Path.Combine(folder, "012.lite.mp3")));
    }

    [Fact]
    public void PicturesCountOnlyWhenTheWholeSetIsThere()
    {
        using var temp = new TempFolder();
        var files = new LocalFiles(temp.Settings("es"));
        var hymn = Hymn();
        var slides = Path.Combine(temp.Path, "assets", "esAlternateImgs", "012");
        // One of two slides is not enough; ImagePaths stays empty until the whole set is present.
        Touch(Path.Combine(slides, "01.jpg"));

        Assert.Empty(files.ImagePaths(hymn, Globals.Alternativos));
        Touch(Path.Combine(slides, "02.jpg"));
        Assert.Equal([Path.Combine(slides, "01.jpg"), Path.Combine(slides, "02.jpg")], files.ImagePaths(hymn, Globals.Alternativos));
        Assert.True(files.IsDownloaded(hymn, Globals.Alternativos));
        // Version "2" needs its own set of 3 slides, so the base set does not count for it.
        Assert.False(files.IsDownloaded(hymn, Globals.Alternativos, "2"));
        Assert.Equal(["012-1", "012-2"], LocalFiles.ImageNames(hymn, Globals.Notas, ""));
        // Notes pages belong only to the base hymn, so a version has no notes names.
        Assert.Empty(LocalFiles.ImageNames(hymn, Globals.Notas, "2"));
        files.Delete(hymn, Globals.Alternativos);
        Assert.False(Directory.Exists(slides));
    }

    [Fact]
    public void ServerAddressesFollowLanguageQualityAndVersion()
    {
        var hymn = Hymn();
        var es = Globals.FileServer + "/TalrarexApi/AppsResources/HAP/es";
        // Server paths are
        // {FileServer}/TalrarexApi/AppsResources/HAP/{language}/{type}/{quality}/{file}, with HQ
        // when no quality is given. Portuguese sits under "new/".
        Assert.Equal(es + "/Cantado/HQ/012.mp3", ServerPaths.AudioStreamUrl("es", "Cantado", hymn, ""));
        Assert.Equal(es + "/Cantado/LQ/012_2.lite.mp3", ServerPaths.AudioStreamUrl("es", "Cantado", hymn, "2", "LQ"));
        Assert.StartsWith(Globals.FileServer + "/TalrarexApi/AppsResources/HAP/pt/new/", ServerPaths.AudioStreamUrl("pt", "Cantado", hymn, ""));
        // Version images sit in folder 012_2, numbered 01 to 03 from the version's 3 slides. Notes
        // use their page names.
        Assert.Equal([es + "/AlternateImgs/HQ/012_2/01.jpg", es + "/AlternateImgs/HQ/012_2/02.jpg", es + "/AlternateImgs/HQ/012_2/03.jpg"],
            ServerPaths.ImageUrls("es", "HQ", hymn, "AlternateImgs", "2"));
        Assert.Equal([es + "/NotesImgs/EHD/012-1.jpg", es + "/NotesImgs/EHD/012-2.jpg"], ServerPaths.ImageUrls("es", "EHD", hymn, "NotesImgs", ""));
        // A URL under /TalrarexApi/ moves to Globals.FileServer; any other URL is kept as is.
        Assert.Equal(Globals.FileServer + "/TalrarexApi/x.jpg", ServerPaths.ResolveRemote("https://old.example/TalrarexApi/x.jpg"));
        Assert.Equal("https://else.example/y.jpg", ServerPaths.ResolveRemote("https://else.example/y.jpg"));
    }

    [Fact]
    public void AudioTrackStreamsAtTheAllowedQualityUntilDownloaded()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("es");
        var files = new LocalFiles(settings);
        var hymn = Hymn();

        var track = AudioTrack.For(hymn, "es", Globals.Cantado, files);
        Assert.False(track.IsLocal);
        // A free user gets the MQ download URL, a donor the HQ stream URL, and a local file wins
        // once it exists.
        Assert.Equal(ServerPaths.AudioDownloadUrl("es", "Cantado", "MQ", hymn, ""), track.Source);
        Assert.Equal((11, "012", "Doce"), (track.Index, track.Identifier, track.Title));

        TempFolder.MakeDonor(settings);
        Assert.Equal(ServerPaths.AudioStreamUrl("es", "Cantado", hymn, ""), AudioTrack.For(hymn, "es", Globals.Cantado, files).Source);
        Touch(track.ExpectedLocalPath);
        Assert.Equal(track.ExpectedLocalPath, AudioTrack.For(hymn, "es", Globals.Cantado, files).Source);
    }

    [Fact]
    public async Task PortugueseStartSweepsTheOldEditionOnce()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("pt");
        // IsFirstTime false marks an existing install, whose NotesImgs default must become
        // AlternateImgs.
        settings.IsFirstTime = false;
        settings.SetString("ptDefaultHimnoType", "NotesImgs");
        var old = Path.Combine(temp.Path, "assets", "ptCantado");
        Touch(Path.Combine(old, "001.mp3"));
        Touch(Path.Combine(temp.Path, "assets", "esCantado", "001.mp3"));

        await PortugueseEdition.OnAppStart(settings, temp.Path);

        // Both the old Portuguese folder and its Doomed-suffixed rename are gone, and Spanish
        // files are untouched.
        Assert.False(Directory.Exists(old));
        Assert.False(Directory.Exists(old + PortugueseEdition.Doomed));
        Assert.True(File.Exists(Path.Combine(temp.Path, "assets", "esCantado", "001.mp3")));
        Assert.Equal("AlternateImgs", settings.DefaultHimnarioType);
        Assert.True(PortugueseEdition.OwesNotice(settings));
        PortugueseEdition.MarkNoticeShown(settings);
        Assert.False(PortugueseEdition.OwesNotice(settings));

        // A second start sweeps nothing; files added after the first sweep stay.
        Touch(Path.Combine(old, "002.mp3"));
        await PortugueseEdition.OnAppStart(settings, temp.Path);
        Assert.True(File.Exists(Path.Combine(old, "002.mp3")));
    }

    [Fact]
    public async Task AFreshInstallHasNothingToSweepAndNoNotice()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings("pt");
        var folder = Path.Combine(temp.Path, "assets", "ptCantado");
        // Unlike the previous test, IsFirstTime is not cleared, so the folder survives and no
        // notice is owed.
        Touch(Path.Combine(folder, "001.mp3"));

        await PortugueseEdition.OnAppStart(settings, temp.Path);

        Assert.True(Directory.Exists(folder));
        Assert.False(PortugueseEdition.OwesNotice(settings));
    }
}
