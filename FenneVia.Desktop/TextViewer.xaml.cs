using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>
/// The text viewer: the hymn as stanza slides or as one scrolling text, with word-by-word karaoke
/// timing, the guide colour, image backdrops and the slide-alone preview (the timing runs without
/// the music).
/// </summary>
public partial class TextViewer : UserControl, IHymnViewer
{
    private readonly HymnRepository _repo = AppServices.Repository;
    private readonly AppSettings _settings = AppServices.Settings;
    private readonly LocalFiles _files = AppServices.Files;
    private readonly AudioPlayer _player = AudioPlayer.Instance;
    private readonly UserListsStore _lists = new(AppServices.Settings);
    /// <summary>The backdrop rotation: a fresh shuffle each time the backdrop starts.</summary>
    private readonly BackdropModel _backdrop = new();
    private List<string> _pool = new();
    /// <summary>Backdrop pictures already decoded, so a verse change does not decode them again.</summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Bitmaps = new();
    /// <summary>Stanza whose backdrop is shown; the picture and its veil only change when the
    /// stanza does. -2 = none yet.</summary>
    private int _backdropStanza = -2;
    /// <summary>Whether the image backdrop is on.</summary>
    private bool _showingBackdrop;
    /// <summary>Which of the two <see cref="Image"/>s receives the next picture.</summary>
    private bool _frontIsNext;
    private int _shownPicture = -1;
    /// <summary>The overlay's single brush: the veil only animates its colour. Transparent until
    /// the backdrop shows.</summary>
    private readonly SolidColorBrush _veilBrush = new(Colors.Transparent);
    private int _veilRgb;
    private int _veilPercent;
    private bool _drifting;

    private Himno _hymn;
    private KaraokeEngine? _engine;
    private bool _timesAvailable;
    private bool _horizontalReadMode = true;
    private bool _horizontalSwipe = true;
    private string _audioType = "Cantado";
    private string _playMode = "Single";

    /// <summary>Which slides the stanzas show as (the adapted mode splits the long ones).</summary>
    private StageLayout _layout = new(Array.Empty<string>(), false);
    private Himno? _layoutHymn;
    private int _currentUnit = -1;
    /// <summary>Word of the last karaoke frame (-1 none, -2 not drawn yet) — advancing/seeking resets
    /// it so the new stanza is drawn on the very next tick.</summary>
    private int _lastWord = -2;

    /// <summary>Slide animations started; a finished animation only ends the slide if it is the latest.</summary>
    private int _slideCount;
    private bool _sliding;
    private WordsLayer _front;
    private WordsLayer _back;

    // Automatic advance: the clock follows the music, or a stopwatch in slide-alone mode.
    private bool _autoRunning;
    private bool _slideAlone;
    private double _aloneOffsetMs;
    private readonly Stopwatch _aloneClock = new();
    private bool _seeking;
    private bool _loaded;
    private bool _released;

    private Point _dragStart;
    private bool _dragging;
    private DateTime _dragStartedAt;

    private StageLayout? _fitLayout;
    private TextBlock? _fitProbe;
    private readonly Dictionary<string, double> _fitSizes = new();
    private readonly Dictionary<string, double> _wordWidths = new();

    public System.Windows.FrameworkElement Stage => StageSurface;

    public void Release()
    {
        if (_released) return;
        _released = true;
        Search.Close();
        _player.Broadcast -= OnAudioBroadcast;
        DonorUi.Changed -= OnDonorChanged;
        Projector.Changed -= OnProjectorChanged;
        _tick.Stop();
        _chromeTimer.Stop();
        ScreenKeeper.Keep(false);
    }
    private bool _chromeVisible = true;
    /// <summary>The karaoke clock ticks every 40 ms.</summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly DispatcherTimer _chromeTimer = new();
    private readonly List<Run> _verticalWordRuns = new();
    private bool _loadingUi = true;

    /// <summary>The window hosting the viewer, which dialogs are owned by.</summary>
    private Window HostWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;

    /// <summary>Full-screen as the main window reports it.</summary>
    private static bool IsFullScreen => Navigation.Main?.IsFullScreen ?? false;

    /// <summary>The projector is open, so the viewer shows its preview layout.</summary>
    private static bool PreviewLayout => Projector.IsOpen;

    private void OnProjectorChanged()
    {
        Projector.UpdateButtons(ProjectorButton, BlankButton);
        // The preview layout keeps the chrome; otherwise the chrome may hide again.
        if (PreviewLayout && !_chromeVisible) SetChromeVisible(true);
        else ApplyChromeLayout();
    }

    private void ProjectorButton_Click(object sender, RoutedEventArgs e) =>
        Projector.Toggle(ProjectorButton, Toast);

    private void ProjectorButton_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Projector.ChooseScreen(ProjectorButton);
    }

    private void BlankButton_Click(object sender, RoutedEventArgs e) => Projector.ToggleBlank();

    // ---------------- backdrop menu options (donor features) ----------------

    private void OnDonorChanged() => Dispatcher.Invoke(() =>
    {
        DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight > 0 ? StageSurface.ActualHeight : 700);
        // Raised so that setting the slider and check boxes below does not run their handlers,
        // which would write the same values back to the settings.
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

    private static string VeilLabel(int percent) =>
        DonorUi.Mark(Strings.Format("backdrop_veil_menu", percent), !DonorUi.IsDonor);

    /// <summary>The advanced backdrop options are marked as donor features and dimmed for non-donors.</summary>
    private void MarkDonorOptions()
    {
        bool pending = !DonorUi.IsDonor;
        BackdropColorsCheck.Content = DonorUi.Mark(Strings.T("backdrop_colors_label"), pending);
        BackdropDriftCheck.Content = DonorUi.Mark(Strings.T("backdrop_drift_label"), pending);
        BackdropPerVerseCheck.Content = DonorUi.Mark(Strings.T("backdrop_per_verse_label"), pending);
        BackdropMenuRows.Opacity = pending ? 0.6 : 1.0;
    }

    public TextViewer(Himno hymn)
    {
        _hymn = hymn;
        // The two layers wrap named elements, so they can only be built after InitializeComponent
        // has created them.
        InitializeComponent();
        _front = new WordsLayer(StanzaViewbox, StanzaSlide, StanzaTranslate, StanzaText);
        _back = new WordsLayer(StanzaViewboxAhead, StanzaSlideAhead, StanzaTranslateAhead, StanzaTextAhead);
        SetLayerRoles();
        SeekBars.SeekOnPress(AudioProgress, ApplySeek);
        Search.Chosen += GoToHymn;
        Search.Dismissed += OnSearchDismissed;
        PreviewMouseDown += CloseSearchOnClickElsewhere;
        VeilLayer.Background = _veilBrush;
        _audioType = _settings.DefaultAudioType;
        _playMode = _settings.DefaultPlayMode;
        _tick.Tick += (_, _) => Tick();
        // Auto-hide: once the timer runs out the chrome is put away, so the text is the whole
        // image. It never hides while the side menu or the search box is open.
        _chromeTimer.Tick += (_, _) =>
        {
            _chromeTimer.Stop();
            if (_chromeVisible && SideMenu.Visibility != Visibility.Visible && !Search.IsOpen)
                SetChromeVisible(false);
        };
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the control is re-attached to the tree. Only the first
            // load loads the hymn, and a released viewer never loads again.
            if (_loaded || _released) return;
            _loaded = true;
            // While the viewer sits in the background, another page owns the keyboard.
            if (Navigation.Main?.ViewerInBackground != true) Focus();
            FullScreenButton.Content = IsFullScreen ? "\uE73F" : "\uE740";
            LoadHymn(_hymn);
            OnProjectorChanged();
        };
        // A placeholder height until the stage has been laid out; the SizeChanged handler below
        // replaces it with the real height.
        DonorUi.UpdateCredit(CreditText, 700);
        StageSurface.SizeChanged += (_, _) => DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight);
        SizeChanged += (_, _) => ApplyChromeLayout();
        AudioBar.SizeChanged += (_, _) => ApplyChromeLayout();
        DonorUi.Changed += OnDonorChanged;
        Projector.Changed += OnProjectorChanged;
        StanzaHost.SizeChanged += (_, _) => { SetStanzaWidth(); ApplyStanzaSize(); };

        _player.Broadcast += OnAudioBroadcast;
    }

    // ---------------- load ----------------

    private void LoadHymn(Himno hymn)
    {
        // Any running slide is finished first and its completion callback is invalidated, so that
        // callback cannot end a slide of the newly loaded hymn.
        EndSlide();
        _hymn = hymn;
        // A new hymn opens on the title view. SyncLayout also resets to -1 when the hymn changes.
        _currentUnit = -1;
        _lastWord = -2;
        _slideAlone = false;
        _aloneClock.Reset();
        ToolbarTitle.Text = hymn.Titulo;
        HostWindow.Title = hymn.Titulo; // the system title carries the hymn
        LoadConfigurations();
        RefreshFavoriteAndPlaylist();
        RefreshPlayerState();
        StartChromeTimer();
    }

    private void LoadConfigurations()
    {
        // Stays true until the end of the method, so no control updated here writes its value back
        // to the settings.
        _loadingUi = true;
        _horizontalReadMode = _settings.DefaultReadMode == "Horizontal";
        _horizontalSwipe = _settings.DefaultTextSlideMode == "Horizontal";
        // Runs before any rendering, because RenderUnit and the chips read _layout.
        SyncLayout();

        SolidColorBrush textBrush = ColorUtil.Brush(_settings.TextColor);
        int size = _settings.TextSize;
        System.Windows.Media.Effects.Effect? shadow = _settings.ActiveTextShadow
            ? new DropShadowEffect { BlurRadius = 12, ShadowDepth = 6, Direction = 315,
                Color = ColorUtil.FromArgb(_settings.BorderColor), Opacity = 1 }
            : null;
        foreach (WordsLayer layer in Layers)
        {
            layer.Text.Foreground = textBrush;
            layer.Text.Effect = shadow;
        }
        SetStanzaWidth();
        ApplyStanzaSize();

        VerticalText.FontSize = size;
        VerticalText.Foreground = textBrush;
        VerticalText.Effect = shadow;

        if (_horizontalReadMode)
        {
            StanzaHost.Visibility = Visibility.Visible;
            VerticalScroller.Visibility = Visibility.Collapsed;
            RenderUnit(_currentUnit, -1);
        }
        else
        {
            StanzaHost.Visibility = Visibility.Collapsed;
            VerticalScroller.Visibility = Visibility.Visible;
            RenderVertical(-1);
        }

        if (_settings.DefaultBackgroundType == "Image")
        {
            // The black layer shows through until the first picture is decoded and set.
            BackgroundLayer.Background = Brushes.Black;
            ShowBackdrop();
        }
        else
        {
            HideBackdrop();
            BackgroundLayer.Background = ColorUtil.Brush(_settings.BackgroundColor);
        }

        PlayModeButton.Content = _playMode switch { "Random" => "\uE8B1", "Sequential" => "\uE8EE", _ => "\uE8ED" }; // Shuffle/RepeatAll/RepeatOne
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720"; // MusicNote/Microphone
        HymnVersionButton.Visibility = _hymn.HasVersions ? Visibility.Visible : Visibility.Collapsed;
        HymnVersionButton.Content = Himno.VersionLabel(_files.VersionOf(_hymn));
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType, null) ? "\uE73E" : "\uE896"; // Completed/Download
        TextFitCheck.IsChecked = _settings.TextFit;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        ShadowCheck.IsChecked = _settings.ActiveTextShadow;
        MenuShadowColor.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        RadioBackgroundImage.IsChecked = _settings.DefaultBackgroundType == "Image";
        RadioBackgroundColor.IsChecked = !RadioBackgroundImage.IsChecked;
        MenuBackgroundColor.Visibility = RadioBackgroundColor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropMenuRows.Visibility = RadioBackgroundImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilLabel.Text = VeilLabel(_settings.BackdropVeil);
        BackdropColorsCheck.IsChecked = _settings.BackdropColors;
        BackdropDriftCheck.IsChecked = _settings.BackdropDrift;
        BackdropPerVerseCheck.IsChecked = _settings.BackdropPerVerse;
        RadioReadStanza.IsChecked = _horizontalReadMode;
        RadioReadFull.IsChecked = !_horizontalReadMode;
        TransitionGroup.Visibility = _horizontalReadMode ? Visibility.Visible : Visibility.Collapsed;
        StanzaModeGroup.Visibility = TransitionGroup.Visibility;
        ShowStanzaModeChoice();
        RadioTransitionHorizontal.IsChecked = _horizontalSwipe;
        RadioTransitionVertical.IsChecked = !_horizontalSwipe;
        MenuSlidesHymnal.Visibility = PortugueseEdition.HasSlides(_settings.Language) ? Visibility.Visible : Visibility.Collapsed;
        MenuNotesHymnal.Visibility = PortugueseEdition.HasSheetMusic(_settings.Language) ? Visibility.Visible : Visibility.Collapsed;
        MenuOldHymnal.Visibility = _hymn.Old.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MarkDonorOptions();

        // Builds the karaoke engine, which BuildStanzaChips and the chrome timer then read.
        InitViewerHelper();
        BuildStanzaChips();
        _loadingUi = false;
    }

    // ---------------- stanza chips ----------------

    /// <summary>In the stanza mode there is a chip for the title and one per stanza (the chorus
    /// labelled as such); the whole-hymn mode has none. The chips follow the slide on screen,
    /// manual or automatic.</summary>
    private void BuildStanzaChips()
    {
        List<string> labels = new();
        if (_horizontalReadMode)
        {
            labels.Add("T");
            int n = 0;
            // The chorus takes no number, so the verses keep their own count. For the stanzas
            // [verse, "Coro: …", verse] the chips read T, 1, Coro, 2.
            foreach (string stanza in _hymn.Estrofas)
                labels.Add(stanza.TrimStart().StartsWith("Coro:", StringComparison.Ordinal)
                           || stanza.TrimStart().StartsWith("Côro:", StringComparison.Ordinal) ? "Coro" : (++n).ToString());
        }
        // Chip 0 is the title, so chip k asks for stanza k - 1.
        Chips.Build(StanzaChips, labels, chip => GoToStanza(chip - 1));
        // In whole-hymn mode there are no labels, so the chip row is hidden.
        StanzaChips.Visibility = labels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectStanzaChip();
    }

    /// <summary>Highlights the chip of the stanza on the screen; the title chip otherwise.</summary>
    private void SelectStanzaChip() =>
        Chips.Select(StanzaChips, CurrentStanza < 0 || CurrentStanza >= _hymn.Estrofas.Count ? 0 : CurrentStanza + 1);

    private void GoToStanza(int stanza)
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
            Toast.Show(Strings.T("disabled_options_txt"));
        else
        {
            // The title view is -1, below every slide, so any move away from it animates forward.
            int unit = _layout.FirstUnitOf(stanza);
            if (unit != _currentUnit) ShowUnit(unit, unit > _currentUnit ? 1 : -1);
        }
        SelectStanzaChip(); // whatever happened, the chip shows the slide on the screen
    }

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
                // An engine whose timings do not match the text keeps the timing controls hidden,
                // as if the hymn had no timings.
                _timesAvailable = _engine.IsConsistent;
            }
            else _timesAvailable = false;
        }
        Visibility timed = _timesAvailable ? Visibility.Visible : Visibility.Collapsed;
        TimingMenuGroup.Visibility = timed;
        AutoSlideButton.Visibility = timed;
        KaraokeButton.Visibility = timed;
        SlideAloneButton.Visibility = timed;
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
        // During the slide-alone preview the word-step buttons stay as StartSlideAlone set them.
        if (!_slideAlone)
        {
            PreviousWordButton.Visibility = Visibility.Collapsed;
            NextWordButton.Visibility = Visibility.Collapsed;
        }

        // The timing only starts for the recording of this very hymn. Outside the preview,
        // anything else stops it and repaints without the highlight.
        if (_player.IsPlayingHymn(_hymn) && _timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
            StartAutomatic();
        else if (!_slideAlone)
            StopAutomatic();
    }

    // ---------------- backdrop ----------------

    /// <summary>Starts the image backdrop: a fresh shuffled copy of the picture pool, the first
    /// pictures decoded in the background, and the veil drawn over it by <see cref="VeilLayer"/>.</summary>
    private void ShowBackdrop()
    {
        // Every start of the backdrop draws a new order. ShowPicture indexes this list modulo its
        // length.
        _pool = BackdropModel.Shuffle(AppServices.ViewerBackgroundPool());
        // The whole cache is dropped, not trimmed, once it holds more than 16 pictures.
        if (Bitmaps.Count > 16) Bitmaps.Clear(); // caps the cached pictures
        var prefetch = _pool.Take(8).ToList();
        // The prefetch runs on a pool thread, which is why the cache is a ConcurrentDictionary. If
        // both threads decode the same path, the later write simply replaces the earlier one.
        _ = Task.Run(() => { foreach (string path in prefetch) BitmapFor(path); });
        _backdrop.SetTitle(_hymn.Titulo);
        _backdrop.Start(_pool.Count);
        _showingBackdrop = true;
        _shownPicture = -1;
        _frontIsNext = false;
        BackgroundImage.Source = null;
        BackgroundImageNext.BeginAnimation(OpacityProperty, null);
        BackgroundImageNext.Opacity = 0;
        BackgroundImageNext.Source = null;
        BackgroundImage.Visibility = Visibility.Visible;
        BackgroundImageNext.Visibility = Visibility.Visible;
        // This records the stanza already handled, so the next RenderUnit of the same stanza does
        // not pick a picture again. In whole-hymn mode the value is -2.
        _backdropStanza = _horizontalReadMode ? CurrentStanza : -2;
        // The veil is painted first and without a fade, so _veilRgb already matches when
        // OnBackdropVerse compares colours, and only the picture changes.
        ApplyBackdropSettings();
        OnBackdropVerse();
    }

    private void HideBackdrop()
    {
        _showingBackdrop = false;
        StopDrift();
        BackgroundImage.Visibility = Visibility.Collapsed;
        BackgroundImageNext.Visibility = Visibility.Collapsed;
        BackgroundImage.Source = null;
        BackgroundImageNext.Source = null;
        // A held colour animation overrides the local value, so it is removed before the brush is
        // made transparent.
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = Colors.Transparent;
    }

    /// <summary>The decoded picture for a file path (at most 1920 px), cached per process.</summary>
    private static BitmapImage? BitmapFor(string path)
    {
        // Called both from the prefetch thread and from the UI thread. A failed decode is not
        // cached, so the same path is tried again next time.
        if (Bitmaps.TryGetValue(path, out var cached)) return cached;
        var image = Pictures.FromFile(path, 1920);
        if (image is not null) Bitmaps[path] = image;
        return image;
    }

    /// <summary>Applies the veil strength and colour and starts or stops the drift.</summary>
    private void ApplyBackdropSettings()
    {
        if (!_showingBackdrop) return;
        _veilPercent = _settings.BackdropVeil;
        // Only the colour is taken here. The picture is chosen in OnBackdropVerse.
        _veilRgb = _backdrop.OnVerse(VerseKey(), _settings.BackdropPerVerse, _settings.BackdropColors).WashRgb;
        PaintVeil(animate: false);
        if (_settings.BackdropDrift) StartDrift();
        else StopDrift();
    }

    /// <summary>The stanza on screen, or the hymn's title for the title view / the whole hymn.</summary>
    private string VerseKey() =>
        _horizontalReadMode && CurrentStanza >= 0 && CurrentStanza < _hymn.Estrofas.Count
            ? _hymn.Estrofas[CurrentStanza]
            : _hymn.Titulo;

    /// <summary>A stanza change: the backdrop model picks the picture, and the veil follows when
    /// its colour changes.</summary>
    private void OnBackdropVerse()
    {
        if (!_showingBackdrop) return;
        var (rotation, colors) = _backdrop.OnVerse(VerseKey(), _settings.BackdropPerVerse, _settings.BackdropColors);
        if (colors != _veilRgb)
        {
            _veilRgb = colors;
            PaintVeil(animate: true);
        }
        ShowPicture(rotation);
    }

    /// <summary>A picture change with a 1.4 s crossfade between the two <see cref="Image"/>s; the
    /// first picture is set directly, there being nothing to fade from.</summary>
    private void ShowPicture(int index)
    {
        // Asking for the picture already on screen does nothing, so repeated calls for the same
        // stanza cause no crossfade.
        if (_pool.Count == 0 || index == _shownPicture) return;
        // The index may exceed the pool. With 5 pictures, rotation 7 shows picture 2.
        var image = BitmapFor(_pool[index % _pool.Count]);
        bool first = _shownPicture < 0;
        _shownPicture = index;
        if (first)
        {
            BackgroundImage.Source = image;
            return;
        }
        // Only BackgroundImageNext, which lies above the other image, has its opacity animated.
        // When it receives the picture it fades in to 1. When the lower image receives it, Next
        // fades out to 0 and uncovers it. The two cases alternate through _frontIsNext.
        Image incoming = _frontIsNext ? BackgroundImage : BackgroundImageNext;
        incoming.Source = image;
        FadeNextTo(ReferenceEquals(incoming, BackgroundImageNext) ? 1 : 0);
        _frontIsNext = !_frontIsNext;
    }

    private void FadeNextTo(double opacity)
    {
        // Reading Opacity during a fade gives the animated value, so a fade that is interrupted
        // continues from where it is instead of jumping.
        double from = BackgroundImageNext.Opacity;
        // The base value is set to the target as well, so the picture stays at that opacity once
        // the animation is cleared.
        BackgroundImageNext.Opacity = opacity;
        var fade = new DoubleAnimation(from, opacity, TimeSpan.FromSeconds(BackdropModel.CrossfadeSeconds))
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        BackgroundImageNext.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Sets the veil to the current percent and colour, fading over 0.9 s when asked.</summary>
    private void PaintVeil(bool animate)
    {
        // Veil percent becomes alpha. For example, 40 % gives round(255 × 40 / 100) = 102.
        // _veilRgb is 0xRRGGBB, and each channel is taken out by shifting and truncating to a
        // byte.
        Color target = Color.FromArgb((byte)Math.Round(255.0 * Math.Clamp(_veilPercent, 0, 100) / 100),
            (byte)(_veilRgb >> 16), (byte)(_veilRgb >> 8), (byte)_veilRgb);
        Color current = _veilBrush.Color;
        // A held animation would keep overriding the new colour, so it is removed first. When
        // animating, the new fade starts from the colour that was showing.
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = target;
        if (animate && current != target)
            _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(current, target, TimeSpan.FromSeconds(BackdropModel.ColorFadeSeconds)) { FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>A slow zoom and pan of the backdrop: 22-second cycles, scale 1.06↔1.18 and a pan of
    /// 1.2 % of the width (at least 8 px), applied to both pictures together.</summary>
    private void StartDrift()
    {
        // Guards against a restart: ApplyBackdropSettings calls this on every setting change, and
        // restarting would jump the cycle back to its beginning.
        if (_drifting) return;
        _drifting = true;
        TimeSpan duration = TimeSpan.FromSeconds(BackdropModel.DriftSeconds);
        DoubleAnimation Cycle(double from, double to) =>
            new DoubleAnimation(from, to, duration) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        // The pan is 1.2 % of the width with a floor of 8 px. Before layout the width is taken as
        // 1000, giving 12 px. A 1600 px host pans ±19.2 px.
        double panX = Math.Max(8, (DriftHost.ActualWidth > 0 ? DriftHost.ActualWidth : 1000) * 0.012);
        // The vertical pan is two thirds of the horizontal one and runs in the opposite sense. For
        // ±12 px across, that is ∓8 px down.
        double panY = panX * 2.0 / 3.0;
        DriftScale.BeginAnimation(ScaleTransform.ScaleXProperty, Cycle(1.06, 1.18));
        DriftScale.BeginAnimation(ScaleTransform.ScaleYProperty, Cycle(1.06, 1.18));
        DriftTranslate.BeginAnimation(TranslateTransform.XProperty, Cycle(-panX, panX));
        DriftTranslate.BeginAnimation(TranslateTransform.YProperty, Cycle(panY, -panY));
    }

    private void StopDrift()
    {
        _drifting = false;
        DriftScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        DriftScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        DriftTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        DriftTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        // With the animations removed, the transforms go back to identity, leaving the pictures
        // unzoomed and centred.
        DriftScale.ScaleX = DriftScale.ScaleY = 1;
        DriftTranslate.X = DriftTranslate.Y = 0;
    }

    private void BackdropVeilSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingUi) return;
        // Persists the value that has been clamped, not the raw slider value.
        int percent = BackdropModel.ClampVeil((int)Math.Round(e.NewValue));
        _settings.BackdropVeil = percent;
        BackdropVeilLabel.Text = VeilLabel(percent);
        _veilPercent = percent;
        PaintVeil(animate: false); // dragging follows the handle — no fade catching up with it
    }

    /// <summary>The donor check for the backdrop options; a refused click puts the box back.</summary>
    private bool BackdropAllowed(CheckBox box)
    {
        // The Click handler runs after the box has already toggled, so flipping it back restores
        // the value that is stored.
        if (DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            return true;
        box.IsChecked = !(box.IsChecked == true); // the box snaps back to its stored value
        return false;
    }

    private void BackdropVeilSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DonorUi.Require(HostWindow, "donor_needed_backdrop")) return;
        // Marking the press handled keeps the slider from moving for a user who is not a donor.
        e.Handled = true;
    }

    private void BackdropVeilSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In this condition the key pattern binds before &&, so the donor check is only asked for
        // the keys that would move the slider.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown
            && !DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            e.Handled = true;
    }

    private void BackdropColorsCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropColorsCheck)) return;
        _settings.BackdropColors = BackdropColorsCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropDriftCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropDriftCheck)) return;
        _settings.BackdropDrift = BackdropDriftCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropPerVerseCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropPerVerseCheck)) return;
        _settings.BackdropPerVerse = BackdropPerVerseCheck.IsChecked == true;
        OnBackdropVerse(); // the current stanza decides picture and colour again
    }

    // ---------------- karaoke ----------------

    private Brush GuideBrush => ColorUtil.Brush(_settings.KaraokeColor);

    /// <summary>The stanza on the screen (what its chip means), or -1 on the title view.</summary>
    private int CurrentStanza => _layout.StanzaOf(_currentUnit);

    /// <summary>Builds the slide layout. On a change of mode with the same hymn the slide is kept
    /// where it is (placed by the current word); another hymn starts on the title view.</summary>
    private void SyncLayout()
    {
        // Adapted slides only exist in stanza mode. With the same hymn and the same mode, the
        // layout object is kept as it is.
        bool adapted = _horizontalReadMode && _settings.AdaptedStanzas;
        bool sameHymn = ReferenceEquals(_layoutHymn, _hymn);
        if (sameHymn && _layout.Adapted == adapted) return;

        StageLayout next = new(_hymn.Estrofas, adapted);
        // The word places the slide in the new layout. It is the last word drawn, or else the word
        // at the clock while the timing runs, or -1 when neither is known.
        int word = _lastWord >= 0 ? _lastWord : (_autoRunning && _engine is not null ? _engine.WordIndexAt(ClockMs()) : -1);
        // For the same hymn, PlaceIn maps the current slide into the new layout. For another hymn
        // the view starts on the title.
        _currentUnit = sameHymn ? _layout.PlaceIn(next, _currentUnit, word) : -1;
        _layout = next;
        _layoutHymn = _hymn;
    }

    public void ApplyStanzaMode()
    {
        // Callable from outside before the viewer has loaded or after it has been released. In
        // either state it does nothing.
        if (!_loaded || _released) return;
        SyncLayout();
        ShowStanzaModeChoice();
        if (_horizontalReadMode) { RenderUnit(_currentUnit, _lastWord); ApplyStanzaSize(); }
    }
    private void ShowStanzaModeChoice()
    {
        RadioStanzaAdapted.IsChecked = _settings.AdaptedStanzas;
        RadioStanzaNormal.IsChecked = !_settings.AdaptedStanzas;
    }
    private void RadioStanzaMode_Click(object sender, RoutedEventArgs e)
    {
        _settings.StanzaMode = sender == RadioStanzaNormal ? "normal" : "adapted";
        ApplyStanzaMode();
    }

    /// <summary>Shows a whole slide — or paints the word on it for the karaoke.</summary>
    private void RenderUnit(int unit, int highlightWord)
    {
        // The slide index, the backdrop and the chip are updated even during a slide animation, so
        // they already show the slide that is arriving.
        _currentUnit = unit;
        int stanza = CurrentStanza;
        if (_showingBackdrop && _horizontalReadMode && stanza != _backdropStanza)
        {
            _backdropStanza = stanza;
            OnBackdropVerse();
        }
        SelectStanzaChip();
        // While a slide animates, its layers are drawn by ShowUnit and EndSlide. EndSlide repaints
        // the front layer with _lastWord once the animation ends.
        if (_sliding) return;
        FillWords(_front, unit, highlightWord);
        DrawAhead();
    }

    /// <summary>A slide as text runs: the word being sung in the guide colour, the rest plain. The
    /// title view shows the hymn's title; unsung labels are never highlighted.</summary>
    private void FillWords(WordsLayer layer, int unit, int highlightWord)
    {
        // Any index outside the layout draws the title view.
        if (unit < 0 || unit >= _layout.Count) unit = -1;
        WordSpan? slide = unit >= 0 && _engine is not null ? _layout.SpanOf(unit, highlightWord) : null;
        // A word that falls on an unsung label, or outside this slide, leaves the slide plain.
        if (slide is not null && _engine!.Locate(highlightWord) is { } where && _engine.IsUnsungLabel(where))
            slide = null;
        if (slide is null) highlightWord = -1;
        // Identical content needs no rebuild — rebuilding every tick would swap the text for an
        // identical one.
        if (ReferenceEquals(layer.Hymn, _hymn) && ReferenceEquals(layer.Layout, _layout)
            && layer.Unit == unit && layer.Word == highlightWord) return;
        // These four fields are what the check above compares, so every field that affects the
        // drawing must be recorded here.
        layer.Hymn = _hymn;
        layer.Layout = _layout;
        layer.Unit = unit;
        layer.Word = highlightWord;
        var inlines = layer.Text.Inlines;
        inlines.Clear();
        if (unit < 0) { inlines.Add(new Run(_hymn.Titulo)); return; }
        string text = _layout.Units[unit].Text;
        if (slide is null) { inlines.Add(new Run(text)); return; }
        WordSpan s = slide.Value;
        // The text is split into three runs around the word. With the text "Santo, santo" and a
        // span of (7, 5), the runs are "Santo, ", then "santo" in the guide colour, then "".
        inlines.Add(new Run(text[..s.Start]));
        inlines.Add(new Run(text.Substring(s.Start, s.Length)) { Foreground = GuideBrush });
        inlines.Add(new Run(text[(s.Start + s.Length)..]));
    }

    /// <summary>The next slide, drawn in the back layer ahead of time.</summary>
    private void DrawAhead()
    {
        if (!_horizontalReadMode || _sliding) return;
        // After the last slide, the slide ahead is the title, matching the wrap in ShowUnit.
        int ahead = _currentUnit + 1 >= _layout.Count ? -1 : _currentUnit + 1;
        FillWords(_back, ahead, -1);
        // Rasterised once, so moving it is a bitmap move instead of a re-render.
        if (_back.Slide.CacheMode is null) _back.Slide.CacheMode = new BitmapCache();
        // The layer is made visible, but SetLayerRoles keeps it at 0.001 opacity until a swap
        // makes it the front layer.
        _back.Box.Visibility = Visibility.Visible;
    }

    /// <summary>The resting roles of the two layers: the current slide shown, the one ahead
    /// practically transparent.</summary>
    private void SetLayerRoles()
    {
        _front.Box.Opacity = 1;
        _front.Box.Visibility = Visibility.Visible;
        _back.Box.Opacity = 0.001;
        // The automation ids follow the roles, so after a swap "StanzaText" is always the slide on
        // screen.
        System.Windows.Automation.AutomationProperties.SetAutomationId(_front.Text, "StanzaText");
        System.Windows.Automation.AutomationProperties.SetAutomationId(_back.Text, "StanzaTextAhead");
    }

    private IEnumerable<WordsLayer> Layers => new[] { _front, _back };

    /// <summary>The stanza text takes the panel's width minus 64 px of padding, at least 200 px.</summary>
    private void SetStanzaWidth()
    {
        // For example, a 1000 px panel gives text 936 px wide. Any panel narrower than 264 px
        // still gives 200 px.
        foreach (WordsLayer layer in Layers)
            layer.Text.Width = Math.Max(200, StanzaHost.ActualWidth - 64);
    }

    private void RenderVertical(int highlightWord)
    {
        // Everything is rebuilt on each call. _verticalWordRuns receives one run per engine word,
        // in word order, and ScrollVerticalToWord indexes it by word number.
        VerticalText.Inlines.Clear();
        _verticalWordRuns.Clear();
        VerticalText.Inlines.Add(new Run(_hymn.Titulo + "\n\n") { FontWeight = System.Windows.FontWeights.SemiBold });
        for (int s = 0; s < _hymn.Estrofas.Count; s++)
        {
            string stanza = _hymn.Estrofas[s];
            if (_engine is null)
            {
                VerticalText.Inlines.Add(new Run(stanza + "\n\n"));
                continue;
            }
            // cursor marks the end of the text already emitted for this stanza. The spaces and
            // punctuation between words go out as plain runs.
            int cursor = 0;
            int first = _engine.FirstWordOfStanza(s);
            int end = s + 1 < _hymn.Estrofas.Count ? _engine.FirstWordOfStanza(s + 1) : _engine.WordCount;
            for (int w = first; w < end; w++)
            {
                WordPosition where = _engine.Locate(w)!.Value;
                if (where.Start > cursor)
                    VerticalText.Inlines.Add(new Run(stanza[cursor..where.Start]));
                var run = new Run(stanza.Substring(where.Start, where.Length));
                if (w == highlightWord && !_engine.IsUnsungLabel(where)) run.Foreground = GuideBrush;
                VerticalText.Inlines.Add(run);
                _verticalWordRuns.Add(run);
                cursor = where.Start + where.Length;
            }
            VerticalText.Inlines.Add(new Run(stanza[cursor..] + "\n\n"));
        }
    }

    private void ScrollVerticalToWord(int word)
    {
        if (word < 0 || word >= _verticalWordRuns.Count) return;
        try
        {
            // The word's top edge is measured from its first character. Text that is not laid out
            // gives an empty rect, and the scroll is then skipped.
            Rect rect = _verticalWordRuns[word].ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) return;
            // This scrolls so the word sits one third of the way down the viewport. With a
            // viewport of 900 px, the word ends up 300 px from the top. The rect is in the text's
            // own coordinates, which are already the scroller's content coordinates.
            double y = rect.Top - VerticalScroller.ViewportHeight / 3.0;
            VerticalScroller.ScrollToVerticalOffset(Math.Max(0, y));
        }
        catch (Exception)
        {
            // The scroll is cosmetic.
        }
    }

    /// <summary>Shows a slide with a 260 ms ease-out slide from the side of the movement. Going
    /// past the last slide returns to the title view; going before it wraps to the last one.</summary>
    private void ShowUnit(int unit, int direction, bool animate = true)
    {
        if (!_horizontalReadMode) return;
        int last = _layout.Count;
        // Going past the end wraps to the title, and going before the title wraps to the last
        // slide. With 5 slides, unit 5 becomes -1 and unit -2 becomes 4.
        if (unit >= last) unit = -1;
        else if (unit < -1) unit = last - 1;
        EndSlide();
        if (!animate)
        {
            RenderUnit(unit, _lastWord);
            return;
        }

        // The back layer already holds the next slide from DrawAhead. When the content is the
        // same, FillWords returns at once, so going forward the swap needs no rebuild.
        WordsLayer oldLayer = _back;
        FillWords(oldLayer, unit, -1);
        _back = _front;
        _front = oldLayer;
        StopTranslate(_back);
        _back.Slide.CacheMode = null;
        // The old front layer is hidden rather than kept as the slide ahead, because DrawAhead in
        // EndSlide redraws and shows it once the animation ends.
        _back.Box.Visibility = Visibility.Hidden;
        if (_front.Slide.CacheMode is null) _front.Slide.CacheMode = new BitmapCache();
        SetLayerRoles();

        // Set before RenderUnit, so that call only updates the index, the backdrop and the chip,
        // and does not draw over the slide that is entering.
        _sliding = true;
        RenderUnit(unit, _lastWord);

        double span = _horizontalSwipe ? StanzaHost.ActualWidth : StanzaHost.ActualHeight;
        double start = direction >= 0 ? span : -span;
        var property = _horizontalSwipe ? TranslateTransform.XProperty : TranslateTransform.YProperty;
        StopTranslate(_front);
        // Each animation takes a new number. A completion only ends the slide if no later slide or
        // EndSlide has changed the count since.
        int slide = ++_slideCount;
        var animation = new DoubleAnimation(start, 0, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        animation.Completed += (_, _) => { if (slide == _slideCount) EndSlide(); };
        _front.Translate.BeginAnimation(property, animation);
    }

    private void EndSlide()
    {
        if (!_sliding) return;
        _sliding = false;
        _slideCount++; // any pending completion of the finished animation no longer matches
        StopTranslate(_front);
        _front.Slide.CacheMode = null;
        // Karaoke words that changed during the animation were not painted, so the front layer is
        // repainted with the current word.
        FillWords(_front, _currentUnit, _lastWord);
        DrawAhead();
    }

    private static void StopTranslate(WordsLayer layer)
    {
        layer.Translate.BeginAnimation(TranslateTransform.XProperty, null);
        layer.Translate.BeginAnimation(TranslateTransform.YProperty, null);
        layer.Translate.X = 0;
        layer.Translate.Y = 0;
    }

    /// <summary>Advancing by hand (drag, wheel, keys) — refused while the automatic advance runs.</summary>
    private void NextStanzaManual()
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
        {
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        ShowUnit(_currentUnit + 1, 1);
    }

    private void PreviousStanzaManual()
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
        {
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        ShowUnit(_currentUnit - 1, -1);
    }

    // ---------------- automatic advance by the recording ----------------

    /// <summary>Karaoke time: the player's position, or the slide-alone clock when no music plays.</summary>
    private double ClockMs()
    {
        // The preview time starts at the offset and advances with the stopwatch. A seek or a word
        // step moves the offset and restarts the stopwatch.
        if (_slideAlone) return _aloneOffsetMs + _aloneClock.Elapsed.TotalMilliseconds;
        // Any other recording reads as time 0, so its position never drives this hymn.
        if (!_player.IsPlayingHymn(_hymn)) return 0;
        return _player.PositionMs;
    }

    private void StartAutomatic()
    {
        if (_engine is null) return;
        _autoRunning = true;
        _lastWord = -2;
        if (!_tick.IsEnabled) _tick.Start();
    }

    private void StopAutomatic()
    {
        _autoRunning = false;
        _lastWord = -2;
        if (_horizontalReadMode) RenderUnit(_currentUnit, -1);
        else RenderVertical(-1);
        // The tick is kept while this hymn plays or the preview runs, because it also moves the
        // progress bar.
        if (!_player.IsPlayingHymn(_hymn) && !_slideAlone) _tick.Stop();
    }

    private void Tick()
    {
        double ms = ClockMs();
        if (!_seeking)
        {
            // The value is capped at the bar's maximum, because the clock can run beyond the end
            // of the track.
            AudioProgress.Value = Math.Min(AudioProgress.Maximum, ms);
            TimeProgress.Text = TextUtil.FormatDuration(ms);
        }
        // The preview ends 1.5 s after the last timing. With TotalMs = 180000, it stops at 181500
        // ms.
        if (_slideAlone && _engine is not null && ms > _engine.TotalMs + 1500)
        {
            StopSlideAlone();
            return;
        }
        if (!_autoRunning || _engine is null) return;

        // With the karaoke off, the word is -1, so slides advance but nothing is highlighted.
        int word = _settings.KaraokeOn ? _engine.WordIndexAt(ms) : -1;
        if (_horizontalReadMode)
        {
            // With the automatic advance the slide follows the hymn; otherwise karaoke keeps its slide.
            int target = _settings.AutomaticSlideOn ? _layout.UnitAt(_engine, ms) : _currentUnit;
            if (target != _currentUnit)
            {
                // _lastWord is set before ShowUnit, so the new slide is drawn with the current
                // word already highlighted.
                _lastWord = word;
                ShowUnit(target, target > _currentUnit ? 1 : -1);
            }
            else if (word != _lastWord)
            {
                _lastWord = word;
                RenderUnit(_currentUnit, word);
            }
        }
        else if (word != _lastWord)
        {
            _lastWord = word;
            RenderVertical(word);
            if (_settings.AutomaticSlideOn) ScrollVerticalToWord(word);
        }
    }

    // ---------------- slide alone (the timing without the music) ----------------

    private void StartSlideAlone()
    {
        if (_engine is null) return;
        if (_player.IsPlaying) _player.CloseService(); // the music and the alone clock would disagree

        _slideAlone = true;
        // The preview starts at the first sung word rather than at 0, which skips the instrumental
        // opening.
        _aloneOffsetMs = _engine.FirstWordMs;
        _aloneClock.Restart();
        SlideAloneButton.Content = "\uE71A"; // on
        Visibility karaokeControls = _settings.KaraokeOn ? Visibility.Visible : Visibility.Collapsed;
        PreviousWordButton.Visibility = karaokeControls;
        NextWordButton.Visibility = karaokeControls;
        PlayPreviousButton.Visibility = Visibility.Collapsed;
        PlayPauseButton.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Collapsed;
        PlayNextButton.Visibility = Visibility.Collapsed;

        AudioProgress.Maximum = _engine.TotalMs;
        AudioProgress.IsEnabled = true;
        TimeTotal.Text = TextUtil.FormatDuration(_engine.TotalMs);

        Toast.Show(Strings.T("slide_alone_start_txt"));
        // Starting from the title lets the first tick pick the slide from the clock.
        _currentUnit = -1;
        StartAutomatic();
    }

    private void StopSlideAlone()
    {
        _slideAlone = false;
        _aloneClock.Reset();
        SlideAloneButton.Content = "\uE916"; // off
        // The player controls come back.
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

    // ---------------- player controls ----------------

    private void ResetProgressBar()
    {
        AudioProgress.Value = 0;
        AudioProgress.IsEnabled = false;
        TimeProgress.Text = Strings.T("time_placeholder");
        TimeTotal.Text = Strings.T("time_placeholder");
        PlayPauseButton.Content = "\uE768"; // play
    }

    /// <summary>Reflects the player: the track's length, the play/pause icon and the play mode in
    /// effect. The progress bar only runs while the recording is this hymn.</summary>
    private void RefreshPlayerState()
    {
        if (_player.IsPlayingHymn(_hymn))
        {
            double total = _player.DurationMs;
            // A track whose length is not yet known gives the bar a maximum of 1000, so it never
            // has a maximum of 0.
            AudioProgress.Maximum = total > 0 ? total : 1000;
            AudioProgress.IsEnabled = true;
            TimeTotal.Text = TextUtil.FormatDuration(total);
            PlayPauseButton.Content = _player.IsRunning ? "\uE769" : "\uE768"; // pause / play
            if (!_tick.IsEnabled) _tick.Start();
        }
        else if (!_slideAlone) ResetProgressBar();
        if (_player.IsPlaying)
        {
            _playMode = _player.IsRandomPlaying ? "Random" : _player.IsSequentialPlaying ? "Sequential" : "Single";
            PlayModeButton.Content = _playMode switch { "Random" => "\uE8B1", "Sequential" => "\uE8EE", _ => "\uE8ED" };
        }
    }

    /// <summary>
    /// Player events are handled on the UI thread through the dispatcher, because they change
    /// controls.
    /// </summary>
    private void OnAudioBroadcast(AudioEvent audioEvent, AudioTrack? track) => Dispatcher.BeginInvoke(() =>
    {
        switch (audioEvent)
        {
            case AudioEvent.Ready:
                BusyVeil.Visibility = Visibility.Collapsed;
                // Several songs in line: the viewer moves on to the song that is playing now.
                if (track is not null && track.Identifier != _hymn.NumeroHimno)
                {
                    // When the track playing belongs to another hymn, that hymn is loaded.
                    // LoadHymn refreshes the player state and starts the timing itself, so the
                    // rest of this case is skipped.
                    Himno? next = _repo.Find(track.Index + 1);
                    if (next is not null) { LoadHymn(_repo.LoadFull(next)); break; }
                }
                RefreshPlayerState();
                DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType, null) ? "\uE73E" : "\uE896";
                Toast.Show(Strings.T("playing_msg"));
                ScreenKeeper.Keep(true); // the screen stays on while the music plays
                if (_timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
                {
                    // The timing starts from the title view, and the first tick moves to the slide
                    // for the current position.
                    _currentUnit = -1;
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
                if (_player.PlayingQueue) BusyVeil.Visibility = Visibility.Visible; // the next one is loading
                break;
            case AudioEvent.Closed:
                BusyVeil.Visibility = Visibility.Collapsed;
                ScreenKeeper.Keep(false);
                // StartSlideAlone closes the player itself, so the Closed event it causes must not
                // stop the preview that has just started.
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

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => ProcessHymnAudio();

    /// <summary>Play / pause, or starts this hymn in the chosen play mode.</summary>
    private void ProcessHymnAudio()
    {
        if (_player.IsPlayingHymn(_hymn))
        {
            if (_player.IsRunning)
            {
                _player.OnPause();
                PlayPauseButton.Content = "\uE768"; // play
            }
            else
            {
                _player.OnPlay();
                PlayPauseButton.Content = "\uE769"; // pause
            }
            return;
        }
        if (_slideAlone) StopSlideAlone();
        string language = _settings.Language;
        AudioTrack track = AudioTrack.For(_hymn, language, _audioType, _files);
        BusyVeil.Visibility = Visibility.Visible;
        // Each new start uses the stored play mode, not whatever mode the last queue reported.
        _playMode = _settings.DefaultPlayMode;

        // Whatever was playing stops first.
        _player.CloseService();
        switch (_playMode)
        {
            case "Random":
            {
                // In random mode this hymn plays first, followed by every other hymn in shuffled
                // order.
                var others = _repo.Himnos.Where(h => h.NumeroHimno != _hymn.NumeroHimno).OrderBy(_ => Random.Shared.Next());
                var queue = new List<AudioTrack> { track };
                queue.AddRange(AudioPlayer.TracksFor(others, _audioType));
                _player.IsRandomPlaying = true;
                _player.IsSequentialPlaying = false;
                _player.SetQueue(queue);
                _player.StartPlayingQueue();
                Toast.Show(Strings.T("random_play_text"));
                break;
            }
            case "Sequential":
            {
                var rest = _repo.Himnos.Skip(_hymn.Index);
                _player.IsRandomPlaying = false;
                _player.IsSequentialPlaying = true;
                _player.SetQueue(AudioPlayer.TracksFor(rest, _audioType));
                _player.StartPlayingQueue();
                Toast.Show(Strings.T("seq_play_text"));
                break;
            }
            default:
                _player.PlaySingle(track);
                break;
        }
        PlayPauseButton.Content = "\uE769";
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        else Toast.Show(Strings.T("audio_not_playing_str"));
    }

    private void PlayPreviousButton_Click(object sender, RoutedEventArgs e)
    {
        // Past 3 s into a running recording, "previous" restarts the current hymn. Otherwise it
        // goes to the previous hymn.
        if (_player.IsPlayingHymn(_hymn) && _player.IsRunning && _player.PositionMs > 3000)
            _player.SeekTo(0);
        else
            NavigateToNeighbour(-1, play: true);
    }

    private void PlayNextButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(+1, play: true);
    private void PreviousHymnButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(-1, play: false);
    private void NextHymnButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(+1, play: false);

    private void NavigateToNeighbour(int direction, bool play)
    {
        int target = _hymn.Number + direction;
        // Hymn numbers wrap. The hymn before 1 is the last one, and the hymn after the last one is
        // 1.
        if (target < 1) target = _repo.Count;
        else if (target > _repo.Count) target = 1;
        Himno? next = _repo.Find(target);
        if (next is null) return;
        ShowHymn(_repo.LoadFull(next), play);
    }

    /// <summary>Shows <paramref name="full"/>, stopping the previous hymn's timing — shared by the
    /// neighbours and the search.</summary>
    private void ShowHymn(Himno full, bool play)
    {
        // Order matters: the preview and the player are stopped before the new hymn loads, so the
        // old timing never drives the new text.
        if (_slideAlone) StopSlideAlone();
        if (play && _player.IsPlaying) _player.CloseService();
        StopAutomatic();
        LoadHymn(full);
        if (play) ProcessHymnAudio();
    }

    // ---------------- hymn search ----------------

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (Search.IsOpen) { Search.Close(); return; }
        OpenSearch("");
    }

    /// <summary>Opens the search box, with the key that started the search already typed.</summary>
    private void OpenSearch(string typed = "")
    {
        SideMenu.Visibility = Visibility.Collapsed; // one panel at a time
        SetChromeVisible(true); // hidden chrome would leave the search box floating over the text
        _chromeTimer.Stop(); // the chrome stays while the search is open
        Search.Open(typed);
    }

    private void GoToHymn(Himno entry)
    {
        // Choosing the hymn already on screen does nothing.
        if (_released || entry.Number == _hymn.Number) return;
        Himno full;
        try { full = _repo.LoadFull(entry); }
        catch (Exception)
        {
            Toast.Show(Strings.T("loading_hymn_problem")); return;
        }
        ShowHymn(full, play: false);
    }

    private void OnSearchDismissed()
    {
        if (_released) return; // the viewer left while the panel was open; no keyboard to hand back
        Focus();
        StartChromeTimer();
    }

    /// <summary>A click outside the search panel and its button closes the panel.</summary>
    private void CloseSearchOnClickElsewhere(object sender, MouseButtonEventArgs e)
    {
        if (Search.IsOpen && !Search.IsMouseOver && !SearchButton.IsMouseOver)
            Search.Close();
    }

    // ---------------- bottom-bar controls ----------------

    private void AudioTypeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!PortugueseEdition.HasBothAudioTypes(_settings.Language))
        {
            Toast.Show(Strings.T("only_audio_type_for_languaje"));
            return;
        }
        _audioType = _audioType == "Cantado" ? "Instrumental" : "Cantado";
        _settings.DefaultAudioType = _audioType;
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        Toast.Show(Strings.T(_audioType == "Instrumental" ? "changed_to_instrumental_msg" : "changed_to_sing_msg"));
        if (_player.IsPlaying) // changing the voice stops what is playing
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType, null) ? "\uE73E" : "\uE896";
    }

    /// <summary>Moves this hymn to its next recorded version and reloads it.</summary>
    private void HymnVersionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_hymn.HasVersions || _repo.Find(_hymn.Number) is not { } entry) return;
        if (_slideAlone) StopSlideAlone();
        if (_player.IsPlayingHymn(_hymn)) _player.CloseService();
        StopAutomatic(); // the timing belonged to the old version
        ResetProgressBar();
        string version = _hymn.NextVersion(_settings.GetHymnVersion(_hymn.NumeroHimno));
        _settings.SetHymnVersion(_hymn.NumeroHimno, version);
        Himno full;
        try { full = _repo.LoadFull(entry); }
        catch (Exception)
        {
            // Back to the default version, and stay on the hymn as it is.
            _settings.SetHymnVersion(_hymn.NumeroHimno, "");
            Toast.Show(Strings.T("loading_hymn_problem"));
            HymnVersionButton.Content = Himno.VersionLabel(_files.VersionOf(_hymn));
            return;
        }
        LoadHymn(full);
        Toast.Show(Strings.Format("hymn_version_changed", Himno.VersionLabel(version)));
    }

    private void PlayModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Each press cycles the mode Single → Random → Sequential → Single.
        _playMode = _playMode switch { "Single" => "Random", "Random" => "Sequential", _ => "Single" };
        _settings.DefaultPlayMode = _playMode;
        PlayModeButton.Content = _playMode switch { "Random" => "\uE8B1", "Sequential" => "\uE8EE", _ => "\uE8ED" };
        Toast.Show(Strings.T(_playMode switch { "Random" => "random_playing_text", "Sequential" => "seq_playing_text", _ => "single_playing_text" }));
        if (_player.IsPlaying) // switching the mode stops what is playing
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
    }

    private void AutoSlideButton_Click(object sender, RoutedEventArgs e)
    {
        // While the hymn advances by itself the toggles are locked.
        if (_autoRunning)
        {
            // The toggle has already flipped on click, so it is set back to the stored value.
            AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        if (_settings.AutomaticSlideOn)
        {
            // Turning the automatic advance off also turns the karaoke off. With the karaoke
            // toggle below, the guide is never on without the advance.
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

    private void KaraokeButton_Click(object sender, RoutedEventArgs e)
    {
        // See AutoSlideButton_Click.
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
            _settings.KaraokeOn = true; // turning the guide on turns the automatic advance on too
            _settings.AutomaticSlideOn = true;
            Toast.Show(Strings.T("text_guide_on_txt"));
        }
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
    }

    private void SlideAloneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_timesAvailable || (!_settings.AutomaticSlideOn && !_settings.KaraokeOn))
        {
            Toast.Show(Strings.T("automatic_options_disabled"));
            return;
        }
        if (_slideAlone) StopSlideAlone();
        else StartSlideAlone();
    }

    private void PreviousWordButton_Click(object sender, RoutedEventArgs e) => StepWord(-1);
    private void NextWordButton_Click(object sender, RoutedEventArgs e) => StepWord(+1);

    private void StepWord(int delta)
    {
        if (_engine is null || !_slideAlone) return;
        // Steps to the word next to the one at the clock, clamped to the engine's words. On the
        // first word, "previous" stays on word 0.
        int target = Math.Clamp(_engine.WordIndexAt(ClockMs()) + delta, 0, _engine.WordCount - 1);
        SetAloneClock(_engine.TimeOfWord(target));
    }

    private void SetAloneClock(double ms)
    {
        _aloneOffsetMs = ms;
        _aloneClock.Restart();
        // -2 never equals a word, so the next tick redraws even when the word has not changed.
        _lastWord = -2;
    }

    private async void DownloadAloneButton_Click(object sender, RoutedEventArgs e)
    {
        string question = Strings.T(_files.IsDownloaded(_hymn, _audioType, null) ? "redownload_msj" : "download_alone_msj");
        if (!WindowExtensions.Confirm(HostWindow, Strings.T("acci_n_requerida"), question)) return;

        string quality = _settings.GetQuality(_audioType);
        string version = _files.VersionOf(_hymn);
        string audioUrl = ServerPaths.AudioDownloadUrl(_settings.Language, _audioType, quality, _hymn, version);
        string path = _files.AudioPath(_hymn, _audioType, version);
        if (_player.IsPlayingHymn(_hymn)) // the file is going to be overwritten
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        BusyVeil.Visibility = Visibility.Visible;
        try
        {
            await DownloadService.DownloadFileAsync(audioUrl, path);
            Toast.Show(Strings.T("audio_already_downloaded_txt"));
        }
        catch (Exception ex)
        {
            Toast.Show(Strings.Format("download_failed_one", _hymn.Titulo) + "\n" + ex.Message);
        }
        finally
        {
            // Runs on success and on failure alike, so the busy veil always goes away and the icon
            // shows what is on disk now.
            BusyVeil.Visibility = Visibility.Collapsed;
            DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType, null) ? "\uE73E" : "\uE896";
        }
    }

    private void AudioProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _seeking = true;

    private void AudioProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _seeking = false;
        ApplySeek(AudioProgress.Value);
    }

    // While dragging, the time label follows the handle; the seek happens on release.
    private void AudioProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_seeking) TimeProgress.Text = TextUtil.FormatDuration(e.NewValue);
    }

    private void ApplySeek(double ms)
    {
        // In the preview, a seek moves its clock. With no recording of this hymn and no preview,
        // the seek does nothing.
        if (_slideAlone)
        {
            SetAloneClock(ms);
            return;
        }
        if (_player.IsPlayingHymn(_hymn))
        {
            _player.SeekTo(ms);
            _lastWord = -2;
        }
    }

    // ---------------- the auto-hiding chrome ----------------

    private void StartChromeTimer()
    {
        _chromeTimer.Stop();
        // The preview layout keeps the chrome. Otherwise it hides five seconds after the first
        // sung word (ten seconds without timings), never sooner than three.
        if (PreviewLayout) return;
        // For example, a first word at 12000 ms hides the chrome at 17000 ms. A hymn with no
        // timings hides it after 10000 ms.
        double firstGuide = _engine is not null ? _engine.FirstWordMs + 5000 : 10000;
        _chromeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(3000, firstGuide));
        _chromeTimer.Start();
    }

    private void SetChromeVisible(bool visible)
    {
        visible |= PreviewLayout; // the projector preview always keeps its bars
        _chromeVisible = visible;
        Toolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AudioBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ApplyChromeLayout();
        if (visible) StartChromeTimer();
        else
        {
            _chromeTimer.Stop();
            SideMenu.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Leaves room for the bars while they show, and lays the stage out for the projector preview.</summary>
    private void ApplyChromeLayout()
    {
        bool chrome = _chromeVisible && !PreviewLayout;
        // The bottom margin leaves room for the audio bar. It is at least 150 px, or the bar's
        // height plus 12 px when that is larger.
        double bottom = Math.Max(150, AudioBar.ActualHeight + 12);
        Thickness margin = chrome ? new Thickness(32, 60, 32, bottom) : new Thickness(32, 24, 32, 24);
        StanzaViewbox.Margin = margin;
        StanzaViewboxAhead.Margin = margin;
        ApplyStanzaSize();
        VerticalScroller.Padding = chrome ? new Thickness(0, 56, 0, bottom) : new Thickness(0, 16, 0, 16);
        VerticalScroller.VerticalScrollBarVisibility = PreviewLayout ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto;
        Projector.LayoutStage(StageFrame, this, Toolbar.Height, AudioBar.ActualHeight, PreviewLayout);
    }

    private void ContentArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(ContentArea);
        _dragStartedAt = DateTime.UtcNow;
        _dragging = true;
        // Capturing the mouse delivers the button release here even when it happens outside the
        // area.
        ContentArea.CaptureMouse();
    }

    /// <summary>The slide follows the pointer along the swipe axis.</summary>
    private void ContentArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || !_horizontalReadMode) return;
        Point position = e.GetPosition(ContentArea);
        if (_horizontalSwipe) _front.Translate.X = position.X - _dragStart.X;
        else _front.Translate.Y = position.Y - _dragStart.Y;
    }

    private void ContentArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ContentArea.ReleaseMouseCapture();
        Point end = e.GetPosition(ContentArea);
        // The swipe runs along the transition axis.
        double delta = _horizontalSwipe ? end.X - _dragStart.X : end.Y - _dragStart.Y;
        // A swipe must cover more than 70 px within 400 ms. A move of 10 px or less counts as a
        // click. Anything between those only snaps the slide back.
        bool quick = (DateTime.UtcNow - _dragStartedAt).TotalMilliseconds <= 400;

        _front.Translate.X = 0; // drop any partial drag offset: the slide animation owns the transform
        _front.Translate.Y = 0;
        if (_horizontalReadMode && Math.Abs(delta) > 70 && quick)
        {
            // Dragging right or down goes back, as if pulling the previous slide in from that
            // side.
            if (delta > 0) PreviousStanzaManual();
            else NextStanzaManual();
        }
        else if (Math.Abs(delta) <= 10)
        {
            // A still click closes the side menu, or else shows/hides the chrome.
            if (SideMenu.Visibility == Visibility.Visible)
                SideMenu.Visibility = Visibility.Collapsed;
            else SetChromeVisible(!_chromeVisible);
        }
    }

    private void Viewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            // Ctrl + wheel changes the text size in steps of two.
            int current = _settings.TextFit && _horizontalReadMode
                ? (int)Math.Round(_front.Text.FontSize) : _settings.TextSize;
            // With fitting on, steps start from the size actually shown. The result is kept within
            // the slider's range of 20 to 150.
            ApplyTextSize(Math.Clamp(current + (e.Delta > 0 ? 2 : -2), Globals.MinTextSize, Globals.MaxTextSize));
            e.Handled = true;
        }
        else if (_horizontalReadMode && !IsOverSideMenu(e))
        {
            // One wheel notch moves one slide; over the side menu the wheel scrolls the menu.
            if (e.Delta < 0) NextStanzaManual();
            else PreviousStanzaManual();
            e.Handled = true;
        }
    }

    /// <summary>The pointer is over the open side menu.</summary>
    private bool IsOverSideMenu(MouseEventArgs e) =>
        SideMenu.Visibility == Visibility.Visible && SideMenu.IsMouseOver;

    private void Viewer_KeyDown(object sender, KeyEventArgs e)
    {
        // While the search box has the focus its own key handler drives everything.
        if (Search.IsKeyboardFocusWithin) return;
        HandleKey(e);
    }

    /// <summary>The viewer's keyboard shortcuts.</summary>
    public void HandleKey(KeyEventArgs e)
    {
        // A key that starts a search opens the search box with it.
        if (HymnSearchPanel.SearchKey(e) is { } typed)
        {
            OpenSearch(typed);
            return;
        }
        switch (e.Key)
        {
            case Key.Space: ProcessHymnAudio(); e.Handled = true; break;
            case Key.Right or Key.PageDown when _horizontalReadMode: NextStanzaManual(); e.Handled = true; break;
            case Key.Left or Key.PageUp when _horizontalReadMode: PreviousStanzaManual(); e.Handled = true; break;
            case Key.F11: SetFullScreen(!IsFullScreen); e.Handled = true; break;
            // Escape undoes one thing per press: it leaves full screen first, then brings the
            // chrome back, and only then closes the viewer.
            case Key.Escape:
                if (IsFullScreen) SetFullScreen(false);
                else if (!_chromeVisible) SetChromeVisible(true);
                else Navigation.CloseViewer();
                e.Handled = true;
                break;
            case Key.N:
                NavigateToNeighbour(+1, play: false);
                break;
            case Key.P:
                NavigateToNeighbour(-1, play: false);
                break;
            // Blanking only serves a projector that is already open.
            case Key.B when Projector.IsOpen:
                Projector.ToggleBlank();
                e.Handled = true;
                break;
        }
    }

    private void SetFullScreen(bool on)
    {
        Navigation.Main?.SetFullScreen(on);
        FullScreenButton.Content = on ? "\uE73F" : "\uE740"; // BackToWindow / FullScreen
    }

    private void FullScreenButton_Click(object sender, RoutedEventArgs e) => SetFullScreen(!IsFullScreen);
    private void BackButton_Click(object sender, RoutedEventArgs e) => Navigation.CloseViewer();

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        Search.Close(); // one panel at a time
        // While the hymn advances by itself the menu cannot be opened.
        if (_autoRunning && SideMenu.Visibility != Visibility.Visible)
        {
            Toast.Show(Strings.T("disabled_menu_during_autoplay"));
            return;
        }
        SideMenu.Visibility = SideMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _chromeTimer.Stop(); // the chrome stays while the menu is open
    }

    private void RefreshFavoriteAndPlaylist()
    {
        bool isFavorite = HymnRepository.CsvContains(_settings.FavoritesCsv, _hymn);
        FavoriteButton.Content = isFavorite ? "\uE735" : "\uE734";
        FavoriteButton.ToolTip = Strings.T(isFavorite ? "delete_from_favorites" : "agregar_a_favoritos");
        PlaylistButton.Content = _lists.IsInAnyListBesidesFavorites(_hymn.NumeroHimno) ? "\uE738" : "\uE710";
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.FavoritesCsv = HymnRepository.CsvToggle(_settings.FavoritesCsv, _hymn, out bool added);
        Toast.Show(Strings.T(added ? "added_to_favorites_msg" : "deleted_from_favorites_msg"));
        RefreshFavoriteAndPlaylist();
    }

    private void PlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        ListDialogs.ShowAddToList(HostWindow, _lists, _hymn);
        RefreshFavoriteAndPlaylist();
    }

    private void MenuShare_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, linkOnly: false, Toast);
    private void MenuCopyLink_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, linkOnly: true, Toast);

    /// <summary>Opens the timing correction on the stanza on screen (the first word in the whole-hymn
    /// mode), after stopping playback; reloads the timings when they were changed.</summary>
    private void MenuCorrectTimings_Click(object sender, RoutedEventArgs e)
    {
        SideMenu.Visibility = Visibility.Collapsed;
        if (!_timesAvailable) return;
        if (_slideAlone) StopSlideAlone();
        if (_player.IsPlaying) _player.CloseService();
        StopAutomatic();
        ResetProgressBar();
        int stanza = _horizontalReadMode ? CurrentStanza : -1;
        // With no stanza on screen, which covers the title view and the whole-hymn mode, the
        // correction opens at label 1.
        int firstLabel = stanza >= 0 ? HymnTimings.FirstWordOfStanza(_hymn.Estrofas, stanza) : 1;
        var spec = TimingCorrections.SpecFor(_repo, _files, _settings, _hymn, firstLabel);
        if (!spec.Fits) return;
        var page = new TimingCorrectionPage(spec, AppServices.TimingFixes, _settings.DonorDesktopId);
        Navigation.ShowPage(page);
        if (!_released && page.Changed) // the viewer may have been closed meanwhile
        {
            InitViewerHelper(); // the viewer's own copy of the fixed times
            RefreshPlayerState();
        }
    }

    private void MenuTextHymnal_Click(object sender, RoutedEventArgs e) =>
        Toast.Show(Strings.T("already_in_text_hymn_msg"));

    /// <summary>Slides / sheet music: the hymn opens in the image viewer.</summary>
    private void MenuSlidesHymnal_Click(object sender, RoutedEventArgs e) => SwitchToImageViewer("AlternateImgs");
    private void MenuNotesHymnal_Click(object sender, RoutedEventArgs e) => SwitchToImageViewer("NotesImgs");

    private void SwitchToImageViewer(string type)
    {
        if (_slideAlone) StopSlideAlone();
        Navigation.ShowViewer(new ImageViewer(_hymn, type));
    }

    private void MenuOldHymnal_Click(object sender, RoutedEventArgs e) =>
        WindowExtensions.Info(HostWindow, Strings.T("old_label"), Strings.Format("old_hymn_number", _hymn.Old));

    private void MenuEasy_Click(object sender, RoutedEventArgs e)
    {
        _settings.ApplyEasyMode();
        LoadConfigurations();
    }

    private void MenuImmersive_Click(object sender, RoutedEventArgs e)
    {
        _settings.ApplyImmersiveMode();
        LoadConfigurations();
    }

    // ---------------- viewer options ----------------

    private void TextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingUi) return;
        ApplyTextSize((int)Math.Round(e.NewValue), persist: false);
    }

    private void TextSizeSlider_Released(object sender, RoutedEventArgs e)
    {
        if (!_loadingUi) _settings.TextSize = (int)Math.Round(TextSizeSlider.Value);
    }

    private void ApplyTextSize(int size, bool persist = true)
    {
        if (persist) _settings.TextSize = size;
        // Choosing a size by hand turns fitting off, so the chosen size is the one shown.
        _settings.TextFit = false; // choosing a size turns fitting off
        ApplyStanzaSize(size);
        VerticalText.FontSize = size;
        // The previous flag is restored rather than cleared, because this method can run while
        // LoadConfigurations already holds it.
        bool prev = _loadingUi;
        _loadingUi = true;
        TextFitCheck.IsChecked = false;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        _loadingUi = prev;
    }

    private void TextFitCheck_Click(object sender, RoutedEventArgs e)
    {
        _settings.TextFit = TextFitCheck.IsChecked == true;
        ApplyStanzaSize();
    }

    /// <summary>The stanza's size: the chosen one, or the fitted one when text fitting is on
    /// (<see cref="HymnFitSize"/>). Runs on every layout change, so the size follows the window.</summary>
    private void ApplyStanzaSize(int? picked = null)
    {
        double size = picked ?? _settings.TextSize;
        Thickness margin = StanzaViewbox.Margin;
        // The front layer's text width, set by SetStanzaWidth, is used for both layers, since they
        // always share it.
        double width = Math.Floor(StanzaText.Width);
        // The height available is the panel minus the front layer's margins, which
        // ApplyChromeLayout changes as the bars show and hide.
        double height = Math.Floor(StanzaHost.ActualHeight - margin.Top - margin.Bottom);
        // Before layout the width or height is 0 and the fit is skipped, leaving the chosen size.
        if (width > 0 && height > 0) size = TextFit.SlideSize(_settings.TextFit, size, HymnFitSize(width, height));

        // Both layers get the same size.
        foreach (WordsLayer layer in Layers)
            if (layer.Text.FontSize != size) layer.Text.FontSize = size;
    }

    /// <summary>The largest font size (8 to 150) at which every slide of the hymn fits the panel:
    /// the wrapped text within its height and the longest word within its width. Cached per panel
    /// size, font and layout.</summary>
    private double HymnFitSize(double width, double height)
    {
        // The cache key covers everything the measure depends on. Swapping the layout object
        // empties the cache as well.
        string key = $"{width}x{height}|{StanzaText.FontFamily}|{StanzaText.FontWeight}|{_layout.Adapted}";
        // A new layout drops the cached sizes.
        if (!ReferenceEquals(_fitLayout, _layout))
        {
            _fitLayout = _layout;
            _fitSizes.Clear();
        }
        if (_fitSizes.TryGetValue(key, out double cached)) return cached;

        _fitProbe ??= new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center };
        var probe = _fitProbe;
        probe.FontFamily = StanzaText.FontFamily; // the measure runs in the painted font
        probe.FontWeight = StanzaText.FontWeight;
        probe.FontStyle = StanzaText.FontStyle;
        probe.FontStretch = StanzaText.FontStretch;
        probe.LineStackingStrategy = StanzaText.LineStackingStrategy;
        probe.LineHeight = StanzaText.LineHeight;
        probe.Width = width;
        var typeface = new Typeface(probe.FontFamily, probe.FontStyle, probe.FontWeight, probe.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        bool Fits(string text, double size)
        {
            // Text is only assigned when it is a different string, so trying several sizes on one
            // slide does not reset the text each time.
            if (!ReferenceEquals(probe.Text, text)) probe.Text = text;
            probe.FontSize = size;
            probe.Measure(new System.Windows.Size(width, double.PositiveInfinity));
            // A slide fits when its wrapped height is within the panel and its longest word does
            // not need to break across lines.
            return probe.DesiredSize.Height <= height && LongestWordWidth(text, typeface, pixelsPerDip) * size <= width;
        }
        // Searches the sizes from 150 down to 8 for one at which every slide fits.
        double size = TextFit.HymnSize(_layout.Texts, Globals.MaxTextSize, TextFit.MinSize, Fits);
        // The adapted mode also fits the whole stanzas and takes the larger size.
        if (_layout.Adapted)
            size = Math.Max(size, TextFit.HymnSize(_hymn.Estrofas, Globals.MaxTextSize, TextFit.MinSize, Fits));
        // In adapted mode a stanza that is split still counts as fitting if the whole stanza fits,
        // so the larger of the two sizes is kept.
        _fitSizes[key] = size;
        return size;
    }

    /// <summary>The widest word of the text at font size 1, so one measure serves every size the
    /// fit search tries. Cached per text.</summary>
    private double LongestWordWidth(string text, Typeface typeface, double pixelsPerDip)
    {
        if (_wordWidths.TryGetValue(text, out double cached)) return cached;
        double width = 0;
        // Splitting on null breaks the text on any whitespace, line breaks included.
        foreach (string word in text.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var glyphs = new FormattedText(word, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                typeface, 100, System.Windows.Media.Brushes.Black, pixelsPerDip);
            // The width measured at 100 is divided by 100 to give the width per font unit. A word
            // 312 px wide at size 100 takes 187.2 px at size 60.
            width = Math.Max(width, glyphs.WidthIncludingTrailingWhitespace / 100.0);
        }
        return _wordWidths[text] = width;
    }

    private void MenuTextColor_Click(object sender, RoutedEventArgs e)
    {
        uint? argb = ColorPickerDialog.Pick(HostWindow, _settings.TextColor);
        if (argb is null) return;
        _settings.TextColor = argb.Value;
        LoadConfigurations();
        Toast.Show(Strings.T("selected_color_msg"));
    }

    private void MenuShadowColor_Click(object sender, RoutedEventArgs e)
    {
        uint? argb = ColorPickerDialog.Pick(HostWindow, _settings.BorderColor);
        if (argb is null) return;
        _settings.BorderColor = argb.Value;
        LoadConfigurations();
        Toast.Show(Strings.T("selected_color_msg"));
    }

    private void MenuGuideColor_Click(object sender, RoutedEventArgs e)
    {
        uint? argb = ColorPickerDialog.Pick(HostWindow, _settings.KaraokeColor);
        if (argb is null) return;
        // No reload is needed: GuideBrush reads the colour at each paint, so the next highlighted
        // word uses it.
        _settings.KaraokeColor = argb.Value;
        Toast.Show(Strings.T("selected_color_msg"));
    }

    private void MenuBackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        uint? argb = ColorPickerDialog.Pick(HostWindow, _settings.BackgroundColor);
        if (argb is null) return;
        _settings.BackgroundColor = argb.Value;
        LoadConfigurations();
        Toast.Show(Strings.T("selected_color_msg"));
    }

    private void ShadowCheck_Click(object sender, RoutedEventArgs e)
    {
        _settings.ActiveTextShadow = ShadowCheck.IsChecked == true;
        LoadConfigurations();
    }

    private void RadioBackgroundImage_Click(object sender, RoutedEventArgs e) { _settings.DefaultBackgroundType = "Image"; LoadConfigurations(); }
    private void RadioBackgroundColor_Click(object sender, RoutedEventArgs e) { _settings.DefaultBackgroundType = "Color"; LoadConfigurations(); }
    /// <summary>
    /// Changing the read mode to stanzas goes back to the title view before the layout is rebuilt.
    /// </summary>
    private void RadioReadStanza_Click(object sender, RoutedEventArgs e) { _settings.DefaultReadMode = "Horizontal"; _currentUnit = -1; LoadConfigurations(); }
    private void RadioReadFull_Click(object sender, RoutedEventArgs e) { _settings.DefaultReadMode = "Vertical"; LoadConfigurations(); }
    /// <summary>
    /// The swipe direction takes effect on the next slide. Nothing is redrawn.
    /// </summary>
    private void RadioTransitionHorizontal_Click(object sender, RoutedEventArgs e) { _settings.DefaultTextSlideMode = "Horizontal"; _horizontalSwipe = true; SideMenu.Visibility = Visibility.Collapsed; }
    private void RadioTransitionVertical_Click(object sender, RoutedEventArgs e) { _settings.DefaultTextSlideMode = "Vertical"; _horizontalSwipe = false; SideMenu.Visibility = Visibility.Collapsed; }

    /// <summary>One of the two stanza layers (the slide on screen and the one ahead), with what it
    /// last drew.</summary>
    private sealed class WordsLayer
    {
        public Himno? Hymn;
        public StageLayout? Layout;
        public int Unit;
        public int Word;

        public WordsLayer(Viewbox box, Border slide, TranslateTransform translate, TextBlock text)
        {
            Box = box;
            Slide = slide;
            Translate = translate;
            Text = text;
            // int.MinValue never equals a slide or the title (-1), so the first FillWords on a
            // layer always draws.
            Unit = int.MinValue;
            Word = -1;
        }

        public Viewbox Box { get; }
        public Border Slide { get; }
        public TranslateTransform Translate { get; }
        public TextBlock Text { get; }
    }
}
