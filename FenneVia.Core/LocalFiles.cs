using System.Collections.Generic;
using System.IO;

namespace FenneVia.Core;

/// <summary>
/// Where a downloaded hymn lives and whether it is there.
/// Folder layout: assets/{lang}{Cantado|Instrumental|AlternateImgs|NotesImgs}.
/// </summary>
public sealed class LocalFiles(AppSettings settings)
{
    public const string DownloadDir = "assets";
    private readonly AppSettings _settings = settings;
    /// <summary>The content language downloads are filed and read back under.</summary>
    public string Language => _settings.Language;

    /// <summary>The version of the hymn the settings choose.</summary>
    public string VersionOf(Himno him) => _settings.HymnVersionOf(him);

    /// <summary>
    /// A null version falls back to the version the settings choose.
    /// </summary>
    private string FileName(Himno him, string? version) => him.FileName(version ?? VersionOf(him));

    /// <summary>
    /// Spanish low-quality audio is stored as .lite.mp3; everything else as .mp3.
    /// </summary>
    public static string AudioExtension(string language, string quality) => language == "es" && quality == "LQ" ? ".lite.mp3" : ".mp3";

    /// <summary>
    /// The storage root is chosen per type. For example, "es" and "Cantado" give
    /// &lt;root&gt;/assets/esCantado.
    /// </summary>
    public string TypeFolder(string type) => Path.Combine(_settings.GetStorageRoot(type), DownloadDir, Language + type);

    public string AudioPath(Himno him, string audioType, string? version = null)
        => Path.Combine(TypeFolder(audioType), FileName(him, version) + AudioExtension(Language, _settings.GetQuality(audioType)));

    /// <summary>The audio quality streamed for the given audio type.</summary>
    public string StreamQuality(string audioType) => Donor.StreamAudioQuality(audioType, Language, _settings.IsDonor);

    /// <summary>The stored audio file: the chosen quality first, then any other quality present;
    /// null when there is none.</summary>
    public string? StoredAudioPath(Himno him, string audioType, string? version = null)
    {
        var primary = AudioPath(him, audioType, version);
        // Only the chosen quality's leftover .temp is cleared here.
        if (CheckFile(primary)) return primary;
        // The fallback order is HQ, then LQ; the first file found wins.
        foreach (var quality in new[] { "HQ", "LQ" })
        {
            var p = Path.Combine(TypeFolder(audioType), FileName(him, version) + AudioExtension(Language, quality));
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>Whether the file exists; a leftover .temp of an unfinished download is removed.</summary>
    private static bool CheckFile(string path)
    {
        if (File.Exists(path)) return true;
        try
        {
            var temp = path + ".temp";
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (Exception)
        {
            // best effort
        }
        return false;
    }

    public string ImageFolder(Himno him, string type, string? version = null)
        => Path.Combine(TypeFolder(type), FileName(him, version));

    /// <summary>The picture files in order, or empty when any is missing (a partial download is not usable).</summary>
    public List<string> ImagePaths(Himno him, string type, string? version = null)
    {
        // with no version given it means the hymn's own version
        version ??= VersionOf(him);
        var folder = ImageFolder(him, type, version);
        var names = ImageNames(him, type, version);
        var result = new List<string>();
        foreach (var name in names)
        {
            var f = Path.Combine(folder, name + ".jpg");
            // One missing picture makes the whole set count as absent.
            if (!CheckFile(f)) return new List<string>();
            result.Add(f);
        }
        return result;
    }

    public static List<string> ImageNames(Himno him, string type, string version)
    {
        var names = new List<string>();
        // Slide files are numbered from 01 with two digits, matching SlideUrl.
        if (type == "AlternateImgs")
            for (int i = 1; i <= him.SlidesOf(version); i++) names.Add(i.ToString("00"));
        else if (type == "NotesImgs" && him.ValidVersion(version).Length == 0)
            names.AddRange(him.NotesPages);
        return names;
    }

    public bool IsDownloaded(Himno him, string type, string? version = null)
    {
        version ??= VersionOf(him);
        return type switch
        {
            "Cantado" or "Instrumental" => StoredAudioPath(him, type, version) is not null,
            "AlternateImgs" or "NotesImgs" => ImageNames(him, type, version).Count > 0 && ImagePaths(him, type, version).Count == ImageNames(him, type, version).Count,
            _ => false,
        };
    }

    public void Delete(Himno him, string type, string? version = null)
    {
        version ??= VersionOf(him);
        try
        {
            switch (type)
            {
                case "Cantado" or "Instrumental":
                    // All three qualities are removed, so files left by an earlier quality choice
                    // go too.
                    foreach (var q in new[] { "LQ", "MQ", "HQ" })
                    {
                        var p = Path.Combine(TypeFolder(type), FileName(him, version) + AudioExtension(Language, q));
                        if (File.Exists(p)) File.Delete(p);
                    }
                    break;
                case "AlternateImgs" or "NotesImgs":
                    var folder = ImageFolder(him, type, version);
                    // Removes the hymn's whole picture folder, not just the listed files.
                    if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                    break;
            }
        }
        catch (Exception)
        {
            // leave it; the next download overwrites
        }
    }

    /// <summary>Background pictures dropped into the data folder, per panel.</summary>
    public string ViewerBackgroundsFolder
        => Path.Combine(_settings.GetStorageRoot("Cantado"), DownloadDir, "FondosVisor");
    public string AppBackgroundsFolder
        => Path.Combine(_settings.GetStorageRoot("Cantado"), DownloadDir, "FondosApp");
    /// <summary>
    /// Any value other than "FondosApp" gives the viewer folder.
    /// </summary>
    public string BackgroundsFolder(string fondoType) => fondoType == "FondosApp" ? AppBackgroundsFolder : ViewerBackgroundsFolder;
}

/// <summary>Paths and URLs on the server.</summary>
public static class ServerPaths
{
    private const string Server = "https://tallania.com";

    public static string Resources(string language)
        => Server + "/TalrarexApi/AppsResources/HAP/" + PortugueseEdition.RemoteFolderFor(language);

    /// <summary>The stream URL: the HQ file directly, any other quality as its download URL.</summary>
    public static string AudioStreamUrl(string language, string audioType, Himno him, string version, string quality = "HQ")
        => quality == "HQ"
            ? $"{Resources(language)}/{audioType}/HQ/{him.FileName(version)}.mp3"
            : AudioDownloadUrl(language, audioType, quality, him, version);

    /// <summary>
    /// The download URL of one audio file in the given quality.
    /// </summary>
    public static string AudioDownloadUrl(string language, string audioType, string quality, Himno him, string version)
        => $"{Resources(language)}/{audioType}/{quality}/{him.FileName(version)}{LocalFiles.AudioExtension(language, quality)}";

    /// <summary>One slide picture; numbering starts at 1.</summary>
    public static string SlideUrl(string language, string quality, Himno him, string version, int slideNumber)
        => $"{Resources(language)}/AlternateImgs/{quality}/{him.FileName(version)}/{slideNumber:00}.jpg";

    /// <summary>One notes page.</summary>
    public static string NotesPageUrl(string language, string quality, string page)
        => $"{Resources(language)}/NotesImgs/{quality}/{page}.jpg";

    /// <summary>The address of each picture an image-type download should produce.</summary>
    public static List<string> ImageUrls(string language, string quality, Himno him, string type, string version)
    {
        var urls = new List<string>();
        if (type == "AlternateImgs")
            for (int i = 1; i <= him.SlidesOf(version); i++) urls.Add(SlideUrl(language, quality, him, version, i));
        else if (type == "NotesImgs" && him.ValidVersion(version).Length == 0)
            foreach (var p in him.NotesPages) urls.Add(NotesPageUrl(language, quality, p));
        return urls;
    }

    /// <summary>
    /// Points a cached address at the same path on the current server; an address
    /// without the API path stays as it is.
    /// </summary>
    public static string ResolveRemote(string url)
    {
        // Null or empty gives an empty string.
        if (string.IsNullOrEmpty(url)) return "";
        var i = url.IndexOf("/TalrarexApi/", StringComparison.Ordinal);
        // Keeps the path from "/TalrarexApi/" onward. For example,
        // ".../TalrarexApi/AppsResources/es/x.jpg" becomes Server +
        // "/TalrarexApi/AppsResources/es/x.jpg".
        return i < 0 ? url : Server.TrimEnd('/') + url[i..];
    }
}
