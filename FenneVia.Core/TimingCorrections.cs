using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace FenneVia.Core
{
    /// <summary>
    /// One hymn's timing correction: the hymn's text, the word and slide
    /// timings it shipped with, where the corrected run starts, and the media
    /// it plays with.
    /// </summary>
    public sealed class TimingCorrectionSpec
    {
        public string Hymnal { get; init; } = "";
        public string AppType { get; init; } = "HAP";
        public string AppAuth { get; init; } = "YOUR_APP_AUTH";
        public string Number { get; init; } = "";
        public string Version { get; init; } = "";
        public string Title { get; init; } = "";
        public IReadOnlyList<string> Stanzas { get; init; } = Array.Empty<string>();
        public IReadOnlyList<double> ShippedWords { get; init; } = Array.Empty<double>();
        public IReadOnlyList<double> ShippedSlides { get; init; } = Array.Empty<double>();
        /// <summary>
        /// StartWord and StartSlide both default to 0. StartOnSlides records which of the two the
        /// corrected run starts from.
        /// </summary>
        public int StartWord { get; init; }
        public bool StartOnSlides { get; init; }
        public int StartSlide { get; init; }
        public string AudioHq { get; init; } = "";
        public string AudioRemote { get; init; } = "";
        public string AudioFallback { get; init; } = "";
        public IReadOnlyList<string> SlideImages { get; init; } = Array.Empty<string>();
        /// <summary>
        /// A spec counts as sendable unless it sets this to false.
        /// </summary>
        public bool Sendable { get; init; } = true;

        /// <summary>
        /// These three are computed on every read and are not stored. Words is rebuilt from Stanzas
        /// on each access, and Fits rebuilds Words each time it is read.
        /// </summary>
        public string HymnKey => TimingFixStore.HymnKey(Number, Version);
        public List<string> Words => HymnTimings.WordsOf(Stanzas);
        public bool Fits => HymnTimings.Fits(Words, ShippedWords);
    }

    /// <summary>Builds the correction of a hymn and sends it to the editors.</summary>
    public static class TimingCorrections
    {
        /// <summary>
        /// The correction of the hymn's chosen version: its words with the shipped times (without the
        /// user's corrections), starting at the word of the 1-based label, and the recording of the
        /// chosen audio type, streamed at the quality the donor rules allow, or the downloaded file
        /// as a fallback.
        /// </summary>
        public static TimingCorrectionSpec SpecFor(HymnRepository repo, LocalFiles files, AppSettings settings, Himno hymn, int firstLabel)
        {
            var version = files.VersionOf(hymn);
            var audioType = settings.DefaultAudioType;
            var words = HymnTimings.WordsOf(hymn.Estrofas);
            var track = AudioTrack.For(hymn, files.Language, audioType, files);
            return new TimingCorrectionSpec
            {
                Hymnal = settings.ListsScope,
                AppType = Globals.AppType,
                AppAuth = Globals.AppAuth,
                Number = hymn.NumeroHimno,
                Version = version,
                Title = hymn.Titulo,
                Stanzas = hymn.Estrofas,
                ShippedWords = repo.GetTimesText(hymn, corrected: false),
                StartWord = Math.Clamp(firstLabel - 1, 0, Math.Max(0, words.Count - 1)),
                AudioHq = ServerPaths.AudioStreamUrl(files.Language, audioType, hymn, version),
                AudioRemote = track.RemoteUrl ?? "",
                AudioFallback = track.LocalPath ?? "",
            };
        }

        /// <summary>
        /// Posts the corrected word times (or, with null, word that the hymn is right as it is) with
        /// an optional comment to the API server. The answer's "status", "id" and "reason" come back;
        /// no answer at all is "offline", an unreadable one "error".
        /// </summary>
        public static async Task<TimingSendAnswer> SendAsync(TimingCorrectionSpec spec, string desktopId,
            IReadOnlyList<double>? corrected, string comment, CancellationToken cancellation = default)
        {
            try
            {
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["appType"] = spec.AppType,
                    ["appKeySecure"] = SecretBox.EncryptDataToSend(spec.AppAuth),
                    ["desktopId"] = desktopId,
                    ["hymnal"] = spec.Hymnal,
                    ["number"] = spec.Number,
                    ["version"] = spec.Version,
                    ["kind"] = corrected == null ? "checked" : "corrections",
                    ["words"] = JsonSerializer.Serialize(corrected ?? spec.ShippedWords),
                    ["comment"] = comment,
                });
                using var response = await DownloadService.Http.PostAsync(
                    DonorService.ApiBase + "/methods/?method=sendTimingCorrections", content, cancellation).ConfigureAwait(false);
                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
                var root = answer.RootElement;
                return new TimingSendAnswer(
                    root.TryGetProperty("status", out var status) ? status.GetString() ?? "" : "",
                    root.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : 0,
                    root.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "" : "");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return new TimingSendAnswer("offline", 0);
            }
            catch (Exception)
            {
                // An answer that is not the expected JSON.
                return new TimingSendAnswer("error", 0);
            }
        }
    }

    /// <summary>What a send-to-server answer said, beyond the id it sometimes carries.</summary>
    public readonly record struct TimingSendAnswer(string Status, long Id, string Reason = "");
}
