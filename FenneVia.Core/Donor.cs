using System.Text.Json;

namespace FenneVia.Core
{
    /// <summary>What a PIN redeem or recheck came to. Active is Ok under the name Settings shows
    /// for a live donation; Empty is input with no letters or digits, never sent.</summary>
    public enum DonorStatus { Ok, Inactive, InvalidPin, Limit, Invalid, Offline, Empty, Active = Ok }

    /// <summary>Donor rules: which qualities and how many user lists a non-donor gets,
    /// and how the server's answer to a PIN is applied.</summary>
    public static class Donor
    {
        public const int FreeUserLists = 1;
        public const string CreditText = "FenneVia · solnono.com";

        public static readonly TimeSpan Recheck = TimeSpan.FromDays(1);

        /// <summary>
        /// Ranks qualities from LQ (0) up to EHD (3). A quality passes for a non-donor when its
        /// rank is at most the rank of the ceiling.
        /// </summary>
        private static readonly Dictionary<string, int> Rank = new()
        {
            [Globals.QualityLow] = 0,
            [Globals.QualityMedium] = 1,
            [Globals.QualityHigh] = 2,
            [Globals.QualityEnhanced] = 3,
        };

        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Keeps only A-Z and 0-9, upper-cased.</summary>
        public static string NormalizePin(string text) =>
            new string((text ?? "").ToUpperInvariant().Where(c =>
                c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')).ToArray());

        public static string FormatPin(string text)
        {
            var pin = NormalizePin(text);
            // For example "abcd-1234" normalizes to "ABCD1234" and shows as "ABCD-1234". Four
            // characters or fewer get no dash.
            return pin.Length > 4 ? pin[..4] + "-" + pin[4..] : pin;
        }

        /// <summary>'yyyy-MM-dd HH:mm:ss' is the server's UTC-6 clock, so shift to an epoch.</summary>
        public static long ParseExpDate(string text)
        {
            // Only this exact pattern, read with invariant culture, is accepted. Anything else,
            // including null or empty text, yields 0, which counts as no date.
            if (!DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return 0;
            }
            // The server clock runs six hours behind UTC, so 12:00:00 server time becomes 18:00:00
            // UTC.
            var local = DateTime.SpecifyKind(parsed, DateTimeKind.Utc).AddHours(6);
            return new DateTimeOffset(local).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// An UntilMs of 0 is never greater than the current time, so a cleared state never counts
        /// as a donor.
        /// </summary>
        public static bool IsDonor(DonorState state, long nowMs) => state.UntilMs > nowMs;

        /// <summary>The donation date shown to the donor, in the server's own clock.</summary>
        public static DateTime ServerDate(long untilMs) =>
            DateTimeOffset.FromUnixTimeMilliseconds(untilMs).UtcDateTime.AddHours(-6);

        public static (DonorState State, DonorStatus Status) ApplyAnswer(DonorState state, string pin, string? answerJson)
        {
            // Both stay empty when the answer is null, blank, malformed or not an object. That
            // falls through to Offline below.
            var status = "";
            var expDate = "";
            if (!string.IsNullOrWhiteSpace(answerJson))
            {
                try
                {
                    using var document = JsonDocument.Parse(answerJson);
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        if (document.RootElement.TryGetProperty("status", out var value) && value.ValueKind == JsonValueKind.String)
                        {
                            status = value.GetString() ?? "";
                        }
                        if (document.RootElement.TryGetProperty("expDate", out value) && value.ValueKind == JsonValueKind.String)
                        {
                            expDate = value.GetString() ?? "";
                        }
                    }
                }
                catch (JsonException) { }
            }

            switch (status)
            {
                case "ok":
                    {
                        var until = ParseExpDate(expDate);
                        // An "ok" whose expDate is missing or unreadable is not applied and ends
                        // as Offline.
                        if (until != 0)
                        {
                            return (state with { Pin = NormalizePin(pin), UntilMs = until }, DonorStatus.Ok);
                        }
                        break;
                    }
                case "inactive":
                    // Known donor whose donation ran out: keeps the PIN, loses benefits.
                    return (state with { Pin = NormalizePin(pin), UntilMs = 0 }, DonorStatus.Inactive);
                // Rejected and over-limit PINs are wiped, so later rechecks find no PIN and stop.
                case "invalidPin":
                    return (state with { Pin = "", UntilMs = 0 }, DonorStatus.InvalidPin);
                case "limit":
                    return (state with { Pin = "", UntilMs = 0 }, DonorStatus.Limit);
                case "invalid":
                    // The stored state is returned untouched.
                    return (state, DonorStatus.Invalid);
            }
            // An unknown or missing status, including no answer at all, changes nothing.
            return (state, DonorStatus.Offline);
        }

        /// <summary>Rechecks are due once per <see cref="Recheck"/>; a never-checked PIN
        /// is due at once.</summary>
        public static bool CheckDue(long lastCheckMs, long nowMs) =>
            lastCheckMs <= 0 || nowMs - lastCheckMs >= (long)Recheck.TotalMilliseconds;

        /// <summary>
        /// With FreeUserLists at 1, a non-donor may create a list only while holding none.
        /// </summary>
        public static bool CanCreateList(int userListCount, bool active) =>
            active || userListCount < FreeUserLists;

        /// <summary>The best quality a non-donor may ask for, or null when unrestricted.</summary>
        public static string? FreeCeiling(string type, string language) =>
            type switch
            {
                Globals.Cantado or Globals.Instrumental => Globals.QualityMedium,
                Globals.Notas => Globals.QualityHigh,
                _ => null,
            };

        /// <summary>
        /// A type without a ceiling allows any quality. A quality missing from Rank counts as LQ
        /// and so always passes.
        /// </summary>
        public static bool QualityAllowed(string type, string quality, string language, bool active) =>
            active || FreeCeiling(type, language) is not { } ceiling || Rank.GetValueOrDefault(quality, 0) <= Rank[ceiling];

        /// <summary>
        /// The ceiling is used only when the quality is not allowed, and that can only happen when
        /// a ceiling exists.
        /// </summary>
        public static string EffectiveQuality(string type, string quality, string language, bool active) =>
            QualityAllowed(type, quality, language, active) ? quality : FreeCeiling(type, language)!;

        /// <summary>The audio quality used when streaming a hymn.</summary>
        public static string StreamAudioQuality(string type, string language, bool active) =>
            active ? Globals.QualityHigh : FreeCeiling(type, language)!;

        /// <summary>The image guide plays HQ, or EHD for a donor that asked for it.</summary>
        public static string NotesStreamQuality(bool wantsEnhanced, bool active) =>
            active && wantsEnhanced ? Globals.QualityEnhanced : Globals.QualityHigh;
    }
}
