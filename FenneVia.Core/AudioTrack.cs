namespace FenneVia.Core;

/// <summary>One playable hymn audio track.</summary>
public sealed class AudioTrack
{
    /// <summary>Local file when the MP3 is already on disk. Null = stream
    /// from <see cref="RemoteUrl"/>.</summary>
    public string? LocalPath { get; set; }

    public string Title { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string? RemoteUrl { get; set; }
    /// <summary>
    /// -1 marks a track not built from a hymn; For always copies him.Index.
    /// </summary>
    public int Index { get; set; } = -1;
    public double DurationMs { get; set; }

    /// <summary>Exact expected filename in the type folder.</summary>
    public string ExpectedLocalPath { get; set; } = "";

    /// <summary>True when the track maps to a file on disk
    /// (<see cref="LocalFiles.StoredAudioPath"/>).</summary>
    public bool IsLocal => !string.IsNullOrEmpty(LocalPath);

    /// <summary>Local path when downloaded, otherwise the remote URL.</summary>
    public string Source => IsLocal ? LocalPath! : (RemoteUrl ?? "");

    /// <summary>Maps a hymn + UI selections to its audio track: expected local
    /// path, streaming URL at <see cref="LocalFiles.StreamQuality"/>, and the
    /// stored local file if any.</summary>
    public static AudioTrack For(Himno him, string language, string audioType, LocalFiles files)
    {
        // The version is resolved once, so the expected path, stream URL and stored-file lookup
        // all name the same recording.
        var version = files.VersionOf(him);
        var quality = files.StreamQuality(audioType);
        return new AudioTrack
        {
            Title = him.TituloHimno,
            Identifier = him.NumeroHimno,
            Index = him.Index,
            ExpectedLocalPath = Path.Combine(
                files.TypeFolder(audioType),
                him.FileName(version) + LocalFiles.AudioExtension(language, quality)),
            RemoteUrl = ServerPaths.AudioStreamUrl(language, audioType, him, version, quality),
            LocalPath = files.StoredAudioPath(him, audioType, version),
        };
    }
}
