using System.Globalization;
using System.Text.Json;

namespace FenneVia.Core;

/// <summary>
/// Cross-platform settings store. One JSON file in the user data directory.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Instance lazily creates one store under Gate. UseInstance replaces it, but references
    /// already handed out keep pointing at the earlier object and its own copy of the values.
    /// </summary>
    private static AppSettings? _instance;
    private static readonly object Gate = new();

    /// <summary>Process-wide shared settings. Set by each platform's App on startup;
    /// lazily loaded if accessed earlier (e.g. by a background service).</summary>
    public static AppSettings Instance
    {
        // The ??= runs inside the lock, so concurrent first reads call Load only once.
        get { lock (Gate) return _instance ??= Load(DefaultFilePath); }
    }

    public static void UseInstance(AppSettings settings)
    {
        lock (Gate) _instance = settings;
    }

    private readonly Dictionary<string, string> _values;
    private readonly string _filePath;

    /// <summary>Root folder for all user data (settings.json, downloaded media).
    /// The HIMNARIO_USER_DATA env var, when set, redirects it.</summary>
    public static string DefaultDataDir =>
        Environment.GetEnvironmentVariable("HIMNARIO_USER_DATA")
        is { Length: > 0 } fromEnv ? fromEnv
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenneVia");

    public static string DefaultFilePath => Path.Combine(DefaultDataDir, "settings.json");

    /// <summary>False if the last Save() threw (e.g. a read-only data folder);
    /// the UI can surface this instead of silently losing the value.</summary>
    public bool LastSaveSucceeded { get; private set; } = true;

    private AppSettings(string filePath, Dictionary<string, string> values)
    {
        _filePath = filePath;
        _values = values;
    }

    public static AppSettings Load(string filePath)
    {
        // Keys are compared ordinally, so they are case-sensitive. A different spelling of a key,
        // such as "ActiveKareoke", reads as absent and falls back to its default.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any failure leaves the store empty instead of half-filled: an unreadable file, invalid
        // JSON, or a root that is not an object. The file on disk is not rewritten until the next
        // change.
        try
        {
            if (File.Exists(filePath))
            {
                // Non-string JSON values are kept as their raw text, so a number 50 becomes "50"
                // and true becomes "true". GetInt and GetBool can parse both.
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                foreach (var prop in doc.RootElement.EnumerateObject())
                    values[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? ""
                        : prop.Value.GetRawText();
            }
        }
        catch (Exception)
        {
            // Corrupt file: start fresh with defaults.
            values.Clear();
        }
        return new AppSettings(filePath, values);
    }

    /// <summary>
    /// The whole dictionary is rewritten on every change. Values are written back as JSON strings,
    /// so a number loaded as 50 is saved as "50".
    /// </summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(
                _values, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
            LastSaveSucceeded = true;
        }
        catch (Exception)
        {
            LastSaveSucceeded = false; // settings persistence is best-effort
        }
    }

    public string GetString(string key, string defaultValue) =>
        _values.TryGetValue(key, out var v) ? v : defaultValue;

    /// <summary>Value for an EXISTING key, null when absent.</summary>
    public string? GetStringOrNull(string key) =>
        _values.TryGetValue(key, out var v) ? v : null;

    public bool Has(string key) => _values.ContainsKey(key);

    public void SetString(string key, string value)
    {
        // Skipping unchanged values avoids a file rewrite. Getters that repair a value, such as
        // DonorDesktopId, then cost at most one write.
        if (_values.TryGetValue(key, out var cur) && cur == value) return; // unchanged
        _values[key] = value;
        Save();
    }

    public void Remove(string key)
    {
        // The file is only rewritten when the key actually existed.
        if (_values.Remove(key)) Save();
    }

    public int GetInt(string key, int defaultValue) =>
        _values.TryGetValue(key, out var v)
        && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n : defaultValue;

    public void SetInt(string key, int value)
        => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// bool.TryParse ignores case, so "True" from another writer reads the same as "true".
    /// </summary>
    public bool GetBool(string key, bool defaultValue) =>
        _values.TryGetValue(key, out var v) && bool.TryParse(v, out var b)
            ? b : defaultValue;

    public void SetBool(string key, bool value)
        => SetString(key, value ? "true" : "false");

    // ---------------------------------------------------------------- language

    /// <summary>Follow the OS language; manual choice when off.</summary>
    public bool UseSystemLanguage { get => GetBool("UseSysLang", true); set => SetBool("UseSysLang", value); }

    public string Language
    {
        // Any language not in Globals.Languages reads as "es". The setter coerces unknown values
        // to "es" too, so they are never stored.
        get { var l = GetString("DefaultLanguage", "es"); return Globals.Languages.Contains(l) ? l : "es"; }
        set => SetString("DefaultLanguage", Globals.Languages.Contains(value) ? value : "es");
    }

    // The language's config key, e.g. "es"+"Text" -> "esText".
    private string LanguageKey(string key) => Language + key;

    /// <summary>Settings namespace for the lists of the current language —
    /// <see cref="PortugueseEdition"/>.</summary>
    public string ListsScope => PortugueseEdition.ListsScopeFor(Language);
    /// <summary>
    /// Lists and hymn versions are keyed by ListsScope, not Language. They follow
    /// PortugueseEdition's grouping, while LanguageKey settings follow the exact language.
    /// </summary>
    private string ScopeKey(string key) => ListsScope + key;

    // ------------------------------------------------- lists / favorites / playlist

    public string UserListsJson { get => GetString(ScopeKey("UserLists"), ""); set => SetString(ScopeKey("UserLists"), value); }
    public string FavoritesCsv { get => GetString(ScopeKey("FavoritesCSV"), ""); set => SetString(ScopeKey("FavoritesCSV"), value); }
    public string PlaylistCsv { get => GetString(ScopeKey("PlayList"), ""); set => SetString(ScopeKey("PlayList"), value); }

    // ------------------------------------------ per-hymn harmonization version

    public string GetHymnVersion(string numeroHimno)
        => GetString(ScopeKey("HymnVersion") + numeroHimno, "");

    public void SetHymnVersion(string numeroHimno, string version)
        => SetString(ScopeKey("HymnVersion") + numeroHimno, version);

    /// <summary>Stored version, defaulted/repaired against the hymn's real
    /// versions if missing or stale (see <see cref="Himno.ValidVersion"/>).</summary>
    public string HymnVersionOf(Himno him)
        => him.HasVersions ? him.ValidVersion(GetHymnVersion(him.NumeroHimno)) : "";

    // ----------------------------------------------------------- audio / media

    public string DefaultAudioType
    {
        get
        {
            // The setter stores any string, so validation lives here. With "en", the stored value
            // is ignored entirely.
            var v = GetStringOrNull(LanguageKey("DefaultAudioType"));
            // English always reads as Instrumental; otherwise an unknown value
            // falls back to Cantado.
            return v is "Cantado" or "Instrumental" ? Language == "en" ? "Instrumental" : v
                                                    : Language == "en" ? "Instrumental" : "Cantado";
        }
        set => SetString(LanguageKey("DefaultAudioType"), value);
    }

    public string DefaultPlayMode
    {
        get { var v = GetString(LanguageKey("DefaultPlayMode"), "Single"); return v is "Single" or "Random" or "Sequential" ? v : "Single"; }
        set => SetString(LanguageKey("DefaultPlayMode"), value);
    }

    public bool DownloadAudioOnPlay { get => GetBool("DownloadOnPlay", true); set => SetBool("DownloadOnPlay", value); }

    /// <summary>Stream/download quality for a media type: LQ, MQ, HQ (default) or
    /// EHD (NotesImgs only; other types read EHD as HQ). English Instrumental
    /// audio reads LQ as HQ.</summary>
    public string GetQuality(string type)
    {
        // The checks run in order. A stored "EHD" for Cantado becomes "HQ". "LQ" for English
        // Instrumental becomes "HQ". Garbage becomes "HQ".
        var v = GetString(LanguageKey(Globals.QualityPrefFor(type)), "HQ");
        if (v is not ("LQ" or "MQ" or "HQ" or "EHD")) v = "HQ";
        if (v == "EHD" && type != "NotesImgs") v = "HQ";
        if (Language == "en" && type == "Instrumental" && v == "LQ") v = "HQ";
        // The donor step sees only the normalized value, so it never receives EHD for a type other
        // than NotesImgs.
        return Donor.EffectiveQuality(type, v, Language, IsDonor);
    }

    public void SetQuality(string type, string quality) => SetString(LanguageKey(Globals.QualityPrefFor(type)), quality);

    /// <summary>Storage root for a media type; empty means
    /// <see cref="DefaultDataDir"/>.</summary>
    public string GetStorageRoot(string type)
    {
        var stored = GetString(LanguageKey(Globals.StoragePrefFor(type)), "");
        // A whitespace-only path counts as unset.
        return string.IsNullOrWhiteSpace(stored) ? DefaultDataDir : stored;
    }

    /// <summary>
    /// Passing null stores "", which reads back as DefaultDataDir.
    /// </summary>
    public void SetStorageRoot(string type, string? root) =>
        SetString(LanguageKey(Globals.StoragePrefFor(type)), root ?? "");

    // ------------------------------------------------------------------ theme
    // Light / Dark; default follows the system.

    public string ThemeMode
    {
        get { var v = GetString("ThemeMode", "System"); return v is "Light" or "Dark" ? v : "System"; }
        set => SetString("ThemeMode", value);
    }

    // ------------------------------------------------------------ onboarding

    public bool IsFirstTime { get => GetBool("FirstTime4", true); set => SetBool("FirstTime4", value); }

    // ------------------------------------------------ text / background state

    /// <summary>Current slide font size, clamped 20–150; default 50.</summary>
    public int TextSize { get => Math.Clamp(GetInt("DefaultTextSize", Globals.DefaultTextSize), Globals.MinTextSize, Globals.MaxTextSize); set => SetInt("DefaultTextSize", Math.Clamp(value, Globals.MinTextSize, Globals.MaxTextSize)); }

    /// <summary>Auto-fit each hymn's text size to the projection surface,
    /// resolved from the saved flag and the saved text size.</summary>
    public bool TextFit
    {
        get
        {
            // Raw strings are read so that an absent or unparseable flag or size reaches FromSaved
            // as null. The size passed is the unclamped saved value, e.g. 200, not the 150
            // TextSize would report.
            var fit = bool.TryParse(GetStringOrNull("TextFit"), out var f) ? f : (bool?)null;
            var px = GetStringOrNull("DefaultTextSize") is { } s
                && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : (int?)null;
            // Fully qualified because this property's own name hides the TextFit type.
            return FenneVia.Core.TextFit.FromSaved(fit, px);
        }
        set => SetBool("TextFit", value);
    }

    /// <summary>Projector slide layout: "adapted" (default) or "normal".
    /// Unknown/absent stored values read as adapted.</summary>
    public string StanzaMode
    {
        // Only the exact string "normal" selects normal layout. The setter normalizes too, so only
        // these two values are ever stored.
        get => GetString("StanzaMode", "adapted") == "normal"
            ? "normal" : "adapted";
        set => SetString("StanzaMode",
            value == "normal" ? "normal" : "adapted");
    }

    public bool AdaptedStanzas => StanzaMode == "adapted";

    /// <summary>Text drop shadow: default ON.</summary>
    public bool ActiveTextShadow { get => GetBool("ActiveShadow", true); set => SetBool("ActiveShadow", value); }
    public bool AutomaticSlideOn { get => GetBool("ActiveAutomaticSlide", true); set => SetBool("ActiveAutomaticSlide", value); }
    public bool KaraokeOn { get => GetBool("ActiveKareoke", true); set => SetBool("ActiveKareoke", value); }

    /// <summary>Opaque ARGB (0xAARRGGBB).</summary>
    public uint KaraokeColor { get => GetColor(LanguageKey("DefaultKareokeColor"), 0xFFFFFF00); set => SetColor(LanguageKey("DefaultKareokeColor"), value); }
    public uint TextColor { get => GetColor(LanguageKey("DefaultTextColor"), 0xFFFFFFFF); set => SetColor(LanguageKey("DefaultTextColor"), value); }

    /// <summary>Projection backdrop color (projector background fill).</summary>
    public uint BackgroundColor { get => GetColor(LanguageKey("DefaultBackgroundColor"), 0xFF000000); set => SetColor(LanguageKey("DefaultBackgroundColor"), value); }

    /// <summary>Border behind the lyric text (projector border fill).</summary>
    public uint BorderColor { get => GetColor(LanguageKey("DefaultBorderColor"), 0xFF000000); set => SetColor(LanguageKey("DefaultBorderColor"), value); }

    // Stored as an unsigned integer; a signed integer holding the same ARGB
    // bit-pattern is also accepted when reading.
    private uint GetColor(string key, uint defaultValue)
    {
        // A uint parse is tried first, so non-negative numbers read the same either way. A signed
        // "-256" reads as 0xFFFFFF00.
        var raw = GetStringOrNull(key);
        if (raw != null && uint.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u))
            return u;
        if (raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signed))
            return unchecked((uint)signed);
        return defaultValue;
    }

    private void SetColor(string key, uint value)
        => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Which songbook type the projector opens with: MickeCastImgs / AlternateImgs / NotesImgs.</summary>
    public string DefaultHimnarioType
    {
        get
        {
            // The setter stores any string. Unknown values, and NotesImgs without sheet music, are
            // corrected only on read.
            var v = GetString(LanguageKey("DefaultHimnoType"), "MickeCastImgs");
            if (v is not ("MickeCastImgs" or "AlternateImgs" or "NotesImgs")) v = "MickeCastImgs";
            // Without sheet music for the language: fall back to MickeCast.
            if (v == "NotesImgs" && !PortugueseEdition.HasSheetMusic(Language)) v = "MickeCastImgs";
            // Without slides for the language, MickeCast is read but not persisted.
            return PortugueseEdition.HasSlides(Language) ? v : "MickeCastImgs";
        }
        set => SetString(LanguageKey("DefaultHimnoType"), value);
    }

    /// <summary>Verse-change transition, e.g. SlideAnimationType (default).</summary>
    public string DefaultAnimation
    {
        get => GetString(LanguageKey("AnimationType"), "SlideAnimationType");
        set => SetString(LanguageKey("AnimationType"), value);
    }

    /// <summary>Read mode: Horizontal (default) or Vertical.</summary>
    public string DefaultReadMode
    {
        get => GetString("DefaultReadMode", "Horizontal") == "Vertical" ? "Vertical" : "Horizontal";
        set => SetString("DefaultReadMode", value);
    }

    /// <summary>Lyric-mode slide scroll direction: Horizontal (default) or Vertical.</summary>
    public string DefaultTextSlideMode
    {
        get => GetString("DefaultTextSlideMode", "Horizontal") == "Vertical" ? "Vertical" : "Horizontal";
        set => SetString("DefaultTextSlideMode", value);
    }

    /// <summary>Projector backdrop: "Image" (default) or "Color".</summary>
    public string DefaultBackgroundType
    {
        get => GetString("FondoType", "Image") == "Color" ? "Color" : "Image";
        set => SetString("FondoType", value);
    }

    /// <summary>Persistent desktop-donor identity: one UUID per install,
    /// generated on first read and saved so it survives relaunch.</summary>
    public string DonorDesktopId
    {
        get
        {
            // This getter writes on first read. If that save fails, the id holds for this process,
            // but a relaunch generates a new one.
            var id = GetString("DesktopDonorId", "");
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString();
                SetString("DesktopDonorId", id);
            }
            return id;
        }
    }

    /// <summary>
    /// A missing or unparseable value reads as 0.
    /// </summary>
    private long GetLong(string key)
        => long.TryParse(GetString(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Donor state as one immutable value, resolved from settings.</summary>
    public DonorState DonorState
    {
        // Reading DonorState goes through DonorDesktopId, so it can create and save the id.
        get => new(DonorDesktopId, GetString("DesktopDonorPin", ""),
                   GetLong("DesktopDonorUntil"), GetLong("DesktopDonorLastCheck"));
        set
        {
            // DesktopId in the value is not stored. Each field saves separately, so this can mean
            // three file writes.
            SetString("DesktopDonorPin", value.Pin);
            SetString("DesktopDonorUntil", value.UntilMs.ToString(CultureInfo.InvariantCulture));
            SetString("DesktopDonorLastCheck", value.LastCheckMs.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Whether the saved donor state counts as a donor right now.</summary>
    public bool IsDonor => Donor.IsDonor(DonorState, Donor.NowMs());

    // -------------------------------------------------------- donor background
    // Donor-only backdrop settings; non-donors always read the plain values
    // while their saved prefs stay untouched.

    /// <summary>Dark overlay over the backdrop, 0–80 rounded to 5-point steps.</summary>
    public int BackdropVeil { get => IsDonor ? BackdropModel.ClampVeil(GetInt("BackdropVeil", 0)) : 0;
        // The clamped value is stored even for non-donors, e.g. 42 is stored as 40. Non-donors
        // still read 0.
        set => SetInt("BackdropVeil", BackdropModel.ClampVeil(value)); }

    /// <summary>Let the backdrop pick up color washes (donor-only).</summary>
    public bool BackdropColors { get => IsDonor && GetBool("BackdropColors", false); set => SetBool("BackdropColors", value); }

    /// <summary>Slow Ken-Burns drift on the backdrop picture (donor-only).</summary>
    public bool BackdropDrift { get => IsDonor && GetBool("BackdropDrift", true); set => SetBool("BackdropDrift", value); }

    /// <summary>Name of the monitor the projector was last placed on ("" = none).</summary>
    public string ProjectorScreen { get => GetString("ProjectorScreen", ""); set => SetString("ProjectorScreen", value); }

    /// <summary>A different photo behind each verse (donor-only).</summary>
    public bool BackdropPerVerse { get => IsDonor && GetBool("BackdropPerVerse", true); set => SetBool("BackdropPerVerse", value); }

    // --------------------------------------------------------------- Easy mode

    /// <summary>Reset the live look to the classic style: dark-gray text, white
    /// backdrop, blue karaoke, no shadow, fixed 23pt size.</summary>
    public void ApplyEasyMode()
    {
        // Each assignment saves on its own. The colors go to the current Language's keys, so other
        // languages keep their colors.
        TextColor = 0xFF565353;
        BackgroundColor = 0xFFFFFFFF;
        DefaultBackgroundType = "Color";
        KaraokeColor = 0xFF0000FF;
        ActiveTextShadow = false;
        TextSize = Globals.EasyTextSize;
        DefaultReadMode = "Vertical";
    }

    /// <summary>Immersive preset: white text with shadow over the image
    /// backdrop, yellow karaoke, black border, size 70 with auto-fit.</summary>
    public void ApplyImmersiveMode()
    {
        // BackgroundColor is left as it was, and only the TextFit flag is stored. Its effective
        // value still comes from TextFit.FromSaved.
        TextColor = 0xFFFFFFFF;
        DefaultBackgroundType = "Image";
        KaraokeColor = 0xFFFFFF00;
        BorderColor = 0xFF000000;
        ActiveTextShadow = true;
        TextSize = Globals.ImmersiveTextSize;
        TextFit = true;
        DefaultReadMode = "Horizontal";
    }
}
