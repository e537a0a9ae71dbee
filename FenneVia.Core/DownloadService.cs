/*
 * Turns hymns into one download item per file and provides the single HttpClient that the donor
 * check and the background catalog request also send through. DownloadItem.For lists each hymn's
 * main file and then, for every type except Notas, each of its versions. DownloadFileAsync streams
 * a response into a ".temp" sibling and moves it over the destination only after the copy
 * finishes. IsOnlineAsync treats any reply to a short HEAD request as being online.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace FenneVia.Core
{
    /// <summary>One file to download: a hymn, optionally in one of its versions.</summary>
    public sealed record DownloadItem(Himno Hymn, string Version)
    {
        public string FileName => Hymn.FileName(Version);

        /// <summary>
        /// An empty Version means the hymn's main file, whose title is the bare hymn title. Any
        /// other version adds its label in parentheses.
        /// </summary>
        public string Title => Version.Length == 0
            ? Hymn.TituloHimno
            : $"{Hymn.TituloHimno} ({Himno.VersionLabel(Version)})";

        public string FullTitle => $"{Hymn.NumeroHimno} | {Title}";

        /// <summary>
        /// Items come out grouped by kind, not by hymn. For example, hymns h1 (versions a, b) and
        /// h2 give [h1, h2, h1/a, h1/b]. The initial capacity is only a starting size, and the list
        /// grows past it when there are versions.
        /// </summary>
        public static List<DownloadItem> For(IReadOnlyList<Himno> hymns, string type)
        {
            var items = new List<DownloadItem>(hymns.Count + 1);
            foreach (var hymn in hymns)
            {
                items.Add(new DownloadItem(hymn, ""));
            }
            // For Notas only the main file of each hymn is listed, even when the hymn has
            // versions.
            if (type != Globals.Notas)
            {
                foreach (var hymn in hymns)
                {
                    foreach (var version in hymn.Versions)
                    {
                        items.Add(new DownloadItem(hymn, version.Version));
                    }
                }
            }
            return items;
        }
    }

    /// <summary>Shared HTTP client and downloads of server files to disk.</summary>
    public static class DownloadService
    {
        public static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            // The 5-minute PooledConnectionLifetime lets this long-lived client drop pooled
            // connections and open new ones, so it does not hold one connection forever.
            var client = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                AllowAutoRedirect = true,
            })
            {
                // This 10-minute limit covers a whole request on the shared client, including
                // large downloads. DonorService adds its own 10-second linked token on top of it.
                Timeout = TimeSpan.FromMinutes(10),
            };
            client.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("FenneViaWindows", Globals.AppVersion));
            return client;
        }

        /// <summary>Downloads to a ".temp" file beside the destination, which replaces the
        /// destination only once complete.</summary>
        public static async Task DownloadFileAsync(
            string url, string destinationPath, IProgress<double>? progress = null,
            CancellationToken cancellation = default)
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var temp = destinationPath + ".temp";
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in 64 KB chunks and is never buffered whole in memory.
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // ContentLength is -1 when the server sends no length, and each progress report is
                // then -1. With a length of 200000, the first 65536-byte chunk reports 0.32768.
                var total = response.Content.Headers.ContentLength ?? -1;
                await using (var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    var buffer = new byte[65536];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                        done += read;
                        progress?.Report(total > 0 ? (double)done / total : -1);
                    }
                }
                // The existing destination is deleted first because File.Move without overwrite
                // throws when the target exists.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
                File.Move(temp, destinationPath);
                // A final 1 is reported even when the length was unknown, so listeners always see
                // completion.
                progress?.Report(1);
            }
            catch
            {
                // On any failure, including cancellation, the partial temp file is removed. Errors
                // from that cleanup are swallowed so that `throw` rethrows the original exception
                // with its stack.
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch (Exception) { }
                throw;
            }
        }

        public static async Task<bool> IsOnlineAsync()
        {
            try
            {
                // Without EnsureSuccessStatusCode, any HTTP reply counts as online, even an error
                // status. Only a timeout after 3 seconds or a network failure gives false.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var request = new HttpRequestMessage(HttpMethod.Head, "https://tallania.com/");
                using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
