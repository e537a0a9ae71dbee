using System.Net.Http;
using System.Text.Json;

namespace FenneVia.Core
{
    /// <summary>Talks to the desktop donor endpoint: asks for the benefits behind a
    /// donation PIN, at most once a day on rechecks.</summary>
    public static class DonorService
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// HIMNARIO_API_URL, when set, replaces the default server. A trailing slash is trimmed so
        /// the method path joins with a single slash.
        /// </summary>
        internal static string ApiBase
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("HIMNARIO_API_URL");
                return string.IsNullOrEmpty(value) ? Globals.ApiServer : value.TrimEnd('/');
            }
        }

        /// <summary>Raw answer of the server, or null when it could not be reached.</summary>
        public static async Task<string?> AskAsync(string pin, string desktopId,
            CancellationToken cancellation = default)
        {
            try
            {
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["pin"] = pin,
                    ["desktopId"] = desktopId,
                    ["appKeySecure"] = SecretBox.EncryptDataToSend(Globals.AppAuth),
                });
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    ApiBase + "/methods/?method=redeemDesktopPin") { Content = content };
                // Either the ten-second limit or the caller's token cancels the request.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(Timeout);
                using var response = await DownloadService.Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
                // A non-success status still returns its body, and ApplyAnswer decides what it
                // means.
                return await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any failure, timeout or cancellation counts as unreachable, which ApplyAnswer
                // reports as Offline.
                return null;
            }
        }

        /// <summary>Redeems what was typed and saves the result, or Empty without asking.</summary>
        public static async Task<DonorStatus> RedeemAsync(
            AppSettings settings, string typed,
            Func<string, string, CancellationToken, Task<string?>>? ask = null)
        {
            var pin = Donor.NormalizePin(typed);
            // Input with no letters or digits never reaches the server.
            if (pin.Length == 0)
            {
                return DonorStatus.Empty;
            }
            var state = settings.DonorState;
            var answer = await (ask ?? AskAsync)(pin, state.DesktopId, default).ConfigureAwait(false);
            var (next, status) = Donor.ApplyAnswer(state, pin, answer);
            // An Offline result keeps the old check time, so the next recheck is still due. Any
            // server answer restarts the one-day wait.
            settings.DonorState = next with
            {
                LastCheckMs = status == DonorStatus.Offline ? state.LastCheckMs : Donor.NowMs(),
            };
            return status;
        }

        /// <summary>Rechecks a held PIN, at most once every <see cref="Donor.Recheck"/>
        /// unless forced. Returns null when no check was due.</summary>
        public static async Task<DonorStatus?> RecheckAsync(AppSettings settings, bool force = false,
            Func<string, string, CancellationToken, Task<string?>>? ask = null)
        {
            var state = settings.DonorState;
            // With no PIN held there is nothing to check, even when forced.
            if (state.Pin.Length == 0 || (!force && !Donor.CheckDue(state.LastCheckMs, Donor.NowMs())))
            {
                return null;
            }
            return await RedeemAsync(settings, state.Pin, ask).ConfigureAwait(false);
        }
    }
}
