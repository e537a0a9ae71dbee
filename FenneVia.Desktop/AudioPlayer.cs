/*
 * One shared player wraps a WPF MediaPlayer and plays a queue of tracks. OpenCurrent hands the
 * current track to OpenAsync. For remote tracks, OpenAsync first downloads to a kept or temporary
 * file, then opens and plays it. MediaPlayer end and failure events advance through the queue, and
 * CloseService resets everything once the queue runs out. The _openNumber counter lets a newer
 * open or a close make an older open that is still downloading give up. Listeners learn of every
 * change through Broadcast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using FenneVia.Core;

namespace FenneVia.Desktop;

public sealed class AudioPlayer
{
    private static AudioPlayer? _instance;
    public static AudioPlayer Instance => _instance ??= new AudioPlayer();

    private readonly MediaPlayer _player = new();
    private readonly List<AudioTrack> _queue = new();
    /// <summary>
    /// -1 means there is no current track, and Current then returns null.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// True from the start of an open until MediaOpened or a failure. SeekTo is ignored meanwhile.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Each open takes the next number, and a close also advances it. An open that finds a
    /// different number after awaiting has been superseded.
    /// </summary>
    private int _openNumber;
    private CancellationTokenSource? _fetch;

    private AudioPlayer()
    {
        _player.MediaOpened += OnMediaOpened;
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
    }

    public event Action<AudioEvent, AudioTrack?>? Broadcast;

    public bool IsPlaying { get; private set; }
    public bool IsRunning { get; private set; }

    public bool IsRandomPlaying { get; set; }
    public bool IsSequentialPlaying { get; set; }
    /// <summary>
    /// True only with two or more tracks, because a single play is a one-track queue.
    /// </summary>
    public bool PlayingQueue => _queue.Count > 1;
    public IReadOnlyList<AudioTrack> Queue => _queue;
    public int CurrentIndex => _currentIndex;
    public AudioTrack? Current => _currentIndex >= 0 && _currentIndex < _queue.Count ? _queue[_currentIndex] : null;

    public double PositionMs => IsPlaying ? _player.Position.TotalMilliseconds : 0;
    /// <summary>
    /// Falls back to the duration stored on the track when it was last opened, then to 0.
    /// </summary>
    public double DurationMs => IsPlaying && _player.NaturalDuration.HasTimeSpan
        ? _player.NaturalDuration.TimeSpan.TotalMilliseconds : Current?.DurationMs ?? 0;

    public double Volume
    {
        get => _player.Volume;
        // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        set => _player.Volume = Math.Clamp(value, 0, 1);
    }

    public bool IsPlayingHymn(Himno him) => IsPlaying && Current?.Identifier == him.NumeroHimno;

    public void SetQueue(IEnumerable<AudioTrack> tracks)
    {
        _queue.Clear();
        _queue.AddRange(tracks);
        // The index is reset, so nothing plays until StartPlayingQueue.
        _currentIndex = -1;
    }

    public void StartPlayingQueue(int startIndex = 0)
    {
        if (_queue.Count == 0) return;
        // With 3 tracks, a start of 7 becomes 2 and a start of -1 becomes 0.
        _currentIndex = Math.Clamp(startIndex, 0, _queue.Count - 1);
        OpenCurrent();
    }

    public void PlaySingle(AudioTrack track)
    {
        IsRandomPlaying = IsSequentialPlaying = false;
        SetQueue(new[] { track });
        StartPlayingQueue(0);
    }

    private void OpenCurrent()
    {
        var track = Current;
        if (track == null)
        {
            CloseService();
            return;
        }
        // A track with no source is reported as an error and skipped.
        if (string.IsNullOrEmpty(track.Source))
        {
            Broadcast?.Invoke(AudioEvent.Error, track);
            MoveNextOrClose();
            return;
        }
        _ = OpenAsync(track);
    }

    private async Task OpenAsync(AudioTrack track)
    {
        var number = ++_openNumber;
        _fetch?.Cancel();
        _fetch = null;

        try
        {
            _opening = true;
            // The previous media is stopped and closed before the new track is announced.
            _player.Stop();
            _player.Close();

            // IsPlaying is set before any download, so listeners show the track as playing while
            // it is fetched.
            IsPlaying = true;
            IsRunning = true;
            Broadcast?.Invoke(AudioEvent.StateChanged, track);

            var path = track.LocalPath;
            if (!track.IsLocal)
            {
                var cts = new CancellationTokenSource();
                _fetch = cts;
                path = await FetchAsync(track, cts.Token);
                // A later open or a close changed the number during the download, so this stale
                // track must not be opened.
                if (number != _openNumber) return;
            }

            _player.Open(new Uri(path, UriKind.Absolute));
            // If the user paused during the download, IsRunning is false and the media opens
            // paused.
            if (IsRunning) _player.Play(); else _player.Pause();
        }
        catch (Exception)
        {
            // Failures of superseded opens, such as a cancelled download, are ignored.
            if (number != _openNumber) return;
            OnMediaFailed(this, null!);
        }
    }

    private static async Task<string> FetchAsync(AudioTrack track, CancellationToken cancellation)
    {
        // The file is kept only when the setting is on and the track has an expected path.
        // Otherwise it goes to a temporary stream folder, named by the flattened URL path:
        // "/a/b.mp3" becomes "a-b.mp3".
        var keep = AppServices.Settings.DownloadAudioOnPlay && !string.IsNullOrEmpty(track.ExpectedLocalPath);
        var path = keep
            ? track.ExpectedLocalPath
            : Path.Combine(Path.GetTempPath(), "FenneVia", "stream",
                new Uri(track.RemoteUrl!).AbsolutePath.TrimStart('/').Replace('/', '-'));
        // An existing file at the path is reused without downloading.
        if (!File.Exists(path))
            await DownloadService.DownloadFileAsync(track.RemoteUrl!, path, cancellation: cancellation);
        // A kept download is recorded as the track's LocalPath.
        if (keep) track.LocalPath = path;
        return path;
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        _opening = false;
        var track = Current;
        if (track != null)
        {
            if (_player.NaturalDuration.HasTimeSpan)
                track.DurationMs = _player.NaturalDuration.TimeSpan.TotalMilliseconds;
        }
        Broadcast?.Invoke(AudioEvent.Ready, track);
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        var track = Current;
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.Finished, track);
        MoveNextOrClose();
    }

    private void OnMediaFailed(object? sender, ExceptionEventArgs e)
    {
        _opening = false;
        var track = Current;
        IsPlaying = false;
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.Error, track);

        // In a multi-track queue a failure skips to the next track. A single track closes the
        // service.
        if (_queue.Count > 1)
        {
            MoveNextOrClose();
            return;
        }
        CloseService();
    }

    private void MoveNextOrClose()
    {
        // Past the last track the service closes, which also clears the queue.
        if (_currentIndex + 1 < _queue.Count)
        {
            _currentIndex++;
            OpenCurrent();
            return;
        }
        CloseService();
    }

    public void OnPlay()
    {
        // Does nothing when no track is loaded.
        if (!IsPlaying) return;
        _player.Play();
        IsRunning = true;
        Broadcast?.Invoke(AudioEvent.StateChanged, Current);
    }

    public void OnPause()
    {
        if (!IsPlaying) return;
        _player.Pause();
        IsRunning = false;
        Broadcast?.Invoke(AudioEvent.StateChanged, Current);
    }

    public void TogglePlayPause()
    {
        if (IsRunning) OnPause(); else OnPlay();
    }

    public void SeekTo(double milliseconds)
    {
        if (!IsPlaying || _opening) return;
        var duration = DurationMs;
        // The seek is clamped only when the duration is known. Otherwise only negative values are
        // raised to 0.
        if (duration > 0) milliseconds = Math.Clamp(milliseconds, 0, duration);
        _player.Position = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
    }

    public void Next()
    {
        // At the last track Next does nothing, unlike a natural end, which closes the service.
        if (_currentIndex + 1 < _queue.Count)
        {
            _currentIndex++;
            OpenCurrent();
        }
    }

    public void Previous()
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            OpenCurrent();
        }
    }

    public void CloseService()
    {
        var wasPlaying = IsPlaying;
        // Advancing the counter makes any open still downloading abandon its result.
        _openNumber++;
        _fetch?.Cancel();
        _fetch = null;
        try
        {
            _player.Stop();
            _player.Close();
        }
        catch (Exception) { }

        IsPlaying = IsRunning = false;
        IsRandomPlaying = IsSequentialPlaying = false;
        _opening = false;
        _queue.Clear();
        _currentIndex = -1;
        // StateChanged is sent only if something was playing, while Closed is always sent.
        if (wasPlaying) Broadcast?.Invoke(AudioEvent.StateChanged, null);
        Broadcast?.Invoke(AudioEvent.Closed, null);
    }

    public static List<AudioTrack> TracksFor(IEnumerable<Himno> hymns, string audioType)
    {
        var lang = AppServices.Language;
        // One track per hymn, in the given order, using the current language.
        return hymns.Select(h => AudioTrack.For(h, lang, audioType, AppServices.Files)).ToList();
    }
}
