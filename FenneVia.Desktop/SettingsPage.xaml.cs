/*
 * Fills the settings controls from the shared AppSettings object and writes each change straight
 * back to it from the control's click or slider handler. LoadValues rewrites every control and
 * recomputes which cards are visible, and it runs again after any change that alters that layout
 * (language, songbook, donor redemption). The _loading flag keeps slider and language handlers
 * from reacting while LoadValues assigns values. Donor-gated backdrop controls go through
 * DonorUi.Require and refuse or revert input when it returns false. Language changes set a flag
 * the owner reads through NeedsMainWindowReload, and storage folders are set for every language at
 * once.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FenneVia.Core;
using Microsoft.Win32;

namespace FenneVia.Desktop;

/// <summary>Lets the user change the reading settings; shown over MainWindow.</summary>
public partial class SettingsPage : AppPage
{
    /// <summary>
    /// The single shared settings instance; every handler assigns to it as soon as a control
    /// changes, so this class has no separate apply or cancel step.
    /// </summary>
    private readonly AppSettings _settings = AppServices.Settings;
    /// <summary>
    /// Set by both language handlers and never cleared here, so one language change keeps the
    /// reload request for the life of the page.
    /// </summary>
    private bool _reloadMain;
    /// <summary>
    /// Starts true because InitializeComponent and the first LoadValues assign slider values, which
    /// raise ValueChanged before any user input.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Result of the last redeem attempt; null until the user tries a PIN, after which
    /// ShowDonorState prefers it over the stored donor flag.
    /// </summary>
    private DonorStatus? _donorStatus;

    /// <summary>True when a setting changed that MainWindow applies only at load (the language),
    /// so the main window must be rebuilt after the settings close.</summary>
    public bool NeedsMainWindowReload => _reloadMain;

    /// <summary>
    /// When focusDonor is true, focusing waits for Loaded so the card is in the visual tree before
    /// BringIntoView scrolls to it.
    /// </summary>
    public SettingsPage(bool focusDonor = false)
    {
        // Controls exist only after InitializeComponent, so it must run before LoadValues touches
        // them.
        InitializeComponent();
        LoadValues();
        if (focusDonor) Loaded += (_, _) => FocusDonorCard();
    }

    public void FocusDonorCard()
    {
        DonorCard.BringIntoView();
        DonorPin.Focus();
    }

    private void LoadValues()
    {
        // Reset to true on every call, not only the first, since LoadValues is re-entered from
        // several handlers after construction.
        _loading = true;
        var isEs = _settings.Language == "es";
        UseSystemLanguage.IsChecked = _settings.UseSystemLanguage;
        LangEs.IsChecked = isEs;
        LangEn.IsChecked = _settings.Language == "en";
        LangPt.IsChecked = _settings.Language == "pt";
        // While the system language is followed, the three language radios are disabled but still
        // show the language that was picked for it.
        LangEn.IsEnabled = LangPt.IsEnabled = LangEs.IsEnabled = !_settings.UseSystemLanguage;

        ThemeSystem.IsChecked = _settings.ThemeMode == "System";
        ThemeLight.IsChecked = _settings.ThemeMode == "Light";
        ThemeDark.IsChecked = _settings.ThemeMode == "Dark";

        AudioCantado.IsChecked = _settings.DefaultAudioType == "Cantado";
        // Any stored value other than "Cantado" shows Instrumental as the choice.
        AudioInstrumental.IsChecked = !AudioCantado.IsChecked;
        // Audio comes in two flavours, so the chooser only appears for the language that has one.
        AudioTypeGroup.Visibility = isEs ? Visibility.Visible : Visibility.Collapsed;
        DownloadOnPlay.IsChecked = _settings.DownloadAudioOnPlay;

        var hymnal = _settings.DefaultHimnarioType;
        // If the stored value matches none of the three strings, no radio is checked and textMode
        // below is false.
        HymnalText.IsChecked = hymnal == "MickeCastImgs";
        HymnalSlides.IsChecked = hymnal == "AlternateImgs";
        HymnalNotes.IsChecked = hymnal == "NotesImgs";
        // The English songbook has only text, so the picker is hidden there.
        HymnalCard.Visibility = _settings.Language == "en" ? Visibility.Collapsed : Visibility.Visible;
        // Example: "AlternateImgs" gives textMode false, which collapses the background, preview,
        // reading and appearance cards and shows AnimationCard; "MickeCastImgs" gives the reverse.
        var textMode = hymnal == "MickeCastImgs";

        // Background art and verse transitions are tied to the text reader; slides and notes look
        // the same in every background mode.
        BackgroundCard.Visibility = PreviewCard.Visibility = ReadingCard.Visibility = AppearanceCard.Visibility =
            textMode ? Visibility.Visible : Visibility.Collapsed;
        AnimationCard.Visibility = textMode ? Visibility.Collapsed : Visibility.Visible;

        // Stanza reading is stored as "Horizontal"; any other value shows Full, and the transition
        // choices are visible only for stanza reading.
        ReadStanza.IsChecked = _settings.DefaultReadMode == "Horizontal";
        ReadFull.IsChecked = !ReadStanza.IsChecked;
        TransitionGroup.Visibility = ReadStanza.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TransitionHorizontal.IsChecked = _settings.DefaultTextSlideMode == "Horizontal";
        TransitionVertical.IsChecked = !TransitionHorizontal.IsChecked;

        TextFitCheck.IsChecked = _settings.TextFit;
        // Assigning Value raises TextSizeSlider_ValueChanged, which returns early because _loading
        // is still true.
        TextSizeSlider.Value = _settings.TextSize;
        TextSizeValue.Text = _settings.TextSize.ToString();
        TextColorSwatch.Background = ColorUtil.Brush(_settings.TextColor);
        ShadowCheck.IsChecked = _settings.ActiveTextShadow;
        ShadowColorRow.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        ShadowColorSwatch.Background = ColorUtil.Brush(_settings.BorderColor);
        GuideColorSwatch.Background = ColorUtil.Brush(_settings.KaraokeColor);

        // The backdrop controls appear only with the background picture; the color swatch is the
        // complement of the same switch.
        BackgroundImage.IsChecked = _settings.DefaultBackgroundType == "Image";
        BackgroundColor.IsChecked = !BackgroundImage.IsChecked;
        BackgroundColorRow.Visibility = BackgroundColor.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        BackgroundColorSwatch.Background = ColorUtil.Brush(_settings.BackgroundColor);

        BackdropRows.Visibility = BackgroundImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The same _loading guard stops BackdropVeilSlider_ValueChanged from repainting the
        // preview here; RefreshPreview does it at the end.
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilValue.Text = _settings.BackdropVeil + "%";
        BackdropColors.IsChecked = _settings.BackdropColors;
        BackdropDrift.IsChecked = _settings.BackdropDrift;
        BackdropPerVerse.IsChecked = _settings.BackdropPerVerse;

        // Every backdrop control is donor-gated, so non-donors see them dimmed and locked —
        // the badge explains why.
        BackdropDonorBadge.Visibility = _settings.IsDonor ? Visibility.Collapsed : Visibility.Visible;
        // For non-donors the rows stay visible but drawn at 60% opacity, while the preview
        // handlers block the input.
        BackdropRows.Opacity = _settings.IsDonor ? 1.0 : 0.6;
        BackdropDonorBadge.Text = DonorUi.BadgeText;
        BackdropColors.Content = DonorUi.Mark(Strings.T("backdrop_colors_label"), !_settings.IsDonor);
        BackdropDrift.Content = DonorUi.Mark(Strings.T("backdrop_drift_label"), !_settings.IsDonor);
        BackdropPerVerse.Content = DonorUi.Mark(Strings.T("backdrop_per_verse_label"), !_settings.IsDonor);

        // Runs on every reload so the donor card follows IsDonor and the latest redeem result.
        ShowDonorState();

        var animation = _settings.DefaultAnimation;
        AnimSlide.IsChecked = animation == "SlideAnimationType";
        AnimBackFront.IsChecked = animation == "BacktoFrontAnimationType";
        AnimCube.IsChecked = animation == "CuboAnimationType";
        AnimFlipHorizontal.IsChecked = animation == "FlipHorizontalAnimationType";
        AnimFlipPage.IsChecked = animation == "FlipPageAnimationType";
        AnimTablet.IsChecked = animation == "TabletAnimationType";

        // Only the "Cantado" tree root is shown; SetStorageRoot keeps all trees and languages on
        // the same root, so one path stands for all of them.
        StorageFolder.Text = _settings.GetStorageRoot("Cantado");
        RefreshPreview();
        // Cleared last so that nothing assigned above reaches the guarded handlers as a user
        // change.
        _loading = false;
    }

    private void ShowDonorState()
    {
        // Locked features carry their own 🔒, so a perks sentence on their subtitle would be
        // saying the same thing twice per row; the ♥ line is for the donors who have it.
        var isDonor = _settings.IsDonor;
        DonorDesc.Text = Strings.T(isDonor ? "donor_perks" : "donor_desc");
        DonorPerks.Visibility = isDonor ? Visibility.Collapsed : Visibility.Visible;
        // Example: a non-donor who has not tried a PIN gets null, which selects the empty text
        // below; a donor with no attempt yet shows as Active.
        var status = _donorStatus ?? (isDonor ? DonorStatus.Active : null);
        DonorStatusText.Text = status switch
        {
            DonorStatus.Active => Strings.Format("donor_active_until",
                Donor.ServerDate(_settings.DonorState.UntilMs).ToString("d", System.Globalization.CultureInfo.CurrentUICulture)),
            DonorStatus.Inactive => Strings.T("donor_inactive"),
            DonorStatus.InvalidPin => Strings.T("donor_invalid_pin"),
            DonorStatus.Limit => Strings.T("donor_limit"),
            DonorStatus.Offline => Strings.T("donor_offline"),
            DonorStatus.Empty => Strings.T("donor_empty"),
            _ => ""
        };
        // Only Active is shown in green; every other status, including the empty null case, uses
        // the red brush.
        DonorStatusText.Foreground = status == DonorStatus.Active
            ? System.Windows.Media.Brushes.SeaGreen
            : System.Windows.Media.Brushes.IndianRed;
    }

    /// <summary>
    /// Async void event handler; the button is disabled during the await so the same PIN cannot be
    /// submitted twice at once.
    /// </summary>
    private async void DonorActivate_Click(object sender, RoutedEventArgs e)
    {
        DonorActivate.IsEnabled = false;
        try
        {
            _donorStatus = await DonorService.RedeemAsync(_settings, DonorPin.Text);
        }
        finally
        {
            // Re-enabled in finally even if RedeemAsync throws; in that case the exception
            // propagates and the reload below is skipped.
            DonorActivate.IsEnabled = true;
        }

        // IsDonor may have changed, so the whole page is reloaded to relock or unlock the backdrop
        // controls, then other listeners are notified through DonorUi.RaiseChanged.
        LoadValues();
        DonorUi.RaiseChanged();
    }

    private void DonorPin_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the PIN box reuses the click handler, passing the key event through as its
        // RoutedEventArgs.
        if (e.Key != Key.Enter) return;
        DonorActivate_Click(sender, e);
        e.Handled = true;
    }

    private void BackdropVeilSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The whole slider is a donor gate.
        if (!DonorUi.Require(Host, "donor_needed_backdrop")) e.Handled = true;
    }

    private void BackdropVeilSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Only keys that change a slider's value are gated; Tab and other keys pass, so focus
            // can still move through the page.
            case Key.Left or Key.Right or Key.Up or Key.Down
                or Key.PageUp or Key.PageDown or Key.Home or Key.End:
                if (!DonorUi.Require(Host, "donor_needed_backdrop")) e.Handled = true;
                break;
        }
    }

    /// <summary>Approximated preview of the reading layout: mirrors the text size, text color,
    /// text shadow and the background art with its veil.</summary>
    private void RefreshPreview()
    {
        // Reads stored settings, not the sliders, which is why the slider handlers update the
        // preview themselves during a drag.
        PreviewText.FontSize = _settings.TextSize;
        PreviewText.Foreground = ColorUtil.Brush(_settings.TextColor);
        PreviewText.Effect = _settings.ActiveTextShadow ? new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 12, ShadowDepth = 6, Direction = 315,
            Color = ColorUtil.FromArgb(_settings.BorderColor), Opacity = 1
        } : null;
        if (_settings.DefaultBackgroundType == "Image")
        {
            PreviewImage.Visibility = Visibility.Visible;
            // The bundled background is loaded only when the preview has no image yet, then reused
            // on later refreshes.
            PreviewImage.Source ??= Pictures.FromFile(AppServices.BundledViewerBackground(1), 800);
            // Black behind the picture lets the semi-transparent veil read as darkening.
            PreviewBox.Background = System.Windows.Media.Brushes.Black;
            ShowPreviewVeil(_settings.BackdropVeil);
        }
        else
        {
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewBox.Background = ColorUtil.Brush(_settings.BackgroundColor);
            // In color mode the veil is cleared so the chosen color shows unchanged.
            PreviewVeil.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    /// <summary>Previews the darkness scrim at the given percent, tinted with the first preset
    /// color when the donor color toggle is on.</summary>
    private void ShowPreviewVeil(int percent)
    {
        // With the color toggle off the tint is 0, which gives a black scrim.
        var tint = _settings.BackdropColors ? BackdropModel.VeilColors[0] : 0;
        // Alpha is round(255 × percent / 100), so 40% gives 102; the shifts take the red, green
        // and blue bytes from the packed tint, and each byte cast keeps the low 8 bits.
        PreviewVeil.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
            (byte)Math.Round(255 * percent / 100.0), (byte)(tint >> 16), (byte)(tint >> 8), (byte)tint));
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    private void UseSystemLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Turning this on replaces Language with the system language; turning it off keeps
        // whatever language was in effect. Both directions request a main window reload.
        _settings.UseSystemLanguage = UseSystemLanguage.IsChecked == true;
        if (_settings.UseSystemLanguage) _settings.Language = App.SystemLanguage();
        _reloadMain = true;
        LoadValues();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while LoadValues is assigning the radios.
        if (_loading) return;
        // Any sender other than the English or Portuguese radio maps to Spanish.
        var language = sender == LangEn ? "en"
            : sender == LangPt ? "pt"
            : "es";
        // Clicking the language already in use returns before the reload flag is set.
        if (language == _settings.Language) return;
        _settings.Language = language;
        _reloadMain = true;
        LoadValues();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        _settings.ThemeMode = sender == ThemeLight ? "Light" : sender == ThemeDark ? "Dark" : "System";
        // The theme is applied immediately, so the change shows before the page closes.
        ThemeManager.Apply(_settings.ThemeMode);
    }

    private void AudioType_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the Instrumental radio stores "Cantado".
        _settings.DefaultAudioType = sender == AudioInstrumental ? "Instrumental" : "Cantado";
    }

    private void DownloadOnPlay_Click(object sender, RoutedEventArgs e)
    {
        _settings.DownloadAudioOnPlay = DownloadOnPlay.IsChecked == true;
    }

    /// <summary>
    /// Any sender other than Slides or Notes stores the text songbook value.
    /// </summary>
    private void Hymnal_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultHimnarioType = sender == HymnalSlides ? "AlternateImgs"
            : sender == HymnalNotes ? "NotesImgs"
            : "MickeCastImgs";
        // Background art, transitions and the preview only apply to the text reader — refresh the
        // cards so switching songbooks hides the controls with no effect.
        LoadValues();
    }

    private void ReadMode_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultReadMode = sender == ReadFull
            ? "Vertical"
            : "Horizontal";
        // Only the transition group depends on read mode, so it is toggled directly instead of
        // reloading the page.
        TransitionGroup.Visibility = sender == ReadFull ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Transition_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultTextSlideMode = sender == TransitionVertical
            ? "Vertical"
            : "Horizontal";
    }

    private void TextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // During a drag only the label and preview font change; the setting is written on release.
        // Example: 23.6 is rounded to 24.
        if (_loading) return;
        var size = (int)Math.Round(e.NewValue);
        TextSizeValue.Text = size.ToString();
        PreviewText.FontSize = size;
    }

    private void TextSizeSlider_Released(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.TextSize = (int)Math.Round(TextSizeSlider.Value);
        // An explicit size turns text fit off, and the checkbox is cleared so it matches the
        // stored value.
        _settings.TextFit = false;
        TextFitCheck.IsChecked = false;
        RefreshPreview();
    }

    private void TextFit_Click(object sender, RoutedEventArgs e)
    {
        _settings.TextFit = TextFitCheck.IsChecked == true;
    }

    private void TextColor_Click(object sender, RoutedEventArgs e)
    {
        var color = ColorPickerDialog.Pick(Host, _settings.TextColor);
        // A null result from the picker leaves the color and swatch unchanged.
        if (color is not { } value) return;
        _settings.TextColor = value;
        TextColorSwatch.Background = ColorUtil.Brush(value);
        RefreshPreview();
    }

    private void Shadow_Click(object sender, RoutedEventArgs e)
    {
        _settings.ActiveTextShadow = ShadowCheck.IsChecked == true;
        ShadowColorRow.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        RefreshPreview();
    }

    private void ShadowColor_Click(object sender, RoutedEventArgs e)
    {
        var color = ColorPickerDialog.Pick(Host, _settings.BorderColor);
        if (color is not { } value) return;
        _settings.BorderColor = value;
        ShadowColorSwatch.Background = ColorUtil.Brush(value);
        RefreshPreview();
    }

    /// <summary>
    /// The guide color does not appear in the preview, so unlike the other color pickers this one
    /// does not refresh it.
    /// </summary>
    private void GuideColor_Click(object sender, RoutedEventArgs e)
    {
        var color = ColorPickerDialog.Pick(Host, _settings.KaraokeColor);
        if (color is not { } value) return;
        _settings.KaraokeColor = value;
        GuideColorSwatch.Background = ColorUtil.Brush(value);
    }

    private void BackgroundType_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the color radio stores "Image".
        _settings.DefaultBackgroundType = sender == BackgroundColor ? "Color" : "Image";
        // The veil and the backdrop garnishes only apply over the background art.
        BackgroundColorRow.Visibility = sender == BackgroundColor ? Visibility.Visible : Visibility.Collapsed;
        BackdropRows.Visibility = sender == BackgroundColor ? Visibility.Collapsed : Visibility.Visible;
        RefreshPreview();
    }

    private void BackdropVeilSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The label and preview show the value after BackdropModel.ClampVeil; the setting is
        // stored only when the slider is released.
        var percent = BackdropModel.ClampVeil((int)Math.Round(e.NewValue));
        BackdropVeilValue.Text = percent + "%";
        ShowPreviewVeil(percent);
    }

    private void BackdropVeilSlider_Released(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Stores the rounded slider position when the user lets go.
        _settings.BackdropVeil = (int)Math.Round(BackdropVeilSlider.Value);
    }

    /// <summary>The donor gate for the backdrop toggles: when the feature is locked it reverts the
    /// check so the choice wasn't made. Returns true when the caller may keep the new check state.</summary>
    private bool BackdropAllowed(System.Windows.Controls.CheckBox box)
    {
        if (DonorUi.Require(Host, "donor_needed_backdrop")) return true;
        // The click has already flipped the box, so inverting restores it; example: a non-donor
        // checks an unchecked box, so it goes back to unchecked and false is returned.
        box.IsChecked = box.IsChecked != true;
        return false;
    }

    private void BackdropColors_Click(object sender, RoutedEventArgs e)
    {
        // The gate runs before the setting is written, so a refused click leaves the setting
        // unchanged; colors change the veil tint, hence the preview refresh.
        if (!BackdropAllowed(BackdropColors)) return;
        _settings.BackdropColors = BackdropColors.IsChecked == true;
        RefreshPreview();
    }

    private void BackdropDrift_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropDrift)) return;
        _settings.BackdropDrift = BackdropDrift.IsChecked == true;
    }

    private void BackdropPerVerse_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropPerVerse)) return;
        _settings.BackdropPerVerse = BackdropPerVerse.IsChecked == true;
    }

    private void BackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        var color = ColorPickerDialog.Pick(Host, _settings.BackgroundColor);
        if (color is not { } value) return;
        _settings.BackgroundColor = value;
        BackgroundColorSwatch.Background = ColorUtil.Brush(value);
        RefreshPreview();
    }

    private void Animation_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultAnimation = sender == AnimBackFront ? "BacktoFrontAnimationType"
            : sender == AnimCube ? "CuboAnimationType"
            : sender == AnimFlipHorizontal ? "FlipHorizontalAnimationType"
            : sender == AnimFlipPage ? "FlipPageAnimationType"
            : sender == AnimTablet ? "TabletAnimationType"
            : "SlideAnimationType";
    }

    /// <summary>
    /// The dialog opens at the current "Cantado" root, and the choice is applied only when
    /// ShowDialog returns true.
    /// </summary>
    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Strings.T("settings_section_storage"),
            InitialDirectory = _settings.GetStorageRoot("Cantado")
        };
        if (dialog.ShowDialog(Host) == true) SetStorageRoot(dialog.FolderName);
    }

    /// <summary>
    /// Passes null through to every tree's SetStorageRoot call.
    /// </summary>
    private void ResetFolder_Click(object sender, RoutedEventArgs e) => SetStorageRoot(null);

    /// <summary>The desktop keeps a storage root per language; changing it from Settings
    /// therefore moves every language together.</summary>
    private void SetStorageRoot(string? root)
    {
        // AppSettings stores roots per current Language, so the loop switches Language to each
        // entry of Globals.Languages, sets all four trees, then restores the original before
        // reading the shown path.
        var before = _settings.Language;
        foreach (var language in Globals.Languages)
        {
            _settings.Language = language;
            foreach (var tree in new[] { "Cantado", "Instrumental", "AlternateImgs", "NotesImgs" })
                _settings.SetStorageRoot(tree, root);
        }

        _settings.Language = before;
        StorageFolder.Text = _settings.GetStorageRoot("Cantado");
    }
}
