/*
 * Holds the app's shared constants: values sent to the server, identifiers for hymn types,
 * qualities and display options, and the names of stored preference keys. StoragePrefFor and
 * QualityPrefFor map a hymn type to its preference key. Donor, DonorService, FondosApi and
 * DownloadService read these values, so changing a string changes what is sent or matched there.
 */
namespace FenneVia.Core
{
    /// <summary>App-wide constants.</summary>
    public static class Globals
    {
        /// <summary>
        /// Sent as the "appType" form field in the background catalog request.
        /// </summary>
        public const string AppType = "HAP";
        /// <summary>
        /// Never sent as it stands. Both the donor and the catalog requests pass it through
        /// SecretBox.EncryptDataToSend and post the result as "appKeySecure".
        /// </summary>
        public const string AppAuth = "YOUR_APP_AUTH_KEY";
        /// <summary>
        /// Goes into every request's User-Agent as the product version next to "FenneViaWindows".
        /// </summary>
        public const string AppVersion = "1.0.3";
        public const string SupportEmail = "soporte@solnono.com";
        public const string PrivacyUrl = "https://www.solnono.com/politica-de-privacidad-apps";
        public const string WebSiteUrl = "https://www.solnono.com";
        public const string UpdateFeedUrl = "https://www.solnono.com/downloads/himnario/";

        public const string FileServer = "https://tallania.com";
        /// <summary>
        /// FondosApi always posts here. DonorService uses it only when the HIMNARIO_API_URL
        /// environment variable is unset or empty.
        /// </summary>
        public const string ApiServer = "https://api.tallania.com";

        /// <summary>
        /// These codes are the language values accepted by the Languages array below.
        /// </summary>
        public const string Spanish = "es";
        public const string English = "en";
        public const string Portuguese = "pt";

        /// <summary>
        /// Donor.FreeCeiling caps Cantado and Instrumental at MQ and Notas at HQ for non-donors.
        /// Alternativos, like any other type, has no ceiling.
        /// </summary>
        public const string Cantado = "Cantado";
        public const string Instrumental = "Instrumental";
        public const string Alternativos = "AlternateImgs";
        public const string Notas = "NotesImgs";

        /// <summary>
        /// Donor ranks qualities as LQ 0, MQ 1, HQ 2 and EHD 3, and any unknown string ranks 0. EHD
        /// is returned only for an active donor who asks for it on the notes stream.
        /// </summary>
        public const string QualityLow = "LQ";
        public const string QualityMedium = "MQ";
        public const string QualityHigh = "HQ";
        public const string QualityEnhanced = "EHD";

        public const string DefaultViewer = "MickeCastImgs";

        public const string Horizontal = "Horizontal";
        public const string Vertical = "Vertical";

        public const string StanzaModeAdapted = "adapted";
        public const string StanzaModeNormal = "normal";

        public const string Image = "Image";
        public const string Color = "Color";

        public const string ThemeSystem = "System";
        public const string ThemeLight = "Light";
        public const string ThemeDark = "Dark";

        public const string Single = "Single";
        public const string Random = "Random";
        public const string Sequential = "Sequential";

        public const string SlideAnimation = "SlideAnimationType";
        public const string BackFrontAnimation = "BacktoFrontAnimationType";
        public const string CubeAnimation = "CuboAnimationType";
        public const string FlipHorizontalAnimation = "FlipHorizontalAnimationType";
        public const string FlipPageAnimation = "FlipPageAnimationType";
        public const string TabletAnimation = "TabletAnimationType";

        public const string ViewerFondo = "Viewer";
        public const string AppFondo = "FondosApp";
        public const string FondosVisor = "FondosVisor";

        /// <summary>
        /// Every preset size, 23, 50 and 70, lies within the 20 to 150 range.
        /// </summary>
        public const int MaxTextSize = 150;
        public const int MinTextSize = 20;
        public const int DefaultTextSize = 50;
        public const int EasyTextSize = 23;
        public const int ImmersiveTextSize = 70;

        // Preference keys.
        public const string PrefFavorites = "FavoritesCSV";
        /// <summary>
        /// The string value, not the constant's name, is the key text. For example,
        /// PrefActiveKaraoke is "ActiveKareoke" and PrefDefaultBackgroundMode is "FondoType".
        /// </summary>
        public const string PrefPlayList = "PlayList";

        /// <summary>
        /// StoragePrefFor returns one of these four keys.
        /// </summary>
        public const string PrefCantadoStorage = "CantadoStorageLocation";
        public const string PrefInstrumentalStorage = "InstrumentalStorageLocation";
        public const string PrefAlternativeStorage = "AlternativeStorageLocation";
        public const string PrefNotasStorage = "NotasStorageLocation";

        /// <summary>
        /// QualityPrefFor returns one of these four keys. Their texts do not follow one pattern:
        /// Alternativos uses "AcesImgsQuality".
        /// </summary>
        public const string PrefQualityCantado = "CantadoQuality";
        public const string PrefQualityInstrumental = "InstrumentalQuality";
        public const string PrefQualityAlternative = "AcesImgsQuality";
        public const string PrefQualityNotas = "NotasQuality";

        public const string PrefDefaultAudioType = "DefaultAudioType";
        public const string PrefThemeMode = "ThemeMode";
        public const string PrefDefaultPlayMode = "DefaultPlayMode";
        public const string PrefDownloadFondos = "DownloadFondos";
        public const string PrefFirstTime = "FirstTime4";

        public const string PrefDefaultTextSize = "DefaultTextSize";
        public const string PrefTextFit = "TextFit";
        public const string PrefStanzaMode = "StanzaMode";
        public const string PrefActiveShadow = "ActiveShadow";
        public const string PrefActiveAutomaticSlide = "ActiveAutomaticSlide";
        public const string PrefActiveKaraoke = "ActiveKareoke";
        public const string PrefDownloadAudioOnPlay = "DownloadOnPlay";

        public const string PrefDefaultTextColor = "DefaultTextColor";
        public const string PrefDefaultKaraokeColor = "DefaultKareokeColor";
        public const string PrefDefaultHimnarioType = "DefaultHimnoType";
        public const string PrefDefaultAnimation = "AnimationType";
        public const string PrefDefaultReadMode = "DefaultReadMode";
        public const string PrefDefaultTextSlideMode = "DefaultTextSlideMode";
        public const string PrefDefaultBackgroundColor = "DefaultBackgroundColor";
        public const string PrefDefaultBorderColor = "DefaultBorderColor";
        public const string PrefDefaultBackgroundMode = "FondoType";
        public const string PrefUserLists = "UserLists";
        public const string PrefHymnVersion = "HymnVersion";

        public const string PrefBackdropVeil = "BackdropVeil";
        public const string PrefBackdropColors = "BackdropColors";
        public const string PrefBackdropDrift = "BackdropDrift";
        public const string PrefBackdropPerVerse = "BackdropPerVerse";
        public const string PrefProjectorScreen = "ProjectorScreen";

        public const string PrefDonorId = "DesktopDonorId";
        public const string PrefDonorPin = "DesktopDonorPin";
        public const string PrefDonorUntil = "DesktopDonorUntil";
        public const string PrefDonorLastCheck = "DesktopDonorLastCheck";

        public const string PrefDefaultLanguage = "DefaultLanguage";
        public const string PrefUseSystemLanguage = "UseSysLang";
        public const string PrefWindowState = "WindowState";

        /// <summary>
        /// Matching is exact and case-sensitive. "cantado", a language code or any other text
        /// throws ArgumentOutOfRangeException instead of returning a default key.
        /// </summary>
        public static string StoragePrefFor(string type) => type switch
        {
            Cantado => PrefCantadoStorage,
            Instrumental => PrefInstrumentalStorage,
            Alternativos => PrefAlternativeStorage,
            Notas => PrefNotasStorage,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

        /// <summary>
        /// Accepts the same four types as StoragePrefFor and throws the same way on anything else.
        /// </summary>
        public static string QualityPrefFor(string type) => type switch
        {
            Cantado => PrefQualityCantado,
            Instrumental => PrefQualityInstrumental,
            Alternativos => PrefQualityAlternative,
            Notas => PrefQualityNotas,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

        /// <summary>
        /// Lists Spanish, English and Portuguese in that order. As a static readonly array its
        /// elements can still be replaced at run time.
        /// </summary>
        public static readonly string[] Languages = { Spanish, English, Portuguese };
    }
}
