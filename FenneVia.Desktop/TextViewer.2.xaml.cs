/*
 * Shows a hymn's text either one stanza at a time with a swipe transition or as one scrolling
 * column. When the repository holds word timings that a KaraokeEngine accepts as consistent, a 40
 * ms tick advances the stanzas and highlights the current word. That tick reads either the shared
 * audio player's position or a private stopwatch ("slide alone"). LoadHymn resets per-hymn state
 * and calls LoadConfigurations, which copies the settings into the controls under the _loadingUi
 * guard and rebuilds the engine, stanza chips and backdrop; most menu handlers write a setting and
 * then call LoadConfigurations again. Player events reach the viewer through OnAudioBroadcast on
 * the dispatcher, and an optional picture backdrop cross-fades two image layers under a colored
 * veil. Release detaches the static and shared event subscriptions made in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>Text viewer: horizontal or vertical reading plus karaoke and autoplay.</summary>
public partial class TextViewer : UserControl, IHymnViewer
{
    private readonly HymnRepository _repo = AppServices.Repository;
    private readonly AppSettings _settings = AppServices.Settings;
    private readonly LocalFiles _files = AppServices.Files;
    private readonly AudioPlayer _player = AudioPlayer.Instance;
    /// <summary>
    /// Favorites live in the settings CSV, but the other user lists come from this store, built
    /// over the same settings object.
    /// </summary>
    private readonly UserListsStore _lists = new(AppServices.Settings);
    /// <summary>
    /// Decides, per verse key, which pool picture to show and which packed RGB veil color to paint;
    /// only its OnVerse, SetTitle and Start calls are used here.
    /// </summary>
    private readonly BackdropModel _backdrop = new();

    /// <summary>Downsized pictures, decoded once and shared by every viewer.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Windows.Media.Imaging.BitmapImage>
        Bitmaps = new();

    /// <summary>
    /// True between ShowBackdrop and HideBackdrop; ApplyBackdropSettings and OnBackdropVerse do
    /// nothing while it is false.
    /// </summary>
    private bool _showingBackdrop;
    private List<string> _pool = [];
    /// <summary>
    /// The stanza the backdrop last reacted to. RenderStanza compares against it, so the sentinel
    /// -2 differs from every value it can render, including -1 for the title.
    /// </summary>
    private int _backdropStanza = -2;
    /// <summary>
    /// Index into _pool of the picture on screen, or -1 when none is shown yet; ShowPicture then
    /// sets the bottom layer directly instead of cross-fading.
    /// </summary>
    private int _shownPicture = -1;
    /// <summary>
    /// Which layer receives the next picture; it flips after every cross-fade so the two layers
    /// take turns.
    /// </summary>
    private bool _frontIsNext;
    /// <summary>
    /// Veil color packed as 0xRRGGBB, unpacked by shifts in PaintVeil.
    /// </summary>
    private int _veilRgb;
    /// <summary>
    /// Veil opacity in percent; PaintVeil clamps it to 0..100 before turning it into alpha.
    /// </summary>
    private int _veilPercent;
    /// <summary>
    /// Guards StartDrift so repeated settings changes do not restart the endless animations from
    /// their start values.
    /// </summary>
    private bool _drifting;
    /// <summary>
    /// Assigned to VeilLayer in the constructor and then animated in place, so color changes never
    /// replace the brush object.
    /// </summary>
    private readonly SolidColorBrush _veilBrush = new(System.Windows.Media.Colors.Transparent);

    private Himno _hymn;
    private KaraokeEngine? _engine;
    /// <summary>
    /// True shows one stanza per slide in StanzaHost; false shows every stanza in VerticalScroller.
    /// </summary>
    private bool _horizontalReadMode = true;
    /// <summary>
    /// Axis for both the slide-in animation and the live drag offset: X when true, Y when false.
    /// </summary>
    private bool _horizontalSwipe = true;
    private string _audioType = "Cantado";
    private string _playMode = "Single";
    /// <summary>
    /// -1 is the title slide; otherwise an index into _hymn.Estrofas. RenderStanza is the only
    /// place it is written during normal display.
    /// </summary>
    private int _currentStanza = -1;
    /// <summary>
    /// Last word index rendered with a highlight. -2 never equals a Tick result, which is at least
    /// -1 when karaoke is off, so resetting to -2 forces the next Tick to re-render.
    /// </summary>
    private int _lastWord = -2;
    /// <summary>
    /// True only when timings exist, are non-empty and the engine reports them consistent; it
    /// controls whether the automatic buttons are visible.
    /// </summary>
    private bool _timesAvailable;
    /// <summary>
    /// Incremented by each animated slide so a finishing animation can tell whether a newer one has
    /// started since.
    /// </summary>
    private int _slideCount;
    /// <summary>
    /// True while Tick drives stanzas and highlights; manual stanza changes are refused while it
    /// and AutomaticSlideOn are both set.
    /// </summary>
    private bool _autoRunning;
    /// <summary>
    /// Slide alone runs karaoke with no audio: ClockMs is then _aloneOffsetMs plus the stopwatch's
    /// elapsed time.
    /// </summary>
    private bool _slideAlone;
    private double _aloneOffsetMs;
    private readonly System.Diagnostics.Stopwatch _aloneClock = new();
    /// <summary>
    /// True while the progress thumb is being dragged, so Tick leaves the slider and time text to
    /// the user.
    /// </summary>
    private bool _seeking;
    private bool _chromeVisible = true;
    /// <summary>
    /// _loaded makes the Loaded handler run once; _released makes every later Loaded a no-op after
    /// Release.
    /// </summary>
    private bool _loaded;
    private bool _released;

    /// <summary>
    /// 40 ms gives about 25 clock reads per second, and the highlight only redraws when the word
    /// actually changes.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(40) };

    /// <summary>Pointer dragging the stanza to change it.</summary>
    private Point _dragStart;
    private bool _dragging;
    private DateTime _dragStartedAt;
    /// <summary>
    /// One-shot timer that hides the toolbar and audio bar after an idle period set by
    /// StartChromeTimer.
    /// </summary>
    private readonly DispatcherTimer _chromeTimer = new();
    /// <summary>
    /// Filled by RenderVertical in word order; ScrollVerticalToWord indexes it by the engine's word
    /// number.
    /// </summary>
    private readonly List<System.Windows.Documents.Run> _verticalWordRuns = [];
    /// <summary>
    /// Starts true so control events raised while the XAML loads and while settings are pushed into
    /// controls are not written back to settings.
    /// </summary>
    private bool _loadingUi = true;

    /// <summary>
    /// Only wires events and reads defaults here; loading the hymn waits for the first Loaded, when
    /// the window and the layout sizes exist.
    /// </summary>
    public TextViewer(Himno hymn)
    {
        _hymn = hymn;
        InitializeComponent();
        // The owned veil brush is attached once; later veil changes animate its Color rather than
        // replacing the Background.
        VeilLayer.Background = _veilBrush;

        _audioType = _settings.DefaultAudioType;
        _playMode = _settings.DefaultPlayMode;

        _tick.Tick += (_, _) => Tick();
        // The chrome timer stops itself, so it fires at most once per StartChromeTimer; bars stay
        // up while the side menu is open.
        _chromeTimer.Tick += (_, _) =>
        {
            _chromeTimer.Stop();
            if (_chromeVisible && SideMenu.Visibility != Visibility.Visible)
                SetChromeVisible(false);
        };

        Loaded += (_, _) =>
        {
            // The viewer stays attached across navigations (hidden, not closed), so Loaded
            // can fire repeatedly and must not reload an already-working viewer.
            if (_loaded || _released) return;
            _loaded = true;
            if (Navigation.Main?.ViewerInBackground != true)
                Focus();
            // The full-screen button glyph mirrors the main window's state at load time.
            FullScreenButton.Content = IsFullScreen ? "\uE73F" : "\uE740";
            // LoadHymn runs before OnProjectorChanged so the chrome layout is computed with the
            // hymn's controls already configured.
            LoadHymn(_hymn);
            OnProjectorChanged();
        };

        // Before layout StageSurface has no height, so the credit is first sized against 700 and
        // then redone on every size change.
        DonorUi.UpdateCredit(CreditText, 700);
        StageSurface.SizeChanged += (_, _) => DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight);

        SizeChanged += (_, _) => ApplyChromeLayout();
        AudioBar.SizeChanged += (_, _) => ApplyChromeLayout();

        DonorUi.Changed += OnDonorChanged;
        Projector.Changed += OnProjectorChanged;

        // StanzaText is given a width explicitly (host width minus 64, never under 200; a 1000 px
        // host gives 936) because ApplyStanzaSize fits against that width.
        StanzaHost.SizeChanged += (_, _) =>
        {
            StanzaText.Width = Math.Max(200, StanzaHost.ActualWidth - 64);
            ApplyStanzaSize();
        };
        // The player, DonorUi and Projector outlive this control, so these subscriptions must be
        // undone in Release or the viewer keeps receiving their events.
        _player.Broadcast += OnAudioBroadcast;
    }

    // ---- IHymnViewer ---------------------------------------------------------------

    /// <summary>The projected surface: the slide, image, veil and drift all live here.</summary>
    public System.Windows.FrameworkElement Stage => StageSurface;

    /// <summary>
    /// Idempotent teardown: a second call returns at once, and the Loaded handler also refuses to
    /// reload after this.
    /// </summary>
    public void Release()
    {
        if (_released) return;
        _released = true;
        _player.Broadcast -= OnAudioBroadcast;
        DonorUi.Changed -= OnDonorChanged;
        Projector.Changed -= OnProjectorChanged;
        _tick.Stop();
        _chromeTimer.Stop();
        // Turns the screen keeper off, matching the Keep(true) made when a track becomes Ready.
        ScreenKeeper.Keep(false);
    }

    /// <summary>
    /// Falls back to the application's main window when the control is not currently in a window's
    /// visual tree.
    /// </summary>
    private Window HostWindow => Window.GetWindow(this) ?? Application.Current.MainWindow!;
    private static bool IsFullScreen => Navigation.Main?.IsFullScreen ?? false;

    // ---- Projector (whole-application output) ---------------------------------

    private static bool PreviewLayout => Projector.IsOpen;

    /// <summary>
    /// While the projector is open the bars are always forced visible (SetChromeVisible also ORs in
    /// PreviewLayout); otherwise only the layout is recomputed for the new stage.
    /// </summary>
    private void OnProjectorChanged()
    {
        Projector.UpdateButtons(ProjectorButton, BlankButton);
        if (PreviewLayout && !_chromeVisible)
            SetChromeVisible(true);
        else
            ApplyChromeLayout();
    }

    private void ProjectorButton_Click(object _, RoutedEventArgs e) =>
        Projector.Toggle(ProjectorButton, Toast);

    private void ProjectorButton_RightClick(object _, MouseButtonEventArgs e)
    {
        // Marked handled so the right-click goes no further than opening the screen chooser.
        e.Handled = true;
        Projector.ChooseScreen(ProjectorButton);
    }

    private void BlankButton_Click(object _, RoutedEventArgs e) => Projector.ToggleBlank();

    /// <summary>
    /// Dispatcher.Invoke runs the updates on the UI thread whichever thread raises DonorUi.Changed.
    /// </summary>
    private void OnDonorChanged() => Dispatcher.Invoke(() =>
    {
        DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight > 0 ? StageSurface.ActualHeight : 700);
        // Guarded so the programmatic slider and checkbox updates do not run their handlers and
        // write the same values back.
        _loadingUi = true;
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilLabel.Text = VeilLabel(_settings.BackdropVeil);
        BackdropColorsCheck.IsChecked = _settings.BackdropColors;
        BackdropDriftCheck.IsChecked = _settings.BackdropDrift;
        BackdropPerVerseCheck.IsChecked = _settings.BackdropPerVerse;
        _loadingUi = false;
        MarkDonorOptions();
        ApplyBackdropSettings();
    });

    // ---- Loading ------------------------------------------------------------------

    private void LoadHymn(Himno hymn)
    {
        // Every per-hymn cursor is reset: title slide, no highlighted word, slide alone off and
        // its clock zeroed.
        _hymn = hymn;
        _currentStanza = -1;
        _lastWord = -2;
        _slideAlone = false;
        _aloneClock.Reset();

        ToolbarTitle.Text = hymn.Titulo;
        if (HostWindow is { } window)
            window.Title = hymn.Titulo;

        // LoadConfigurations must run before StartChromeTimer, because the idle interval is
        // derived from the engine it builds.
        LoadConfigurations();
        RefreshFavoriteAndPlaylist();
        RefreshPlayerState();
        StartChromeTimer();
    }

    /// <summary>
    /// Re-applies every display setting from _settings and rebuilds the karaoke engine and chips;
    /// menu handlers call it after changing a setting, so it must stay safe to repeat.
    /// </summary>
    private void LoadConfigurations()
    {
        _loadingUi = true;
        // Plain string compares: any stored value other than "Horizontal" selects full-text
        // reading and vertical swipes.
        _horizontalReadMode = _settings.DefaultReadMode == "Horizontal";
        _horizontalSwipe = _settings.DefaultTextSlideMode == "Horizontal";

        var brush = ColorUtil.Brush(_settings.TextColor);
        int size = _settings.TextSize;

        // The shadow's geometry is fixed; only its color comes from BorderColor, and no shadow at
        // all is used when the option is off.
        System.Windows.Media.Effects.Effect? shadow = _settings.ActiveTextShadow
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 6, Direction = 315,
                Color = ColorUtil.FromArgb(_settings.BorderColor), Opacity = 1,
            }
            : null;

        StanzaText.Foreground = brush;
        StanzaText.Effect = shadow;
        // Same width rule as the StanzaHost SizeChanged handler, reapplied here because a settings
        // reload does not resize the host.
        StanzaText.Width = Math.Max(200, StanzaHost.ActualWidth - 64);
        ApplyStanzaSize();

        VerticalText.FontSize = size;
        VerticalText.Foreground = brush;
        VerticalText.Effect = shadow;

        // Redrawn with highlight -1, so no word is colored until Tick next runs.
        if (_horizontalReadMode)
        {
            StanzaHost.Visibility = Visibility.Visible;
            VerticalScroller.Visibility = Visibility.Collapsed;
            RenderStanza(_currentStanza, -1);
        }
        else
        {
            StanzaHost.Visibility = Visibility.Collapsed;
            VerticalScroller.Visibility = Visibility.Visible;
            RenderVertical(-1);
        }

        // Pictures sit over a black layer; HideBackdrop clears the pictures and veil when a solid
        // color is chosen instead.
        if (_settings.DefaultBackgroundType == "Image")
        {
            BackgroundLayer.Background = Brushes.Black;
            ShowBackdrop();
        }
        else
        {
            HideBackdrop();
            BackgroundLayer.Background = ColorUtil.Brush(_settings.BackgroundColor);
        }

        // Any play mode other than Random or Sequential shows the Single glyph.
        PlayModeButton.Content = _playMode switch
        {
            "Random" => "\uE8B1",
            "Sequential" => "\uE8EE",
            _ => "\uE8ED",
        };
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        // The glyph reflects whether the current audio type of this hymn is already on disk.
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        TextFitCheck.IsChecked = _settings.TextFit;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        ShadowCheck.IsChecked = _settings.ActiveTextShadow;
        MenuShadowColor.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        RadioBackgroundImage.IsChecked = _settings.DefaultBackgroundType == "Image";
        RadioBackgroundColor.IsChecked = _settings.DefaultBackgroundType != "Image";
        // The background-color item only applies to the color background, and the backdrop rows
        // only to the picture background.
        MenuBackgroundColor.Visibility = RadioBackgroundColor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropMenuRows.Visibility = RadioBackgroundImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilLabel.Text = VeilLabel(_settings.BackdropVeil);
        BackdropColorsCheck.IsChecked = _settings.BackdropColors;
        BackdropDriftCheck.IsChecked = _settings.BackdropDrift;
        BackdropPerVerseCheck.IsChecked = _settings.BackdropPerVerse;
        RadioReadStanza.IsChecked = _horizontalReadMode;
        RadioReadFull.IsChecked = !_horizontalReadMode;
        // The transition choice is hidden in full-text reading, where no slide animation runs.
        TransitionGroup.Visibility = _horizontalReadMode ? Visibility.Visible : Visibility.Collapsed;
        RadioTransitionHorizontal.IsChecked = _horizontalSwipe;
        RadioTransitionVertical.IsChecked = !_horizontalSwipe;

        // English hides the slide and notes hymnals; the old-hymnal number is offered only outside
        // English and Portuguese and only when the hymn has one.
        bool isEn = _settings.Language == "en";
        MenuSlidesHymnal.Visibility = isEn ? Visibility.Collapsed : Visibility.Visible;
        MenuNotesHymnal.Visibility = isEn ? Visibility.Collapsed : Visibility.Visible;
        MenuOldHymnal.Visibility = !isEn && _settings.Language != "pt" && _hymn.Old.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // InitViewerHelper may start the automatic modes, and BuildStanzaChips depends on the read
        // mode just set; the guard is lifted only after both.
        MarkDonorOptions();
        InitViewerHelper();
        BuildStanzaChips();
        _loadingUi = false;
    }

    // ---- Stanza chips ---------------------------------------------------------------

    private void BuildStanzaChips()
    {
        // Chip i selects stanza i - 1, so the leading "T" chip maps to -1, the title. Stanzas
        // [verse, "Coro: …", verse] give T, 1, Coro, 2, since a chorus does not advance the verse
        // number.
        var chips = new List<string>();
        if (_horizontalReadMode)
        {
            chips.Add("T");
            int verse = 0;
            foreach (var stanza in _hymn.Estrofas)
            {
                var head = stanza.TrimStart();
                chips.Add(head.StartsWith("Coro:", StringComparison.Ordinal) ||
                          head.StartsWith("Côro:", StringComparison.Ordinal)
                    ? "Coro"
                    : (++verse).ToString());
            }
        }

        // Full-text reading passes an empty list, which leaves no chips and hides the strip.
        Chips.Build(StanzaChips, chips, chip => GoToStanza(chip - 1));
        StanzaChips.Visibility = chips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectStanzaChip();
    }

    /// <summary>
    /// The title and any out-of-range stanza select chip 0; otherwise the chip is one past the
    /// stanza index.
    /// </summary>
    private void SelectStanzaChip() =>
        Chips.Select(StanzaChips, _currentStanza < 0 || _currentStanza >= _hymn.Estrofas.Count
            ? 0
            : _currentStanza + 1);

    /// <summary>
    /// Refused during automatic sliding. The chip is reselected in every case, so a refused click
    /// falls back to the chip of the stanza actually shown.
    /// </summary>
    private void GoToStanza(int stanza)
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
            Toast.Show(Strings.T("disabled_options_txt"));
        else if (stanza != _currentStanza)
            ShowStanza(stanza, stanza > _currentStanza ? 1 : -1, animate: true);
        SelectStanzaChip();
    }

    // ---- Easy reading backdrop ------------------------------------------------------

    private static string VeilLabel(int percent) =>
        DonorUi.Mark(Strings.Format("backdrop_veil_menu", percent), !DonorUi.IsDonor);

    /// <summary>
    /// Non-donors still see the options, marked and dimmed to 0.6; the click handlers enforce the
    /// restriction.
    /// </summary>
    private void MarkDonorOptions()
    {
        bool locked = !DonorUi.IsDonor;
        BackdropColorsCheck.Content = DonorUi.Mark(Strings.T("backdrop_colors_label"), locked);
        BackdropDriftCheck.Content = DonorUi.Mark(Strings.T("backdrop_drift_label"), locked);
        BackdropPerVerseCheck.Content = DonorUi.Mark(Strings.T("backdrop_per_verse_label"), locked);
        BackdropMenuRows.Opacity = locked ? 0.6 : 1.0;
    }

    /// <summary>
    /// Rebuilds the engine for the current hymn and downgrades _timesAvailable when the timings are
    /// empty or inconsistent, so every automatic feature hides together.
    /// </summary>
    private void InitViewerHelper()
    {
        _timesAvailable = _repo.HasTextTimes(_hymn);
        _engine = null;
        if (_timesAvailable)
        {
            var times = _repo.GetTimesText(_hymn);
            if (times is { Count: > 0 })
            {
                _engine = new KaraokeEngine(_hymn.Titulo, _hymn.Estrofas, times);
                _timesAvailable = _engine.IsConsistent;
            }
            else
                _timesAvailable = false;
        }

        var visibility = _timesAvailable ? Visibility.Visible : Visibility.Collapsed;
        AutoSlideButton.Visibility = visibility;
        KaraokeButton.Visibility = visibility;
        SlideAloneButton.Visibility = visibility;
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;

        // The word-step buttons exist only for slide alone; StartSlideAlone shows them again when
        // karaoke is on.
        if (!_slideAlone)
        {
            PreviousWordButton.Visibility = Visibility.Collapsed;
            NextWordButton.Visibility = Visibility.Collapsed;
        }

        // Automatic display resumes only when the player is already on this hymn; otherwise it is
        // stopped, except that a running slide alone is left untouched.
        if (_player.IsPlayingHymn(_hymn) && _timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
            StartAutomatic();
        else if (!_slideAlone)
            StopAutomatic();
    }

    /// <summary>
    /// Each call reshuffles the pool, so re-entering picture mode starts from a fresh order.
    /// </summary>
    private void ShowBackdrop()
    {
        _pool = BackdropModel.Shuffle(AppServices.ViewerBackgroundPool());
        // The static cache is emptied once it exceeds 16 decoded pictures, keeping memory bounded
        // across hymns and viewers.
        if (Bitmaps.Count > 16)
            Bitmaps.Clear();

        // The first eight pictures of the new order are decoded on a worker thread so the first
        // verse changes find them in the cache.
        var prefetch = _pool.Take(8).ToList();
        Task.Run(() =>
        {
            foreach (var path in prefetch)
                BitmapFor(path);
        });

        // The model is restarted with the hymn title and the pool size before any verse key is
        // asked for.
        _backdrop.SetTitle(_hymn.Titulo);
        _backdrop.Start(_pool.Count);

        _showingBackdrop = true;
        _shownPicture = -1;
        _frontIsNext = false;
        // Both layers are cleared and the pending fade on the upper layer is cancelled, so the
        // first ShowPicture sets the bottom layer without a transition.
        BackgroundImage.Source = null;
        BackgroundImageNext.BeginAnimation(OpacityProperty, null);
        BackgroundImageNext.Opacity = 0;
        BackgroundImageNext.Source = null;
        BackgroundImage.Visibility = Visibility.Visible;
        BackgroundImageNext.Visibility = Visibility.Visible;

        // Recording the current stanza now keeps RenderStanza from requesting the same verse's
        // picture a second time.
        _backdropStanza = _horizontalReadMode ? _currentStanza : -2;
        ApplyBackdropSettings();
        OnBackdropVerse();
    }

    /// <summary>
    /// Stops drift and the veil animation and returns the brush to transparent, so a color
    /// background shows no tint.
    /// </summary>
    private void HideBackdrop()
    {
        _showingBackdrop = false;
        StopDrift();
        BackgroundImage.Visibility = Visibility.Collapsed;
        BackgroundImageNext.Visibility = Visibility.Collapsed;
        BackgroundImage.Source = null;
        BackgroundImageNext.Source = null;
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = System.Windows.Media.Colors.Transparent;
    }

    /// <summary>Decoded once and reused, so a settings change never re-reads the disk.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? BitmapFor(string path)
    {
        // Cache hits return at once. A failed decode (null) is not stored, so the same path is
        // tried again on its next use.
        if (Bitmaps.TryGetValue(path, out var cached))
            return cached;
        var bitmap = Pictures.FromFile(path, 1920);
        if (bitmap is not null)
            Bitmaps[path] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// Takes only the veil color from the model, since the picture does not change with these
    /// settings, and paints it at once because the user is adjusting it.
    /// </summary>
    private void ApplyBackdropSettings()
    {
        if (!_showingBackdrop)
            return;
        _veilPercent = _settings.BackdropVeil;
        _veilRgb = _backdrop.OnVerse(VerseKey(), _settings.BackdropPerVerse, _settings.BackdropColors).Item2;
        PaintVeil(animate: false);
        if (_settings.BackdropDrift)
            StartDrift();
        else
            StopDrift();
    }

    /// <summary>
    /// In full-text reading, and on the title slide, the title is the key, so the whole hymn shares
    /// one picture and veil.
    /// </summary>
    private string VerseKey() =>
        _horizontalReadMode && _currentStanza >= 0 && _currentStanza < _hymn.Estrofas.Count
            ? _hymn.Estrofas[_currentStanza]
            : _hymn.Titulo;

    /// <summary>
    /// The veil animates only when the model returns a new color; ShowPicture itself ignores a
    /// request for the picture already shown.
    /// </summary>
    private void OnBackdropVerse()
    {
        if (!_showingBackdrop)
            return;

        var (picture, veil) = _backdrop.OnVerse(VerseKey(), _settings.BackdropPerVerse, _settings.BackdropColors);
        if (veil != _veilRgb)
        {
            _veilRgb = veil;
            PaintVeil(animate: true);
        }
        ShowPicture(picture);
    }

    /// <summary>
    /// The index wraps over the pool: with 5 pictures, index 7 shows picture 2. An empty pool or
    /// the same index leaves the screen as it is.
    /// </summary>
    private void ShowPicture(int index)
    {
        if (_pool.Count == 0 || index == _shownPicture)
            return;

        var bitmap = BitmapFor(_pool[index % _pool.Count]);
        bool first = _shownPicture < 0;
        _shownPicture = index;
        if (first)
        {
            BackgroundImage.Source = bitmap;
            return;
        }

        // With _frontIsNext false the upper layer takes the picture and fades in over the lower
        // one; next time the lower layer takes it and the upper layer fades out to reveal it.
        var incoming = _frontIsNext ? BackgroundImage : BackgroundImageNext;
        incoming.Source = bitmap;
        FadeNextTo(incoming == BackgroundImageNext ? 1 : 0);
        _frontIsNext = !_frontIsNext;
    }

    /// <summary>
    /// The base value is set first and the animation uses FillBehavior.Stop, so after 1.4 s the
    /// layer rests at the target. Starting from the current opacity lets an interrupted fade
    /// continue smoothly.
    /// </summary>
    private void FadeNextTo(double opacity)
    {
        var from = BackgroundImageNext.Opacity;
        BackgroundImageNext.Opacity = opacity;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(from, opacity, TimeSpan.FromSeconds(1.4))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };
        BackgroundImageNext.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Alpha is round(255 × percent / 100): 40 % gives 102. The byte casts keep the low 8 bits of
    /// each shift, so 0x336699 gives R 0x33, G 0x66, B 0x99.
    /// </summary>
    private void PaintVeil(bool animate)
    {
        byte alpha = (byte)Math.Round(255 * Math.Clamp(_veilPercent, 0, 100) / 100.0);
        var target = System.Windows.Media.Color.FromArgb(
            alpha, (byte)(_veilRgb >> 16), (byte)(_veilRgb >> 8), (byte)_veilRgb);
        var current = _veilBrush.Color;

        // The running animation is removed and the base color set before any new animation, so
        // when the new one stops the brush rests on the target.
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = target; // never leave a stale transparent end value sitting under the easing
        // The 0.9 s animation starts from the color the viewer was showing, so a change mid-fade
        // does not jump.
        if (animate && current != target)
            _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new System.Windows.Media.Animation.ColorAnimation(current, target, TimeSpan.FromSeconds(0.9))
                { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
    }

    /// <summary>A slow, endless zoom and pan of the backdrop.</summary>
    private void StartDrift()
    {
        // Runs once until StopDrift. The scale breathes between 1.06 and 1.18 over 22 s and
        // reverses forever.
        if (_drifting)
            return;
        _drifting = true;
        TimeSpan cycle = TimeSpan.FromSeconds(22);
        System.Windows.Media.Animation.DoubleAnimation Motion(double from, double to) => new(from, to, cycle)
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };

        // Pan is 1.2 % of the drift host width, at least 8 px, with vertical travel two thirds of
        // it: a 1600 px host pans ±19.2 px by ±12.8 px. Before layout 1000 px is assumed.
        double width = Math.Max(8, (DriftHost.ActualWidth > 0 ? DriftHost.ActualWidth : 1000) * 0.012);
        double height = width * 2 / 3;
        DriftScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Motion(1.06, 1.18));
        DriftScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Motion(1.06, 1.18));
        DriftTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Motion(-width, width));
        // The vertical pan runs opposite to the horizontal one, so the picture moves diagonally.
        DriftTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Motion(height, -height));
    }

    /// <summary>
    /// Removing the animations alone would leave the transforms at their old base values, so scale
    /// and offset are reset explicitly.
    /// </summary>
    private void StopDrift()
    {
        _drifting = false;
        DriftScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        DriftScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        DriftTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        DriftTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        DriftScale.ScaleX = 1;
        DriftScale.ScaleY = 1;
        DriftTranslate.X = 0;
        DriftTranslate.Y = 0;
    }

    /// <summary>Applies and saves immediately, so the veil dims the very image on screen.</summary>
    private void BackdropVeilSlider_ValueChanged(object _, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic value changes are ignored; donor gating happens in the preview mouse and
        // key handlers before the value can move.
        if (_loadingUi)
            return;
        // The model clamps the rounded value before it is saved, labeled and painted, so an
        // out-of-range slider value never reaches the veil.
        int percent = BackdropModel.ClampVeil((int)Math.Round(e.NewValue));
        _settings.BackdropVeil = percent;
        BackdropVeilLabel.Text = VeilLabel(percent);
        _veilPercent = percent;
        PaintVeil(animate: false);
    }

    /// <summary>Donor-only options; a refused click puts the box back as it was.</summary>
    private bool BackdropAllowed(System.Windows.Controls.CheckBox box)
    {
        // Click fires after the checkbox has already toggled, so a refusal inverts IsChecked to
        // restore the state the user saw.
        if (DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            return true;
        box.IsChecked = box.IsChecked != true;
        return false;
    }

    /// <summary>Dragging the thumb moves the veil with it; refusing there keeps the band static.</summary>
    private void BackdropVeilSlider_PreviewMouseDown(object _, MouseButtonEventArgs e)
    {
        // Handling the press stops the slider from ever starting a drag or a click-to-move for
        // non-donors.
        if (!DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            e.Handled = true;
    }

    /// <summary>Keyboard nudges the slider without a mouse, so it is gated the same way.</summary>
    private void BackdropVeilSlider_PreviewKeyDown(object _, KeyEventArgs e)
    {
        // Only the keys a slider reacts to are gated; other keys pass through to the viewer's
        // shortcuts.
        bool nudge = e.Key is Key.Left or Key.Right or Key.Up or Key.Down
            or Key.PageUp or Key.PageDown or Key.Home or Key.End;
        if (nudge && !DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            e.Handled = true;
    }

    private void BackdropColorsCheck_Click(object _, RoutedEventArgs _2)
    {
        if (!BackdropAllowed(BackdropColorsCheck))
            return;
        // The new value is saved before ApplyBackdropSettings reads it back from settings.
        _settings.BackdropColors = BackdropColorsCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropDriftCheck_Click(object _, RoutedEventArgs _2)
    {
        if (!BackdropAllowed(BackdropDriftCheck))
            return;
        _settings.BackdropDrift = BackdropDriftCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropPerVerseCheck_Click(object _, RoutedEventArgs _2)
    {
        if (!BackdropAllowed(BackdropPerVerseCheck))
            return;
        // Per-verse changes which picture the current verse maps to, so the full OnBackdropVerse
        // runs rather than only the veil update.
        _settings.BackdropPerVerse = BackdropPerVerseCheck.IsChecked == true;
        OnBackdropVerse();
    }

    // ---- Rendering stanzas --------------------------------------------------------

    private System.Windows.Media.Brush GuideBrush => ColorUtil.Brush(_settings.KaraokeColor);

    /// <summary>One stanza with the guided word highlighted; the title when the stanza is out of range.</summary>
    private void RenderStanza(int stanza, int highlightWord)
    {
        // Writing _currentStanza here means every redraw, including the title, also updates the
        // chip selection and the backdrop.
        _currentStanza = stanza;
        if (_showingBackdrop && _horizontalReadMode && stanza != _backdropStanza)
        {
            _backdropStanza = stanza;
            OnBackdropVerse();
        }
        SelectStanzaChip();
        StanzaText.Inlines.Clear();
        // Any index outside the stanzas, such as -1, shows the title.
        if (stanza < 0 || stanza >= _hymn.Estrofas.Count)
        {
            StanzaText.Inlines.Add(new System.Windows.Documents.Run(_hymn.Titulo));
            return;
        }

        var text = _hymn.Estrofas[stanza];
        // The word is highlighted only when the engine places it in this stanza and it is not an
        // unsung label; otherwise the stanza is drawn plainly.
        var position = _engine?.Locate(highlightWord);
        if (position is not { } where || where.Stanza != stanza || _engine!.IsUnsungLabel(where))
        {
            StanzaText.Inlines.Add(new System.Windows.Documents.Run(text));
            return;
        }

        // Three runs split the stanza around the word; a word at Start 6, Length 5 gives [0..6),
        // [6..11) colored and [11..end).
        StanzaText.Inlines.Add(new System.Windows.Documents.Run(text[..where.Start]));
        StanzaText.Inlines.Add(new System.Windows.Documents.Run(text.Substring(where.Start, where.Length)) { Foreground = GuideBrush });
        StanzaText.Inlines.Add(new System.Windows.Documents.Run(text[(where.Start + where.Length)..]));
    }

    /// <summary>Every stanza kept together with a highlighted, scrolled-to word.</summary>
    private void RenderVertical(int highlightWord)
    {
        // Rebuilds the whole document on each call; the word runs list is cleared with it so its
        // indexes stay aligned with the new runs.
        VerticalText.Inlines.Clear();
        _verticalWordRuns.Clear();
        VerticalText.Inlines.Add(new System.Windows.Documents.Run(_hymn.Titulo + "\n\n") { FontWeight = FontWeights.SemiBold });

        for (int i = 0; i < _hymn.Estrofas.Count; i++)
        {
            var stanza = _hymn.Estrofas[i];
            // Without an engine each stanza is a single run, and no word runs are recorded for
            // scrolling.
            if (_engine is null)
            {
                VerticalText.Inlines.Add(new System.Windows.Documents.Run(stanza + "\n\n"));
                continue;
            }

            // Words run from this stanza's first word to the next stanza's first word, or to
            // WordCount for the last stanza.
            int cursor = 0;
            int from = _engine.FirstWordOfStanza(i);
            int to = i + 1 < _hymn.Estrofas.Count ? _engine.FirstWordOfStanza(i + 1) : _engine.WordCount;
            for (int w = from; w < to; w++)
            {
                // The text between words is added as plain runs, and cursor ends after the last
                // word so the remaining tail and a blank line close the stanza.
                var where = _engine.Locate(w)!.Value;
                if (where.Start > cursor)
                    VerticalText.Inlines.Add(new System.Windows.Documents.Run(stanza[cursor..where.Start]));
                var run = new System.Windows.Documents.Run(stanza.Substring(where.Start, where.Length));
                if (w == highlightWord && !_engine.IsUnsungLabel(where))
                    run.Foreground = GuideBrush;
                VerticalText.Inlines.Add(run);
                _verticalWordRuns.Add(run);
                cursor = where.Start + where.Length;
            }
            VerticalText.Inlines.Add(new System.Windows.Documents.Run(stanza[cursor..] + "\n\n"));
        }
    }

    /// <summary>
    /// Ignores indexes outside the runs list, which includes -1 when karaoke is off.
    /// </summary>
    private void ScrollVerticalToWord(int word)
    {
        if (word < 0 || word >= _verticalWordRuns.Count)
            return;
        try
        {
            var rect = _verticalWordRuns[word].ContentStart.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
            // An empty rect means the run has no position yet, so no scroll happens.
            if (rect.IsEmpty)
                return;
            // The word is brought to one third of the viewport from the top, so the upcoming lines
            // stay visible below it. The rect is in the text's own coordinates, which are already
            // the scroller's content coordinates.
            double target = rect.Top - VerticalScroller.ViewportHeight / 3;
            // Example: a 600 px viewport and a word whose top is at 900 give offset 700; negative
            // targets clamp to 0.
            VerticalScroller.ScrollToVerticalOffset(Math.Max(0, target));
        }
        catch (Exception)
        {
            // The run may not be laid out yet.
        }
    }

    // ---- Slides: navigation and the swipe transition -------------------------------

    /// <param name="animate">Whether the stanza slides in rather than appearing at once.</param>
    private void ShowStanza(int stanza, int direction, bool animate)
    {
        // Ignored in full-text reading, where there is no single stanza to show.
        if (!_horizontalReadMode)
            return;

        // Wraps across the title: with 4 stanzas, going past stanza 3 (4) shows the title (-1),
        // and going back from the title (-2) shows stanza 3.
        int count = _hymn.Estrofas.Count;
        if (stanza >= count)
            stanza = -1;
        else if (stanza < -1)
            stanza = count - 1;

        // Renders with _lastWord so the highlight survives the change; Tick sets _lastWord before
        // calling here.
        RenderStanza(stanza, _lastWord);
        if (!animate)
            return;

        // A positive direction brings the stanza in from the right or the bottom, a negative one
        // from the left or the top.
        double extent = _horizontalSwipe ? StanzaHost.ActualWidth : StanzaHost.ActualHeight;
        double from = direction >= 0 ? extent : -extent;
        var axis = _horizontalSwipe ? System.Windows.Media.TranslateTransform.XProperty : System.Windows.Media.TranslateTransform.YProperty;

        // Any earlier slide and any leftover drag offset are cleared first, so the new slide
        // starts cleanly on one axis.
        StanzaTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        StanzaTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        StanzaTranslate.X = 0;
        StanzaTranslate.Y = 0;

        int slide = ++_slideCount;
        // The slide is drawn from a bitmap cache while it moves; FillBehavior.Stop returns the
        // transform to its base value 0 when it ends.
        StanzaSlide.CacheMode = new System.Windows.Media.BitmapCache();
        var slide0 = new System.Windows.Media.Animation.DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };
        slide0.Completed += (_, _) =>
        {
            // A newer slide may already own the cache; only restore when this is still the latest.
            if (slide == _slideCount)
                StanzaSlide.CacheMode = null;
        };
        StanzaTranslate.BeginAnimation(axis, slide0);
    }

    private void NextStanzaManual()
    {
        // Manual moves would fight the timings while the engine is placing stanzas, so they are
        // refused with a notice.
        if (_autoRunning && _settings.AutomaticSlideOn)
        {
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        ShowStanza(_currentStanza + 1, 1, animate: true);
    }

    private void PreviousStanzaManual()
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
        {
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        ShowStanza(_currentStanza - 1, -1, animate: true);
    }

    // ---- Timing and the automatic modes -------------------------------------------

    /// <summary>Elapsed time for karaoke: the full song, or the slide-alone clock.</summary>
    private double ClockMs()
    {
        // Slide alone starts at the engine's first word time, so its clock is the offset plus the
        // stopwatch's elapsed time.
        if (_slideAlone)
            return _aloneOffsetMs + _aloneClock.Elapsed.TotalMilliseconds;
        // When the player is on another hymn or idle the clock reads 0.
        return _player.IsPlayingHymn(_hymn) ? _player.PositionMs : 0;
    }

    private void StartAutomatic()
    {
        // Needs the engine; without it there are no timings to follow.
        if (_engine is null)
            return;
        _autoRunning = true;
        // Resetting _lastWord forces the first tick to draw the highlight.
        _lastWord = -2;
        if (!_tick.IsEnabled)
            _tick.Start();
    }

    /// <summary>
    /// Clears the highlight by re-rendering the current view with word -1.
    /// </summary>
    private void StopAutomatic()
    {
        _autoRunning = false;
        _lastWord = -2;
        if (_horizontalReadMode)
            RenderStanza(_currentStanza, -1);
        else
            RenderVertical(-1);
        // The tick keeps running while this hymn's audio plays or slide alone runs, because it
        // also drives the progress bar.
        if (!_player.IsPlayingHymn(_hymn) && !_slideAlone)
            _tick.Stop();
    }

    private void Tick()
    {
        double millis = ClockMs();

        // During a drag the slider shows the user's position instead of the clock's.
        if (!_seeking)
        {
            AudioProgress.Value = Math.Min(AudioProgress.Maximum, millis);
            TimeProgress.Text = TextUtil.FormatDuration(millis);
        }

        // Slide alone ends on its own 1.5 s after the last timed moment.
        if (_slideAlone && _engine is not null && millis > _engine.TotalMs + 1500)
        {
            StopSlideAlone();
            return;
        }

        if (!_autoRunning || _engine is null)
            return;

        // With karaoke off the word is -1, so only stanza changes are drawn.
        int word = _settings.KaraokeOn ? _engine.WordIndexAt(millis) : -1;
        if (_horizontalReadMode)
        {
            int stanza = _settings.AutomaticSlideOn ? _engine.StanzaAt(millis) : _currentStanza;
            if (_settings.AutomaticSlideOn && _currentStanza < 0)
                stanza = _engine.StanzaAt(millis);

            // On a stanza change _lastWord is updated first so ShowStanza renders the new stanza
            // already highlighted; otherwise only a word change redraws.
            if (stanza != _currentStanza)
            {
                _lastWord = word;
                ShowStanza(stanza, stanza > _currentStanza ? 1 : -1, animate: true);
            }
            else if (word != _lastWord)
            {
                _lastWord = word;
                RenderStanza(_currentStanza, word);
            }
        }
        else if (word != _lastWord)
        {
            _lastWord = word;
            RenderVertical(word);
            if (_settings.AutomaticSlideOn)
                ScrollVerticalToWord(word);
        }
    }

    // ---- Slide alone ---------------------------------------------------------------

    private void StartSlideAlone()
    {
        // Needs the engine; slide alone also stops any audio first, since both cannot drive the
        // clock.
        if (_engine is null)
            return;
        if (_player.IsPlaying)
            _player.CloseService();

        _slideAlone = true;
        // The clock starts at the first timed word instead of 0.
        _aloneOffsetMs = _engine.FirstWordMs;
        _aloneClock.Restart();
        SlideAloneButton.Content = "\uE71A";

        // Word stepping is offered only when karaoke is on; the transport buttons are hidden
        // because no audio plays.
        var chapterVisibility = _settings.KaraokeOn ? Visibility.Visible : Visibility.Collapsed;
        PreviousWordButton.Visibility = chapterVisibility;
        NextWordButton.Visibility = chapterVisibility;
        PlayPreviousButton.Visibility = Visibility.Collapsed;
        PlayPauseButton.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Collapsed;
        PlayNextButton.Visibility = Visibility.Collapsed;

        // The progress bar spans the engine's timing length, so seeking works on the silent clock
        // too.
        AudioProgress.Maximum = _engine.TotalMs;
        AudioProgress.IsEnabled = true;
        TimeTotal.Text = TextUtil.FormatDuration(_engine.TotalMs);
        Toast.Show(Strings.T("slide_alone_start_txt"));

        // Starting from the title lets Tick pick the first stanza from the clock.
        _currentStanza = -1;
        StartAutomatic();
    }

    /// <summary>
    /// Undoes StartSlideAlone's visibility changes before StopAutomatic and the bar reset.
    /// </summary>
    private void StopSlideAlone()
    {
        _slideAlone = false;
        _aloneClock.Reset();
        SlideAloneButton.Content = "\uE916";

        PreviousWordButton.Visibility = Visibility.Collapsed;
        NextWordButton.Visibility = Visibility.Collapsed;
        PlayPreviousButton.Visibility = Visibility.Visible;
        PlayPauseButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Visible;
        PlayNextButton.Visibility = Visibility.Visible;

        StopAutomatic();
        ResetProgressBar();
        Toast.Show(Strings.T("slide_alone_end_txt"));
    }

    private void ResetProgressBar()
    {
        AudioProgress.Value = 0;
        AudioProgress.IsEnabled = false;
        TimeProgress.Text = Strings.T("time_placeholder");
        TimeTotal.Text = Strings.T("time_placeholder");
        PlayPauseButton.Content = "\uE768";
    }

    /// <summary>
    /// Progress and the tick are driven only when the player is on this hymn; a duration of 0 still
    /// gets a maximum of 1000.
    /// </summary>
    private void RefreshPlayerState()
    {
        if (_player.IsPlayingHymn(_hymn))
        {
            double duration = _player.DurationMs;
            AudioProgress.Maximum = duration > 0 ? duration : 1000;
            AudioProgress.IsEnabled = true;
            TimeTotal.Text = TextUtil.FormatDuration(duration);
            PlayPauseButton.Content = _player.IsRunning ? "\uE769" : "\uE768";
            if (!_tick.IsEnabled)
                _tick.Start();
        }
        else if (!_slideAlone)
            ResetProgressBar();

        // The play-mode glyph follows whatever the player is actually doing, which can differ from
        // the saved default.
        if (_player.IsPlaying)
        {
            _playMode = _player.IsRandomPlaying ? "Random"
                : _player.IsSequentialPlaying ? "Sequential" : "Single";
            PlayModeButton.Content = _playMode switch
            {
                "Random" => "\uE8B1",
                "Sequential" => "\uE8EE",
                _ => "\uE8ED",
            };
        }
    }

    /// <summary>
    /// BeginInvoke posts the handling to the UI thread without waiting. Ready with a track whose
    /// Identifier is not this hymn means the queue moved on, so the viewer loads the hymn at
    /// track.Index + 1.
    /// </summary>
    private void OnAudioBroadcast(AudioEvent audioEvent, AudioTrack? track) => Dispatcher.BeginInvoke(() =>
    {
        switch (audioEvent)
        {
            case AudioEvent.Ready:
                BusyVeil.Visibility = Visibility.Collapsed;
                if (track is not null && track.Identifier != _hymn.NumeroHimno)
                {
                    var next = _repo.Find(track.Index + 1);
                    if (next is not null)
                    {
                        // LoadHymn rebuilds the engine, and its InitViewerHelper starts the
                        // automatic modes if the player is on the new hymn.
                        LoadHymn(_repo.LoadFull(next));
                        return;
                    }
                }
                RefreshPlayerState();
                DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
                Toast.Show(Strings.T("playing_msg"));
                ScreenKeeper.Keep(true);
                if (_timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
                {
                    // Starting from the title lets the first tick choose the stanza from the
                    // playback position.
                    _currentStanza = -1;
                    StartAutomatic();
                }
                break;

            case AudioEvent.Error:
                BusyVeil.Visibility = Visibility.Collapsed;
                Toast.Show(Strings.T("audio_no_longer_available_msg"));
                StopAutomatic();
                ResetProgressBar();
                break;

            case AudioEvent.Finished:
                StopAutomatic();
                ResetProgressBar();
                // A queue that continues shows the busy veil until the next track reports Ready.
                if (_player.PlayingQueue)
                    BusyVeil.Visibility = Visibility.Visible;
                break;

            case AudioEvent.Closed:
                BusyVeil.Visibility = Visibility.Collapsed;
                ScreenKeeper.Keep(false);
                // Closing audio does not end a slide alone, which runs on its own clock.
                if (!_slideAlone)
                {
                    StopAutomatic();
                    ResetProgressBar();
                }
                break;

            case AudioEvent.StateChanged:
                RefreshPlayerState();
                break;
        }
    });

    // ---- Transport ------------------------------------------------------------------

    private void PlayPauseButton_Click(object _, RoutedEventArgs _2) => ProcessHymnAudio();

    /// <summary>The shared play/retry action of a text slide, also reusable from the keyboard.</summary>
    private void ProcessHymnAudio()
    {
        // On this hymn the button toggles pause and resume; otherwise it starts fresh playback.
        if (_player.IsPlayingHymn(_hymn))
        {
            if (_player.IsRunning)
            {
                _player.OnPause();
                PlayPauseButton.Content = "\uE768";
            }
            else
            {
                _player.OnPlay();
                PlayPauseButton.Content = "\uE769";
            }
            return;
        }

        if (_slideAlone)
            StopSlideAlone();

        var lang = _settings.Language;
        var track = AudioTrack.For(_hymn, lang, _audioType, _files);
        BusyVeil.Visibility = Visibility.Visible;
        // The saved default play mode, not the previous queue, decides how the new playback is
        // built.
        _playMode = _settings.DefaultPlayMode;
        _player.CloseService();

        switch (_playMode)
        {
            // Random puts the current hymn first, then every other hymn in an order given by
            // random sort keys.
            case "Random":
                var others = _repo.Himnos.Where(h => h.NumeroHimno != _hymn.NumeroHimno)
                    .OrderBy(_ => Random.Shared.Next());
                var shuffled = new List<AudioTrack> { track };
                shuffled.AddRange(AudioPlayer.TracksFor(others, _audioType));
                _player.IsRandomPlaying = true;
                _player.IsSequentialPlaying = false;
                _player.SetQueue(shuffled);
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("random_play_text"));
                break;
            case "Sequential":
                // Sequential skips the first _hymn.Index entries of the repository list and queues
                // the rest in order.
                var remaining = _repo.Himnos.Skip(_hymn.Index);
                _player.IsRandomPlaying = false;
                _player.IsSequentialPlaying = true;
                _player.SetQueue(AudioPlayer.TracksFor(remaining, _audioType));
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("seq_play_text"));
                break;
            default:
                _player.PlaySingle(track);
                break;
        }

        PlayPauseButton.Content = "\uE769";
    }

    private void StopButton_Click(object _, RoutedEventArgs _2)
    {
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        else
            Toast.Show(Strings.T("audio_not_playing_str"));
    }

    private void PlayPreviousButton_Click(object _, RoutedEventArgs _2)
    {
        // Past 3 s of this hymn's playback, Previous restarts it; otherwise it goes to the
        // previous hymn.
        if (_player.IsPlayingHymn(_hymn) && _player.IsRunning && _player.PositionMs > 3000)
        {
            _player.SeekTo(0);
            return;
        }
        NavigateToNeighbour(-1, play: true);
    }

    private void PlayNextButton_Click(object _, RoutedEventArgs _2) => NavigateToNeighbour(1, play: true);
    private void PreviousHymnButton_Click(object _, RoutedEventArgs _2) => NavigateToNeighbour(-1, play: false);
    private void NextHymnButton_Click(object _, RoutedEventArgs _2) => NavigateToNeighbour(1, play: false);

    private void NavigateToNeighbour(int direction, bool play)
    {
        // Numbers wrap within 1..Count: with 600 hymns, previous from 1 gives 600 and next from
        // 600 gives 1.
        int next = _hymn.Number + direction;
        if (next < 1)
            next = _repo.Count;
        else if (next > _repo.Count)
            next = 1;

        var hymn = _repo.Find(next);
        // A missing number leaves the viewer where it is.
        if (hymn is null)
            return;

        if (_slideAlone)
            StopSlideAlone();
        // Audio is closed only when the neighbour is to be played; plain navigation keeps the
        // current audio going.
        if (play && _player.IsPlaying)
            _player.CloseService();
        StopAutomatic();
        LoadHymn(_repo.LoadFull(hymn));
        if (play)
            ProcessHymnAudio();
    }

    private void AudioTypeButton_Click(object _, RoutedEventArgs _2)
    {
        var lang = _settings.Language;
        // Portuguese and English offer only one audio type, so toggling is refused.
        if (lang is "pt" or "en")
        {
            Toast.Show(Strings.T("only_audio_type_for_languaje"));
            return;
        }
        _audioType = _audioType == "Cantado" ? "Instrumental" : "Cantado";
        _settings.DefaultAudioType = _audioType;
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        Toast.Show(Strings.T(_audioType == "Instrumental" ? "changed_to_instrumental_msg" : "changed_to_sing_msg"));
        // The track depends on the type, so a running playback is stopped instead of continuing
        // with the old type.
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
    }

    private void PlayModeButton_Click(object _, RoutedEventArgs _2)
    {
        // Cycles Single → Random → Sequential → Single; any unknown value restarts the cycle at
        // Single.
        _playMode = _playMode switch { "Single" => "Random", "Random" => "Sequential", _ => "Single" };
        _settings.DefaultPlayMode = _playMode;
        PlayModeButton.Content = _playMode switch
        {
            "Random" => "\uE8B1",
            "Sequential" => "\uE8EE",
            _ => "\uE8ED",
        };
        Toast.Show(Strings.T(_playMode switch
        {
            "Random" => "random_playing_text",
            "Sequential" => "seq_playing_text",
            _ => "single_playing_text",
        }));
        // A running queue was built under the old mode, so playback is stopped.
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
    }

    private void AutoSlideButton_Click(object _, RoutedEventArgs _2)
    {
        // The toggle has already flipped itself by click time, so it is set back to the saved
        // state while automatic display runs.
        if (_autoRunning)
        {
            AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        if (_settings.AutomaticSlideOn)
        {
            // Turning auto-slide off also turns karaoke off, and turning karaoke on (below) turns
            // auto-slide on, so karaoke never runs without auto-slide.
            _settings.AutomaticSlideOn = false;
            _settings.KaraokeOn = false;
            Toast.Show(Strings.T("auto_advance_off_txt"));
        }
        else
        {
            _settings.AutomaticSlideOn = true;
            Toast.Show(Strings.T("auto_advance_on_txt"));
        }
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
    }

    private void KaraokeButton_Click(object _, RoutedEventArgs _2)
    {
        if (_autoRunning)
        {
            KaraokeButton.IsChecked = _settings.KaraokeOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        if (_settings.KaraokeOn)
        {
            _settings.KaraokeOn = false;
            Toast.Show(Strings.T("text_guide_off_txt"));
        }
        else
        {
            _settings.KaraokeOn = true;
            _settings.AutomaticSlideOn = true;
            Toast.Show(Strings.T("text_guide_on_txt"));
        }
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
    }

    private void SlideAloneButton_Click(object _, RoutedEventArgs _2)
    {
        // Slide alone needs timings and at least one of the two automatic modes.
        if (!_timesAvailable || (!_settings.AutomaticSlideOn && !_settings.KaraokeOn))
        {
            Toast.Show(Strings.T("automatic_options_disabled"));
            return;
        }
        if (_slideAlone)
            StopSlideAlone();
        else
            StartSlideAlone();
    }

    private void PreviousWordButton_Click(object _, RoutedEventArgs _2) => StepWord(-1);
    private void NextWordButton_Click(object _, RoutedEventArgs _2) => StepWord(1);

    private void StepWord(int delta)
    {
        if (_engine is null || !_slideAlone)
            return;
        // Steps from the word at the current clock and clamps to 0..WordCount - 1; before the
        // first word (-1) a forward step gives word 0.
        int word = Math.Clamp(_engine.WordIndexAt(ClockMs()) + delta, 0, _engine.WordCount - 1);
        SetAloneClock(_engine.TimeOfWord(word));
    }

    /// <summary>
    /// Jumps the silent clock to ms and forces the next tick to redraw.
    /// </summary>
    private void SetAloneClock(double ms)
    {
        _aloneOffsetMs = ms;
        _aloneClock.Restart();
        _lastWord = -2;
    }

    private async void DownloadAloneButton_Click(object _, RoutedEventArgs _2)
    {
        // The prompt differs for a fresh download and a re-download of a file already on disk.
        string message = Strings.T(_files.IsDownloaded(_hymn, _audioType)
            ? "redownload_msj" : "download_alone_msj");
        if (!HostWindow.Confirm(Strings.T("acci_n_requerida"), message))
            return;

        string quality = _settings.GetQuality(_audioType);
        string url = ServerPaths.AudioDownloadUrl(_settings.Language, _audioType, quality, _hymn);
        string path = _files.AudioPath(_hymn, _audioType);
        // Playback of this hymn is stopped before the download writes to its audio path.
        if (_player.IsPlayingHymn(_hymn))
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }

        BusyVeil.Visibility = Visibility.Visible;
        try
        {
            // Errors become a toast with the message; the finally block refreshes the glyph
            // whether or not the file arrived.
            await DownloadService.DownloadFileAsync(url, path);
            Toast.Show(Strings.T("audio_already_downloaded_txt"));
        }
        catch (Exception ex)
        {
            Toast.Show(Strings.Format("download_failed_one", _hymn.Titulo) + "\n" + ex.Message);
        }
        finally
        {
            BusyVeil.Visibility = Visibility.Collapsed;
            DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        }
    }

    private void AudioProgress_DragStarted(object _, System.Windows.Controls.Primitives.DragStartedEventArgs _2) => _seeking = true;
    private void AudioProgress_DragCompleted(object _, System.Windows.Controls.Primitives.DragCompletedEventArgs _2)
    {
        // The drag's final value is applied once, after the thumb is released.
        _seeking = false;
        ApplySeek(AudioProgress.Value);
    }

    // A single click moves the thumb without ever starting a drag, so DragCompleted never
    // fires and the player would keep playing from the old position.
    private void AudioProgress_PreviewMouseLeftButtonUp(object _, MouseButtonEventArgs _2)
    {
        if (_seeking)
            return;
        // Deferred through the dispatcher so Value is read after the slider has processed the
        // click.
        Dispatcher.BeginInvoke(() => ApplySeek(AudioProgress.Value),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AudioProgress_ValueChanged(object _, RoutedPropertyChangedEventArgs<double> e)
    {
        // During a drag only the time text follows the thumb; seeking waits for release.
        if (_seeking)
            TimeProgress.Text = TextUtil.FormatDuration(e.NewValue);
    }

    /// <summary>
    /// A seek moves the silent clock in slide alone, or the player when it is on this hymn;
    /// otherwise it does nothing.
    /// </summary>
    private void ApplySeek(double ms)
    {
        if (_slideAlone)
            SetAloneClock(ms);
        else if (_player.IsPlayingHymn(_hymn))
        {
            _player.SeekTo(ms);
            // Forces the highlight to redraw at the new position.
            _lastWord = -2;
        }
    }

    // ---- Chrome visibility ----------------------------------------------------------

    private void StartChromeTimer()
    {
        // The bars never auto-hide while the projector preview is open.
        _chromeTimer.Stop();
        if (PreviewLayout)
            return;
        // Bars stay at least until 5 s after the first sung word, and never less than 3 s; a first
        // word at 12 s gives 17 s, and no engine gives 10 s.
        double wordSpan = _engine is not null ? _engine.FirstWordMs + 5000 : 10000;
        _chromeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(3000, wordSpan));
        _chromeTimer.Start();
    }

    private void SetChromeVisible(bool visible)
    {
        // The projector preview always keeps the bars shown.
        visible |= PreviewLayout;
        _chromeVisible = visible;
        Toolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AudioBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ApplyChromeLayout();
        if (visible)
        {
            StartChromeTimer();
        }
        else
        {
            _chromeTimer.Stop();
            // Hiding the bars also closes the side menu so it cannot float over bare text.
            SideMenu.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Keep stanzas between the overlays and make vertical reading fit tightly.</summary>
    private void ApplyChromeLayout()
    {
        bool chrome = _chromeVisible && !PreviewLayout;
        // The bottom margin clears the audio bar plus 12 px but is never under 150: a 90 px bar
        // gives 150, a 200 px bar gives 212.
        double audio = Math.Max(150, AudioBar.ActualHeight + 12);
        StanzaViewbox.Margin = chrome
            ? new Thickness(32, 60, 32, audio)
            : new Thickness(32, 24, 32, 24);
        // Fit depends on the viewbox margins, so the stanza size is recomputed right after they
        // change.
        ApplyStanzaSize();
        VerticalScroller.Padding = chrome
            ? new Thickness(0, 56, 0, audio)
            : new Thickness(0, 16, 0, 16);
        VerticalScroller.VerticalScrollBarVisibility = PreviewLayout
            ? ScrollBarVisibility.Hidden
            : ScrollBarVisibility.Auto;
        // The projector lays out the stage frame using the bar heights and whether preview layout
        // is active.
        Projector.LayoutStage(StageFrame, this, Toolbar.Height, AudioBar.ActualHeight, PreviewLayout);
    }

    // ---- Pointer -------------------------------------------------------------------

    private void ContentArea_MouseLeftButtonDown(object _, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(ContentArea);
        _dragStartedAt = DateTime.UtcNow;
        _dragging = true;
        // Capturing the mouse means the button-up still arrives if the pointer leaves the content
        // area.
        ContentArea.CaptureMouse();
    }

    // Follow the pointer live, so the swipe reads as dragging the paper until ShowStanza
    // takes over and carries it the rest of the way.
    private void ContentArea_MouseMove(object _, MouseEventArgs e)
    {
        // Dragging moves the stanza only in one-stanza reading, along the swipe axis.
        if (!_dragging || !_horizontalReadMode)
            return;

        var position = e.GetPosition(ContentArea);
        if (_horizontalSwipe)
            StanzaTranslate.X = position.X - _dragStart.X;
        else
            StanzaTranslate.Y = position.Y - _dragStart.Y;
    }

    private void ContentArea_MouseLeftButtonUp(object _, MouseButtonEventArgs e)
    {
        if (!_dragging)
            return;
        _dragging = false;
        ContentArea.ReleaseMouseCapture();

        var position = e.GetPosition(ContentArea);
        double delta = _horizontalSwipe ? position.X - _dragStart.X : position.Y - _dragStart.Y;
        // A slow hold that drifts past the travel is not a swipe, so travel alone is half the gesture.
        bool quickEnough = (DateTime.UtcNow - _dragStartedAt).TotalMilliseconds <= 400;

        // Put the dragged stanza back; a swipe that never qualifies would otherwise leave it offset.
        StanzaTranslate.X = 0;
        StanzaTranslate.Y = 0;

        // A swipe needs more than 70 px of travel; moving right or down goes back, left or up goes
        // forward.
        if (_horizontalReadMode && Math.Abs(delta) > 70 && quickEnough)
        {
            if (delta > 0) PreviousStanzaManual();
            else NextStanzaManual();
            return;
        }

        // At most 10 px counts as a tap: it closes an open side menu, otherwise it toggles the
        // bars. Travel between 10 and 70 px does nothing.
        if (Math.Abs(delta) <= 10)
        {
            if (SideMenu.Visibility == Visibility.Visible)
                SideMenu.Visibility = Visibility.Collapsed;
            else
                SetChromeVisible(!_chromeVisible);
        }
    }

    private void Viewer_PreviewMouseWheel(object _, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Steps by 2 within 20..150. With fit on in one-stanza reading the step starts from
            // the fitted size on screen, not the saved size.
            int size = Math.Clamp((_settings.TextFit && _horizontalReadMode ? (int)Math.Round(StanzaText.FontSize) : _settings.TextSize) + (e.Delta > 0 ? 2 : -2), 20, 150);
            ApplyTextSize(size);
            e.Handled = true;
            return;
        }
        // In horizontal reading the wheel moves stanza by stanza; vertical reading scrolls normally.
        if (_horizontalReadMode && !IsOverSideMenu(e))
        {
            // Wheel down moves to the next stanza and wheel up to the previous, unless the pointer
            // is over the open side menu.
            if (e.Delta < 0) NextStanzaManual();
            else PreviousStanzaManual();
            e.Handled = true;
        }
    }

    private bool IsOverSideMenu(MouseEventArgs e) =>
        SideMenu.Visibility == Visibility.Visible && SideMenu.IsMouseOver;

    /// <summary>The preacher's keyboard: a presentation advances without the mouse at all.</summary>
    private void Viewer_KeyDown(object _, KeyEventArgs e) => HandleKey(e);

    /// <summary>
    /// Public so a host can forward key presses here; case order matters, because the guarded
    /// Escape cases are tested before the bare one.
    /// </summary>
    public void HandleKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape leaves full screen first, then shows the hidden bars, then closes the viewer.
            case Key.Escape when IsFullScreen:
                SetFullScreen(false);
                e.Handled = true;
                break;
            case Key.Escape when !_chromeVisible:
                SetChromeVisible(true);
                e.Handled = true;
                break;
            case Key.Escape:
                Navigation.CloseViewer();
                e.Handled = true;
                break;
            // Right arrow and Page Down advance like a presentation remote.
            case Key.Right or Key.PageDown:
                if (_horizontalReadMode) { NextStanzaManual(); e.Handled = true; }
                break;
            case Key.Left or Key.PageUp:
                if (_horizontalReadMode) { PreviousStanzaManual(); e.Handled = true; }
                break;
            // Play/pause is the one shortcut a preacher reaches for mid-song.
            case Key.Space:
                ProcessHymnAudio();
                e.Handled = true;
                break;
            case Key.F11:
                SetFullScreen(!IsFullScreen);
                e.Handled = true;
                break;
            case Key.B:
                if (Projector.IsOpen) { Projector.ToggleBlank(); e.Handled = true; }
                break;
            // N and P change hymn without marking the key handled.
            case Key.N:
                NavigateToNeighbour(1, play: false);
                break;
            case Key.P:
                NavigateToNeighbour(-1, play: false);
                break;
        }
    }

    /// <summary>
    /// The glyph follows the requested state; the main window performs the change.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        Navigation.Main?.SetFullScreen(on);
        FullScreenButton.Content = on ? "\uE73F" : "\uE740";
    }

    private void FullScreenButton_Click(object _, RoutedEventArgs _2) => SetFullScreen(!IsFullScreen);
    private void BackButton_Click(object _, RoutedEventArgs _2) => Navigation.CloseViewer();

    // ---- Side menu ---------------------------------------------------------------

    private void MenuButton_Click(object _, RoutedEventArgs _2)
    {
        // During automatic display the menu can be closed but not opened; the idle timer stops so
        // the bars stay while the menu is open.
        if (_autoRunning && SideMenu.Visibility != Visibility.Visible)
        {
            Toast.Show(Strings.T("disabled_menu_during_autoplay"));
            return;
        }
        SideMenu.Visibility = SideMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _chromeTimer.Stop();
    }

    private void RefreshFavoriteAndPlaylist()
    {
        // Favorites come from the settings CSV; the playlist glyph reflects membership in any list
        // besides favorites.
        bool isFavorite = HymnRepository.CsvContains(_settings.FavoritesCsv, _hymn);
        FavoriteButton.Content = isFavorite ? "\uE735" : "\uE734";
        FavoriteButton.ToolTip = Strings.T(isFavorite ? "delete_from_favorites" : "agregar_a_favoritos");
        PlaylistButton.Content = _lists.IsInAnyListBesidesFavorites(_hymn.NumeroHimno) ? "\uE738" : "\uE710";
    }

    private void FavoriteButton_Click(object _, RoutedEventArgs _2)
    {
        // CsvToggle returns the updated CSV and reports through added which way it went.
        _settings.FavoritesCsv = HymnRepository.CsvToggle(_settings.FavoritesCsv, _hymn, out bool added);
        Toast.Show(Strings.T(added ? "added_to_favorites_msg" : "deleted_from_favorites_msg"));
        RefreshFavoriteAndPlaylist();
    }

    private void PlaylistButton_Click(object _, RoutedEventArgs _2)
    {
        // The dialog can change list membership, so the glyphs are refreshed afterwards.
        ListDialogs.ShowAddToList(HostWindow, _lists, _hymn, false);
        RefreshFavoriteAndPlaylist();
    }

    private void MenuShare_Click(object _, RoutedEventArgs _2) => Sharing.Share(_hymn, copyOnly: false, Toast);
    private void MenuCopyLink_Click(object _, RoutedEventArgs _2) => Sharing.Share(_hymn, copyOnly: true, Toast);

    private void MenuTextHymnal_Click(object _, RoutedEventArgs _2) => Toast.Show(Strings.T("already_in_text_hymn_msg"));
    private void MenuSlidesHymnal_Click(object _, RoutedEventArgs _2) => SwitchToImageViewer("AlternateImgs");
    private void MenuNotesHymnal_Click(object _, RoutedEventArgs _2) => SwitchToImageViewer("NotesImgs");

    private void SwitchToImageViewer(string type)
    {
        // Slide alone is stopped first, since its clock belongs to this viewer.
        if (_slideAlone)
            StopSlideAlone();
        Navigation.ShowViewer(new ImageViewer(_hymn, type, false, false), false);
    }

    private void MenuOldHymnal_Click(object _, RoutedEventArgs _2) =>
        HostWindow.Info(Strings.T("old_label"), Strings.Format("old_hymn_number", _hymn.Old));

    private void MenuEasy_Click(object _, RoutedEventArgs _2)
    {
        // The preset overwrites several settings at once, so everything is reloaded.
        _settings.ApplyEasyMode();
        LoadConfigurations();
    }

    private void MenuImmersive_Click(object _, RoutedEventArgs _2)
    {
        _settings.ApplyImmersiveMode();
        LoadConfigurations();
    }

    private void TextSizeSlider_ValueChanged(object _, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingUi)
            return;
        // While sliding, the size is applied live without saving; the release handler saves it.
        ApplyTextSize((int)Math.Round(e.NewValue), persist: false);
    }

    private void TextSizeSlider_Released(object _, RoutedEventArgs _2)
    {
        if (!_loadingUi)
            _settings.TextSize = (int)Math.Round(TextSizeSlider.Value);
    }

    /// <summary>
    /// Choosing a size always turns fit off, both saved and in the checkbox.
    /// </summary>
    private void ApplyTextSize(int size, bool persist = true)
    {
        // A picked size is what the operator asked for on this hymn, so Fit on screen steps
        // aside for it; keeping both on would let the slide override every chosen size.
        if (persist)
            _settings.TextSize = size;
        _settings.TextFit = false;
        ApplyStanzaSize(size);
        VerticalText.FontSize = size;

        // The previous guard value is restored, so a call made while LoadConfigurations is running
        // does not lift its guard early.
        bool wasLoading = _loadingUi;
        _loadingUi = true;
        TextFitCheck.IsChecked = false;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        _loadingUi = wasLoading;
    }

    private void TextFitCheck_Click(object _, RoutedEventArgs _2)
    {
        // Saved first because ApplyStanzaSize reads the flag from settings.
        _settings.TextFit = TextFitCheck.IsChecked == true;
        ApplyStanzaSize();
    }

    /// <param name="picked">A size the user just chose by hand; otherwise the saved size is used.</param>
    private void ApplyStanzaSize(int? picked = null)
    {
        // Available height is the host minus the viewbox margins: 800 − 60 − 150 gives 590. Before
        // layout, when width or height is not positive, the requested size is used unfitted.
        double size = picked ?? _settings.TextSize;
        var margin = StanzaViewbox.Margin;

        // Floored so a fractional pixel never lets the fitted stanza draw past its area.
        double width = Math.Floor(StanzaText.Width);
        double height = Math.Floor(StanzaHost.ActualHeight - margin.Top - margin.Bottom);
        if (width > 0 && height > 0)
            size = TextFit.SlideSize(_settings.TextFit, size, HymnFitSize(width, height));

        // Assigned only on change so repeated calls do not trigger another layout pass.
        if (StanzaText.FontSize != size)
            StanzaText.FontSize = size;
    }

    // Fitting measures every stanza at many sizes and a resize repeats it on every pixel of
    // the drag, so the result is kept per container size and hymn.
    private Himno? _fitHymn;
    private TextBlock? _fitProbe;
    private readonly Dictionary<string, double> _fitSizes = new();
    private readonly Dictionary<string, double> _wordWidths = new();

    /// <summary>The size that fits the widest stanza of <see cref="_hymn"/> into width by height.</summary>
    private double HymnFitSize(double width, double height)
    {
        // The cache belongs to one hymn object; loading another hymn empties it.
        if (!ReferenceEquals(_fitHymn, _hymn))
        {
            _fitHymn = _hymn;
            _fitSizes.Clear();
        }

        // The face is part of the key: the search runs against a probe sharing these
        // properties, so looking sizes up across a font change would reuse a stale answer.
        var key = $"{width}x{height}|{StanzaText.FontFamily}|{StanzaText.FontWeight}";
        if (_fitSizes.TryGetValue(key, out var cached))
            return cached;

        // One probe TextBlock is created lazily and reused, copying the stanza's typographic
        // properties before each search.
        var probe = _fitProbe ??= new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
        };
        probe.FontFamily = StanzaText.FontFamily;
        probe.FontWeight = StanzaText.FontWeight;
        probe.FontStyle = StanzaText.FontStyle;
        probe.FontStretch = StanzaText.FontStretch;
        probe.LineStackingStrategy = StanzaText.LineStackingStrategy;
        probe.LineHeight = StanzaText.LineHeight;
        probe.Width = width;
        var typeface = new System.Windows.Media.Typeface(probe.FontFamily, probe.FontStyle, probe.FontWeight, probe.FontStretch);
        double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // TextFit.HymnSize searches sizes with this predicate: a size fits when the wrapped
        // stanza's height fits and its longest unbreakable word, scaled to that size, fits the
        // width.
        double fit = TextFit.HymnSize(_hymn.Estrofas, 150, 8, (text, p) =>
        {
            // Assigning Text only when a different string is probed avoids needless invalidation
            // across the many sizes tried per stanza.
            if (!ReferenceEquals(probe.Text, text))
                probe.Text = text;
            probe.FontSize = p;
            probe.Measure(new System.Windows.Size(width, double.PositiveInfinity));
            return probe.DesiredSize.Height <= height && LongestWordWidth(text, typeface, pixelsPerDip) * p <= width;
        });
        _fitSizes[key] = fit;
        return fit;
    }

    /// <summary>The widest single word of text at size one; a word is never split at a wrap.</summary>
    private double LongestWordWidth(string text, System.Windows.Media.Typeface typeface, double pixelsPerDip)
    {
        // Cached by stanza text; the width is per unit of font size, so one measurement serves
        // every size tried.
        if (_wordWidths.TryGetValue(text, out double cached))
            return cached;

        double longest = 0;
        // A null separator array splits on whitespace. Each word is measured at 100 and divided: a
        // 230 px word gives 2.3, which at size 60 is 138 px.
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var measured = new System.Windows.Media.FormattedText(
                word, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                typeface, 100, System.Windows.Media.Brushes.Black, pixelsPerDip);
            longest = Math.Max(longest, measured.WidthIncludingTrailingWhitespace / 100.0);
        }
        return _wordWidths[text] = longest;
    }
    private void MenuTextColor_Click(object _, RoutedEventArgs _2)
    {
        // A cancelled picker returns null and changes nothing.
        if (ColorPickerDialog.Pick(HostWindow, _settings.TextColor) is { } color)
        {
            _settings.TextColor = color;
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuShadowColor_Click(object _, RoutedEventArgs _2)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.BorderColor) is { } color)
        {
            _settings.BorderColor = color;
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuGuideColor_Click(object _, RoutedEventArgs _2)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.KaraokeColor) is { } color)
        {
            // No reload is needed, because GuideBrush reads the color from settings on each
            // highlight.
            _settings.KaraokeColor = color;
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuBackgroundColor_Click(object _, RoutedEventArgs _2)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.BackgroundColor) is { } color)
        {
            _settings.BackgroundColor = color;
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void ShadowCheck_Click(object _, RoutedEventArgs _2)
    {
        _settings.ActiveTextShadow = ShadowCheck.IsChecked == true;
        LoadConfigurations();
    }

    private void RadioBackgroundImage_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultBackgroundType = "Image";
        LoadConfigurations();
    }

    private void RadioBackgroundColor_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultBackgroundType = "Color";
        LoadConfigurations();
    }

    private void RadioReadStanza_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultReadMode = "Horizontal";
        // Entering one-stanza reading starts at the title.
        _currentStanza = -1;
        LoadConfigurations();
    }

    private void RadioReadFull_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultReadMode = "Vertical";
        LoadConfigurations();
    }

    private void RadioTransitionHorizontal_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultTextSlideMode = "Horizontal";
        // Only the swipe axis changes, so the field is set directly instead of reloading
        // everything.
        _horizontalSwipe = true;
        SideMenu.Visibility = Visibility.Collapsed;
    }

    private void RadioTransitionVertical_Click(object _, RoutedEventArgs _2)
    {
        _settings.DefaultTextSlideMode = "Vertical";
        _horizontalSwipe = false;
        SideMenu.Visibility = Visibility.Collapsed;
    }
}
