namespace FenneVia.Core;

/// <summary>
/// The user's corrected word times, one JSON file in the data folder.
/// </summary>
public sealed class TimingFixStore
{
    public const string FileName = "timing_fixes.json";

    private readonly string _filePath;

    private TimingFixStore(string filePath) => _filePath = filePath;

    public static TimingFixStore InFolder(string dataDir) => new(Path.Combine(dataDir, FileName));

    /// <summary>A hymn's key in the store: its number, and the version after a slash when it is not the base.</summary>
    public static string HymnKey(string number, string version)
        => version.Length == 0 ? number : $"{number}/{version}";
}
