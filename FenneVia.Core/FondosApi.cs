/*
 * Fetches the list of downloadable backgrounds and turns the server's JSON into Fondo objects.
 * GetAvailableAsync posts a form with the names already stored, the fondo type, the language and
 * the encrypted app key, and it throws on a failed HTTP status. Parse is separate and forgiving:
 * it accepts several answer shapes and returns an empty or partial list instead of throwing on bad
 * JSON. Each Fondo then builds its own image URLs and local file name from the fields read.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneVia.Core
{
    /// <summary>One background of the server's catalog.</summary>
    public sealed class Fondo
    {
        /// <summary>
        /// The JsonPropertyName attributes bind each property to the server's camelCase key, so
        /// renaming a property does not change what is read.
        /// </summary>
        [JsonPropertyName("idFondo")] public int IdFondo { get; set; }
        [JsonPropertyName("parentUrl")] public string? ParentUrl { get; set; }
        [JsonPropertyName("imgHQ")] public string? ImgHQ { get; set; }
        [JsonPropertyName("imgLQ")] public string? ImgLQ { get; set; }
        [JsonPropertyName("imgMiniatura")] public string? ImgMiniatura { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("sizeHQ")] public string? SizeHQ { get; set; }
        [JsonPropertyName("sizeLQ")] public string? SizeLQ { get; set; }
        [JsonPropertyName("nameToSave")] public string? NameToSave { get; set; }
        [JsonPropertyName("fondoType")] public string? FondoType { get; set; }

        /// <summary>May be null or the text "null" per the server.</summary>
        [JsonPropertyName("scaleType")] public string? ScaleType { get; set; }

        /// <summary>
        /// Null, blank, or the text "null" in any casing all give "". Otherwise the trimmed value
        /// is used, so ScaleType " fit " with NameToSave "a.jpg" saves as "fit-a.jpg".
        /// </summary>
        public string ScaleHint
        {
            get
            {
                var value = ScaleType?.Trim();
                return string.IsNullOrEmpty(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : value;
            }
        }

        /// <summary>The file name, prefixed with the scale hint when there is one.</summary>
        public string SavedFileName => ScaleHint.Length == 0 ? NameToSave ?? "" : $"{ScaleHint}-{NameToSave}";

        /// <summary>
        /// Only HQ selects the high-quality image. Every other quality string, including MQ and
        /// EHD, selects ImgLQ. A null image name leaves just the parent path, because concatenating
        /// null adds nothing.
        /// </summary>
        public string RemoteUrl(string quality) =>
            ServerPaths.ResolveRemote((ParentUrl ?? "") + (quality == Globals.QualityHigh ? ImgHQ : ImgLQ));

        public string ThumbnailUrl => ServerPaths.ResolveRemote((ParentUrl ?? "") + ImgMiniatura);
    }

    public static class FondosApi
    {
        public static async Task<List<Fondo>> GetAvailableAsync(
            string fondoType, string language, IEnumerable<string> storedNames,
            CancellationToken cancellation = default)
        {
            // The stored names are joined with "~", so an empty list sends an empty string.
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["fondosStored"] = string.Join("~", storedNames),
                ["fondoType"] = fondoType,
                ["appType"] = Globals.AppType,
                ["appKeySecure"] = SecretBox.EncryptDataToSend(Globals.AppAuth),
                ["lang"] = language,
            });
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Globals.ApiServer + "/methods/?method=getAvailableFondos") { Content = content };
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await DownloadService.Http.SendAsync(request, cancellation).ConfigureAwait(false);
            // Unlike Parse, this throws on a non-success status. Network and cancellation errors
            // also reach the caller.
            response.EnsureSuccessStatusCode();
            return Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        }

        /// <summary>Tolerant parser: the answer may be the array itself or one wrapped in
        /// "data"/"fondos"/"result", and items with no file name are dropped.</summary>
        public static List<Fondo> Parse(string json)
        {
            var result = new List<Fondo>();
            try
            {
                // Invalid JSON is caught below, and the list gathered so far is returned.
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // The keys are tried in this order and the first array wins. For {"data": {},
                    // "fondos": [...]} the "data" object is skipped and "fondos" is used.
                    foreach (var key in new[] { "data", "fondos", "result" })
                    {
                        if (root.TryGetProperty(key, out var candidate) && candidate.ValueKind == JsonValueKind.Array)
                        {
                            root = candidate;
                            break;
                        }
                    }
                }
                // A scalar root, or an object with none of the three arrays, gives an empty list.
                if (root.ValueKind != JsonValueKind.Array)
                {
                    return result;
                }
                // AllowReadingFromString lets numbers such as idFondo arrive quoted, as "12".
                var options = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString };
                foreach (var element in root.EnumerateArray())
                {
                    // Each element is deserialized on its own. A JSON null yields null and is
                    // skipped, while a malformed element ends the loop and keeps only the items
                    // added before it.
                    var fondo = JsonSerializer.Deserialize<Fondo>(element.GetRawText(), options);
                    if (fondo != null && !string.IsNullOrEmpty(fondo.NameToSave))
                    {
                        result.Add(fondo);
                    }
                }
            }
            catch (JsonException) { }
            return result;
        }
    }
}
