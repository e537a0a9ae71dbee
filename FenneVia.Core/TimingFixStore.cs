using System.Text.Json;

namespace FenneVia.Core;

/// <summary>
/// One hymn's saved corrections: the words they were made for, the corrected time of each moved
/// word (by its 0-based index), and whether and when they were sent.
/// </summary>
public sealed class TimingFix
{
    public List<string> Words { get; set; } = new();
    public Dictionary<int, double> Moved { get; set; } = new();
    /// <summary>When the corrections were last sent, in Unix milliseconds; 0 when never.</summary>
    public long SentMs { get; set; }
    /// <summary>Changed since the last send.</summary>
    public bool Unsent { get; set; }
}

/// <summary>
/// The user's corrected word times, one JSON file in the data folder, by hymnal and hymn key.
/// Every change is written at once.
/// </summary>
public sealed class TimingFixStore
{
    public const string FileName = "timing_fixes.json";

    private readonly string _filePath;
    private Dictionary<string, Dictionary<string, TimingFix>>? _fixes;

    private TimingFixStore(string filePath) => _filePath = filePath;

    public static TimingFixStore InFolder(string dataDir) => new(Path.Combine(dataDir, FileName));

    /// <summary>A hymn's key in the store: its number, and the version after a slash when it is not the base.</summary>
    public static string HymnKey(string number, string version)
        => version.Length == 0 ? number : $"{number}/{version}";

    /// <summary>Read on first use; a missing or broken file reads as no corrections.</summary>
    private Dictionary<string, Dictionary<string, TimingFix>> Fixes
    {
        get
        {
            if (_fixes != null) return _fixes;
            try
            {
                _fixes = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, TimingFix>>>(File.ReadAllText(_filePath));
            }
            catch (Exception) { }
            return _fixes ??= new();
        }
    }

    public TimingFix? Get(string hymnal, string key)
        => Fixes.TryGetValue(hymnal, out var hymns) && hymns.TryGetValue(key, out var fix) ? fix : null;

    /// <summary>The shipped times with the saved corrections over them, when they were made for
    /// these words; otherwise the shipped times as they are.</summary>
    public List<double> Apply(string hymnal, string key, IReadOnlyList<string> words, IReadOnlyList<double> shipped)
    {
        var times = shipped.ToList();
        if (Get(hymnal, key) is { } fix && fix.Words.SequenceEqual(words))
            foreach (var (index, time) in fix.Moved)
                if (index < times.Count) times[index] = time;
        return times;
    }

    /// <summary>How many saved corrections are set aside because the hymn's words changed
    /// ("timing_set_aside").</summary>
    public int SetAsideCount(string hymnal, string key, IReadOnlyList<string> words)
        => Get(hymnal, key) is { } fix && !fix.Words.SequenceEqual(words) ? fix.Moved.Count : 0;

    /// <summary>Saves the words that differ from the shipped times as unsent corrections; with
    /// none left the hymn's entry goes.</summary>
    public void Save(string hymnal, string key, IReadOnlyList<string> words, IReadOnlyList<double> shipped, IReadOnlyList<double> times)
    {
        var moved = new Dictionary<int, double>();
        for (int i = 0; i < times.Count; i++)
            if (i >= shipped.Count || times[i] != shipped[i]) moved[i] = times[i];
        if (moved.Count == 0)
        {
            Remove(hymnal, key);
            return;
        }
        var fix = Get(hymnal, key) ?? new TimingFix();
        fix.Words = words.ToList();
        fix.Moved = moved;
        fix.Unsent = true;
        if (!Fixes.TryGetValue(hymnal, out var hymns)) Fixes[hymnal] = hymns = new();
        hymns[key] = fix;
        Write();
    }

    public void Remove(string hymnal, string key)
    {
        if (Fixes.TryGetValue(hymnal, out var hymns) && hymns.Remove(key)) Write();
    }

    /// <summary>Records a send that the server accepted.</summary>
    public void MarkSent(string hymnal, string key, long whenMs)
    {
        if (Get(hymnal, key) is not { } fix) return;
        fix.SentMs = whenMs;
        fix.Unsent = false;
        Write();
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(Fixes, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Why a word's new time was held back ("timing_held_*", "timing_no_room").</summary>
public enum TimingHold { None, AfterWord, BeforeWord, AtZero, NoRoom }

/// <summary>The time a word ends up with, and what held it, if anything.</summary>
public readonly record struct TimingMove(double Time, TimingHold Hold);

/// <summary>
/// The order word times must keep: each word after the one before it (the first after 0) and
/// before the one after it, by at least <see cref="Gap"/>, so the karaoke never runs backwards.
/// </summary>
public static class TimingRules
{
    public const double Gap = 0.01;

    /// <summary>The time the word at index can take when wanted there: the wanted time rounded to a
    /// hundredth, or the nearest time its neighbours leave it; when they leave it no other place it
    /// keeps its time.</summary>
    public static TimingMove Place(IReadOnlyList<double> times, int index, double wanted)
    {
        double low = index > 0 ? Math.Round(times[index - 1] + Gap, 2) : 0;
        double high = index < times.Count - 1 ? Math.Round(times[index + 1] - Gap, 2) : double.MaxValue;
        if (low >= high) return new TimingMove(times[index], TimingHold.NoRoom);
        var time = Math.Round(wanted, 2);
        if (time < low) return new TimingMove(low, index > 0 ? TimingHold.AfterWord : TimingHold.AtZero);
        if (time > high) return new TimingMove(high, TimingHold.BeforeWord);
        return new TimingMove(time, TimingHold.None);
    }
}
