namespace FenneVia.Core.Tests;

public class DownloadTests
{
    /// <summary>
    /// Report may be called from whichever thread the download runs on, so the list is locked.
    /// </summary>
    private sealed class Collect : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task DownloadPutsTheFileInPlaceAndReportsProgress()
    {
        using var temp = new TempFolder();
        // 200,000 bytes, so at least one reported fraction lies strictly between 0 and 1.
        var bytes = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        using var server = new TestServer((path, _) => path == "/a.mp3" ? (200, bytes) : (404, []));
        var target = Path.Combine(temp.Path, "sub", "a.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing file must be replaced, and its ".temp" sibling must not remain afterwards.
        File.WriteAllText(target, "old");
        var progress = new Collect();

        await DownloadService.DownloadFileAsync(server.Url + "/a.mp3", target, progress);

        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".temp"));
        Assert.Contains(1.0, progress.Values);
        Assert.Contains(progress.Values, v => v > 0 && v < 1);
    }

    [Fact]
    public async Task AFailedDownloadLeavesNothingBehind()
    {
        using var temp = new TempFolder();
        using var server = new TestServer((_, _) => (404, "missing"u8.ToArray()));
        var target = Path.Combine(temp.Path, "b.mp3");

        // A 404 throws HttpRequestException, and neither the target nor its ".temp" file is left
        // behind.
        await Assert.ThrowsAsync<HttpRequestException>(() => DownloadService.DownloadFileAsync(server.Url + "/b.mp3", target));

        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".temp"));
    }

    [Fact]
    public void ItemsListBaseHymnsFirstThenVersionsButNotForNotes()
    {
        var one = new Himno { NumeroHimno = "1", TituloHimno = "Uno", Versions = [new HymnVersion { Version = "2" }] };
        var two = new Himno { NumeroHimno = "2", TituloHimno = "Dos" };

        var items = DownloadItem.For([one, two], Globals.Cantado);

        // Base hymns come first in the given order, then each version as number_version. Its full
        // title adds the version in parentheses.
        Assert.Equal(["1", "2", "1_2"], items.Select(i => i.FileName));
        Assert.Equal("1 | Uno (2)", items[2].FullTitle);
        // Notes have no version items.
        Assert.Equal(2, DownloadItem.For([one, two], Globals.Notas).Count);
    }

    [Fact]
    public void FondosParseReadsWrappedListsAndDropsNamelessItems()
    {
        var fondos = FondosApi.Parse("""
            {"data": [
              {"idFondo": "7", "parentUrl": "https://old.example/TalrarexApi/AppsResources/f/", "imgHQ": "hq.jpg",
               "imgLQ": "lq.jpg", "nameToSave": "sea.jpg", "scaleType": "center"},
              {"idFondo": 8, "nameToSave": "hill.jpg", "scaleType": "NULL"},
              {"idFondo": 9}
            ]}
            """);

        // idFondo is read from a string or a number, and an item without nameToSave is dropped.
        Assert.Equal([7, 8], fondos.Select(f => f.IdFondo));
        // A scaleType of "center" prefixes the saved name, while "NULL" counts as none.
        Assert.Equal("center-sea.jpg", fondos[0].SavedFileName);
        Assert.Equal("hill.jpg", fondos[1].SavedFileName);
        // The old host is swapped for Globals.FileServer and the path is kept. HQ takes imgHQ and
        // MQ takes imgLQ.
        Assert.Equal(Globals.FileServer + "/TalrarexApi/AppsResources/f/hq.jpg", fondos[0].RemoteUrl("HQ"));
        Assert.EndsWith("/lq.jpg", fondos[0].RemoteUrl("MQ"));
        // A bare array is read too. A wrapper without "data" or text that is not JSON gives an
        // empty list, not an exception.
        Assert.Single(FondosApi.Parse("""[{"nameToSave": "a"}]"""));
        Assert.Empty(FondosApi.Parse("""{"other": []}"""));
        Assert.Empty(FondosApi.Parse("not json"));
    }
}
