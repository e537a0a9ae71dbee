using System.Text.Json;

namespace FenneVia.Core;

/// <summary>The text of one version of a hymn: its stanzas and the time of each word in seconds.</summary>
public sealed class HymnText
{
    public List<string> Estrofas { get; set; } = new();
    public List<double> Tiempos { get; set; } = new();
}

/// <summary>
/// The hymns of one language: the list from {assetsRoot}/{language}/HimnosTitulosFull.json and each
/// hymn's own file, {assetsRoot}/{language}/himnos/{NumeroHimno}.json, which maps each version ("" for
/// the base) to its text and word times.
/// </summary>
public sealed class HymnRepository
{
    private readonly string _folder;
    private readonly string _hymnal;
    private readonly Func<Himno, string> _versionOf;
    private readonly TimingFixStore _fixes;

    public IReadOnlyList<Himno> Himnos { get; }
    public int Count => Himnos.Count;

    public HymnRepository(string assetsRoot, string language, Func<Himno, string> versionOf, TimingFixStore fixes)
    {
        _folder = Path.Combine(assetsRoot, language);
        _hymnal = PortugueseEdition.ListsScopeFor(language);
        _versionOf = versionOf;
        _fixes = fixes;
        var list = JsonSerializer.Deserialize<List<Himno>>(File.ReadAllText(Path.Combine(_folder, "HimnosTitulosFull.json"))) ?? new();
        for (int i = 0; i < list.Count; i++) list[i].Index = i;
        Himnos = list;
    }

    /// <summary>The hymn with that number, or null.</summary>
    public Himno? Find(int number) => Himnos.FirstOrDefault(h => h.Number == number);

    /// <summary>
    /// A copy of the entry with the stanzas of its chosen version. Throws when the hymn's file is
    /// missing or broken, or lacks that version.
    /// </summary>
    public Himno LoadFull(Himno entry) => new()
    {
        NumeroHimno = entry.NumeroHimno,
        TituloHimno = entry.TituloHimno,
        Old = entry.Old,
        Slides = entry.Slides,
        NotesPages = entry.NotesPages,
        Versions = entry.Versions,
        Index = entry.Index,
        Estrofas = TextOf(entry).Estrofas,
    };

    private HymnText TextOf(Himno h)
    {
        var versions = JsonSerializer.Deserialize<Dictionary<string, HymnText>>(
            File.ReadAllText(Path.Combine(_folder, "himnos", h.NumeroHimno + ".json")))!;
        return versions[_versionOf(h)];
    }

    public bool HasTextTimes(Himno h) => TextOf(h).Tiempos.Count > 0;

    /// <summary>
    /// The word times in seconds of the hymn's chosen version. With <paramref name="corrected"/>, the
    /// user's saved corrections are applied when they were made for these words.
    /// </summary>
    public List<double> GetTimesText(Himno h, bool corrected = true)
    {
        var shipped = TextOf(h).Tiempos;
        return corrected
            ? _fixes.Apply(_hymnal, TimingFixStore.HymnKey(h.NumeroHimno, _versionOf(h)), HymnTimings.WordsOf(h.Estrofas), shipped)
            : shipped;
    }

    /// <summary>Whether the comma-separated favourites hold the hymn's number.</summary>
    public static bool CsvContains(string csv, Himno h) => csv.Split(',').Contains(h.NumeroHimno);

    /// <summary>Adds the hymn's number to the favourites, or takes it out when it is there.</summary>
    public static string CsvToggle(string csv, Himno h, out bool added)
    {
        var numbers = csv.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        added = !numbers.Remove(h.NumeroHimno);
        if (added) numbers.Add(h.NumeroHimno);
        return string.Join(",", numbers);
    }
}
