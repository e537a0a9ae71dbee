namespace FenneVia.Core;

/// <summary>
/// On-disk layout and downloaded-state checks for hymn assets.
/// </summary>
public sealed class LocalFiles
{
    public const string DownloadDir = "assets";

    private readonly AppSettings _settings;
    public string Language => _settings.Language;

    public LocalFiles(AppSettings settings) => _settings = settings;

    /// <summary>The audio file extension. Only Spanish LQ uses <c>.lite.mp3</c>;
    /// every other language/quality uses plain <c>.mp3</c>.</summary>
    public static string AudioExtension(string language, string quality) =>
        (language == "es" && quality == "LQ") ? ".lite.mp3" : ".mp3";

    /// <summary>
    /// For language "es" and type "Cantado", the folder is named "esCantado" under the type's
    /// storage root and assets.
    /// </summary>
    public string TypeFolder(string type) => Path.Combine(_settings.GetStorageRoot(type), DownloadDir, Language + type);

    public string AudioPath(Himno him, string audioType)
    {
        string quality = _settings.GetQuality(audioType);
        string ext = AudioExtension(Language, quality);
        return Path.Combine(TypeFolder(audioType), him.FullNumero + ext);
    }

    /// <summary>Quality a player streams for this audio type.</summary>
    public string StreamQuality(string audioType) =>
        Donor.StreamAudioQuality(audioType, Language, _settings.IsDonor);

    /// <summary>The recording in the configured quality, else an already-downloaded
    /// HQ or LQ recording, else null.</summary>
    public string? StoredAudioPath(Himno him, string audioType)
    {
        string preferred = AudioPath(him, audioType);
        // Only the preferred path clears a partial download. The fallbacks below use File.Exists,
        // so partial files of other qualities stay.
        if (CheckFile(preferred)) return preferred;

        // HQ is tried before LQ. Outside Spanish both qualities resolve to the same plain .mp3
        // path.
        foreach (var quality in new[] { "HQ", "LQ" })
        {
            string stored = Path.Combine(TypeFolder(audioType), him.FullNumero + AudioExtension(Language, quality));
            if (File.Exists(stored)) return stored;
        }
        return null;
    }

    // A missing file also clears a leftover partial download beside it.
    private static bool CheckFile(string path)
    {
        if (File.Exists(path)) return true;
        // A failed delete is ignored and the file still reports missing.
        try { string t = path + ".temp"; if (File.Exists(t)) File.Delete(t); } catch (Exception) { }
        return false;
    }

    public string ImageFolder(Himno him, string type) => Path.Combine(TypeFolder(type), him.FullNumero);

    /// <summary>The ordered image list for a still-photo type, or empty when any
    /// expected file is missing.</summary>
    public List<string> ImagePaths(Himno him, string type)
    {
        string dir = ImageFolder(him, type);
        var names = ImageNames(him, type);
        var found = new List<string>();
        foreach (var name in names)
        {
            string p = Path.Combine(dir, name + ".jpg");
            // One missing file empties the whole list, so a partial set counts as not downloaded.
            if (!CheckFile(p)) return new List<string>();
            found.Add(p);
        }
        return found;
    }

    /// <summary>The file base names each photo type expects. Alternate slides are
    /// 1..Slides; notes pages are the hymn's listed pages.</summary>
    public static List<string> ImageNames(Himno him, string type)
    {
        var names = new List<string>();
        if (type == "AlternateImgs")
        {
            // Slide 1 becomes "01", the same two-digit form ServerPaths.SlideUrl requests.
            for (int i = 1; i <= him.Slides; i++) names.Add(i.ToString("00"));
        }
        else if (type == "NotesImgs")
        {
            names.AddRange(him.NotesPages);
        }
        return names;
    }

    /// <summary>
    /// Image types need at least one expected name, so a hymn with no slides or pages never counts
    /// as downloaded.
    /// </summary>
    public bool IsDownloaded(Himno him, string type) => type switch
    {
        "Cantado" or "Instrumental" => StoredAudioPath(him, type) != null,
        "AlternateImgs" or "NotesImgs" => ImageNames(him, type) is { Count: > 0 } names
                                          && ImagePaths(him, type).Count == names.Count,
        _ => false,
    };

    public void Delete(Himno him, string type)
    {
        // Any I/O error stops the remaining deletions without reporting.
        try
        {
            switch (type)
            {
                case "Cantado":
                case "Instrumental":
                    // Every quality variant is removed. Outside Spanish all three resolve to one
                    // path, so later checks find nothing.
                    foreach (var quality in new[] { "LQ", "MQ", "HQ" })
                    {
                        string legacy = Path.Combine(TypeFolder(type), him.FullNumero + AudioExtension(Language, quality));
                        if (File.Exists(legacy)) File.Delete(legacy);
                    }
                    break;
                case "AlternateImgs":
                case "NotesImgs":
                    string folder = ImageFolder(him, type);
                    if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                    break;
            }
        }
        catch (Exception) { }
    }

    /// <summary>Where the visor background cache lives; it is language-agnostic,
    /// so it does not live under a type folder.</summary>
    public string ViewerBackgroundsFolder =>
        Path.Combine(_settings.GetStorageRoot("Cantado"), DownloadDir, "FondosVisor");

    /// <summary>
    /// App backgrounds share the Cantado storage root with the viewer backgrounds.
    /// </summary>
    public string AppBackgroundsFolder =>
        Path.Combine(_settings.GetStorageRoot("Cantado"), DownloadDir, "FondosApp");

    /// <summary>The cache a background preview reads from and is downloaded into:
    /// FondosApp for the app backgrounds, FondosVisor otherwise.</summary>
    public string BackgroundsFolder(string fondoType) =>
        fondoType == "FondosApp" ? AppBackgroundsFolder : ViewerBackgroundsFolder;
}
