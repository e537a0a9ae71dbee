namespace FenneVia.Core;

/// <summary>
/// Remote paths of the TalrarexApi media resources.
/// </summary>
public static class ServerPaths
{
    private const string ApiBaseUrl = "https://media.example";
    private const string AppCode = "HAP";

    public static string Resources(string language) => $"{ApiBaseUrl}/TalrarexApi/AppsResources/{AppCode}/{language}";

    /// <summary>Stream URL for a hymn audio file; any quality other than HQ uses
    /// the download URL.</summary>
    public static string AudioStreamUrl(string language, string audioType, Himno him, string quality = "HQ")
    {
        // Non-HQ streams reuse the download URL, so Spanish LQ streams the .lite.mp3 file.
        if (quality != "HQ")
            return AudioDownloadUrl(language, audioType, quality, him);
        // HQ always maps to plain .mp3, which matches AudioExtension for HQ in every language.
        return $"{Resources(language)}/{audioType}/HQ/{him.FullNumero}.mp3";
    }

    public static string AudioDownloadUrl(string language, string audioType, string quality, Himno him)
    {
        string ext = LocalFiles.AudioExtension(language, quality);
        return $"{Resources(language)}/{audioType}/{quality}/{him.FullNumero}{ext}";
    }

    public static string SlideUrl(string language, string quality, Himno him, int slideNumber) =>
        $"{Resources(language)}/AlternateImgs/{quality}/{him.FullNumero}/{slideNumber:00}.jpg";

    public static string NotesPageUrl(string language, string quality, string page) =>
        $"{Resources(language)}/NotesImgs/{quality}/{page}.jpg";

    /// <summary>The remote image URL for each expected file of a photo type, ordered
    /// the same way LocalFiles.ImageNames lists the local names.</summary>
    public static List<string> ImageUrls(string language, string quality, Himno him, string type)
    {
        // The order must match LocalFiles.ImageNames so that each URL pairs with the local name at
        // the same index.
        var urls = new List<string>();
        if (type == "AlternateImgs")
        {
            for (int i = 1; i <= him.Slides; i++)
                urls.Add(SlideUrl(language, quality, him, i));
        }
        else if (type == "NotesImgs")
        {
            foreach (var page in him.NotesPages)
                urls.Add(NotesPageUrl(language, quality, page));
        }
        return urls;
    }

    /// <summary>Makes a server-relative URL (containing <c>/TalrarexApi/…</c>)
    /// absolute against the API origin; other URLs are returned unchanged.</summary>
    public static string ResolveRemote(string url)
    {
        // Null and empty both return an empty string.
        if (string.IsNullOrEmpty(url)) return "";
        const string anchor = "/TalrarexApi/";
        int i = url.IndexOf(anchor, StringComparison.Ordinal);
        if (i < 0) return url;
        // The anchor's leading slash is kept, so "x/TalrarexApi/a.jpg" becomes the base followed
        // by "/TalrarexApi/a.jpg". The match is case-sensitive.
        return ApiBaseUrl.TrimEnd('/') + url[i..];
    }
}
