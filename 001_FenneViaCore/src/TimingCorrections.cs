using System;
using System.Collections.Generic;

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

    /// <summary>What a send-to-server answer said, beyond the id it sometimes carries.</summary>
    public readonly record struct TimingSendAnswer(string Status, long Id, string Reason = "");
}
