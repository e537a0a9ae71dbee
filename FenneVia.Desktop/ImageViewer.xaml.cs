using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>
/// The slides (AlternateImgs) and sheet-music (NotesImgs) hymnals: the pictures of the hymn's chosen
/// version (sheet music: the base), one page at a time, from disk when downloaded and otherwise from
/// the server at the quality the settings and donor rules allow.
/// </summary>
public partial class ImageViewer : UserControl, IHymnViewer
{
    private const int DecodeWidth = 1920;
    private static readonly TimeSpan TransitionTime = TimeSpan.FromMilliseconds(350);

    private readonly Himno _hymn;
    private readonly List<string> _sources;
    private readonly bool _local;
    private readonly string _animation = AppServices.Settings.DefaultAnimation;
    private readonly Dictionary<int, ImageSource> _loaded = new();
    private readonly CancellationTokenSource _release = new();
    private Image _front;
    private Image _back;
    private int _page = -1;
    /// <summary>Bumped by every page change, so a late picture or transition of an earlier one is dropped.</summary>
    private int _turn;
    private bool _released;

    public FrameworkElement Stage => StageSurface;

    public ImageViewer(Himno hymn, string type)
    {
        InitializeComponent();
        _hymn = hymn;
        _front = PageA;
        _back = PageB;
        var settings = AppServices.Settings;
        var files = AppServices.Files;
        // Sheet music exists for the base version only.
        var version = type == Globals.Notas ? "" : files.VersionOf(hymn);
        _sources = files.ImagePaths(hymn, type, version);
        _local = _sources.Count > 0;
        if (!_local)
        {
            var quality = type == Globals.Notas
                ? Donor.NotesStreamQuality(settings.GetQuality(type) == Globals.QualityEnhanced, settings.IsDonor)
                : settings.GetQuality(type);
            _sources = ServerPaths.ImageUrls(settings.Language, quality, hymn, type, version);
        }
        TitleText.Text = hymn.Titulo;
        Loaded += (_, _) =>
        {
            if (_released || _page >= 0) return;
            if (Navigation.Main is { } main)
            {
                main.Title = hymn.Titulo;
                if (!main.ViewerInBackground) Focus();
            }
            if (_sources.Count == 0) ShowMessage();
            else ShowPage(0, 0);
        };
    }

    public void Release()
    {
        if (_released) return;
        _released = true;
        _release.Cancel();
        _loaded.Clear();
    }

    private void ShowMessage()
    {
        MessageText.Text = Strings.T("images_not_downloaded_msg");
        MessageText.Visibility = Visibility.Visible;
        PageA.Visibility = PageB.Visibility = Visibility.Hidden;
    }

    /// <summary>Turns to the page, sliding in from the side of the movement (direction 0: no transition).</summary>
    private async void ShowPage(int page, int direction)
    {
        if (_released || page < 0 || page >= _sources.Count || page == _page) return;
        _page = page;
        var turn = ++_turn;
        PageText.Text = Strings.Format("page_of", page + 1, _sources.Count);
        PreviousButton.IsEnabled = page > 0;
        NextButton.IsEnabled = page < _sources.Count - 1;
        var picture = await PictureAsync(page);
        if (turn != _turn || _released) return;
        if (picture is null)
        {
            ShowMessage();
            return;
        }
        MessageText.Visibility = Visibility.Collapsed;
        (_front, _back) = (_back, _front);
        _front.Source = picture;
        Transition(direction, turn);
    }

    /// <summary>The page's picture, kept once read; null when it cannot be had.</summary>
    private async Task<ImageSource?> PictureAsync(int page)
    {
        if (_loaded.TryGetValue(page, out var known)) return known;
        ImageSource? picture;
        if (_local)
        {
            picture = Pictures.FromFile(_sources[page], DecodeWidth);
        }
        else
        {
            try
            {
                var bytes = await DownloadService.Http.GetByteArrayAsync(_sources[page], _release.Token);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                image.DecodePixelWidth = DecodeWidth;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                picture = image;
            }
            catch (Exception)
            {
                picture = null;
            }
        }
        if (picture is not null) _loaded[page] = picture;
        return picture;
    }

    /// <summary>
    /// Brings the front picture in with the transition the settings name: a slide, back to front,
    /// a cube turn, a horizontal flip, a page turn, or the tablet's cross-fade. The picture that
    /// leaves is hidden at the end.
    /// </summary>
    private void Transition(int direction, int turn)
    {
        Image incoming = _front, outgoing = _back;
        Panel.SetZIndex(incoming, 1);
        Panel.SetZIndex(outgoing, 0);
        var (inScale, inMove) = Reset(incoming);
        var (outScale, outMove) = Reset(outgoing);
        incoming.Visibility = Visibility.Visible;
        if (direction == 0 || outgoing.Source is null)
        {
            outgoing.Visibility = Visibility.Hidden;
            return;
        }
        double width = StageSurface.ActualWidth;
        var half = new Duration(TimeSpan.FromTicks(TransitionTime.Ticks / 2));
        AnimationTimeline last;
        switch (_animation)
        {
            case Globals.BackFrontAnimation:
                inScale.BeginAnimation(ScaleTransform.ScaleXProperty, From(0.8, 1));
                inScale.BeginAnimation(ScaleTransform.ScaleYProperty, From(0.8, 1));
                incoming.BeginAnimation(OpacityProperty, last = From(0, 1));
                break;
            case Globals.CubeAnimation:
                // The leaving face folds toward the side it leaves by; the new one unfolds from the other.
                outgoing.RenderTransformOrigin = new Point(direction > 0 ? 0 : 1, 0.5);
                incoming.RenderTransformOrigin = new Point(direction > 0 ? 1 : 0, 0.5);
                outScale.BeginAnimation(ScaleTransform.ScaleXProperty, From(1, 0));
                inScale.BeginAnimation(ScaleTransform.ScaleXProperty, last = From(0, 1));
                break;
            case Globals.FlipHorizontalAnimation:
                inScale.ScaleX = 0;
                outScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0, half));
                inScale.BeginAnimation(ScaleTransform.ScaleXProperty, last = new DoubleAnimation(0, 1, half) { BeginTime = half.TimeSpan });
                break;
            case Globals.FlipPageAnimation:
                incoming.RenderTransformOrigin = new Point(direction > 0 ? 1 : 0, 0.5);
                inScale.BeginAnimation(ScaleTransform.ScaleXProperty, last = From(0, 1));
                break;
            case Globals.TabletAnimation:
                outgoing.BeginAnimation(OpacityProperty, From(1, 0));
                incoming.BeginAnimation(OpacityProperty, last = From(0, 1));
                break;
            default:
                outMove.BeginAnimation(TranslateTransform.XProperty, From(0, -direction * width));
                inMove.BeginAnimation(TranslateTransform.XProperty, last = From(direction * width, 0));
                break;
        }
        last.Completed += (_, _) => { if (turn == _turn) outgoing.Visibility = Visibility.Hidden; };
    }

    private static DoubleAnimation From(double from, double to) =>
        new(from, to, TransitionTime) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

    /// <summary>Stops the picture's animations and puts it back in place.</summary>
    private static (ScaleTransform Scale, TranslateTransform Move) Reset(Image image)
    {
        var scale = new ScaleTransform();
        var move = new TranslateTransform();
        image.BeginAnimation(OpacityProperty, null);
        image.Opacity = 1;
        image.RenderTransformOrigin = new Point(0.5, 0.5);
        image.RenderTransform = new TransformGroup { Children = { scale, move } };
        return (scale, move);
    }

    private void Next() => ShowPage(_page + 1, 1);
    private void Previous() => ShowPage(_page - 1, -1);

    private void NextButton_Click(object sender, RoutedEventArgs e) => Next();
    private void PreviousButton_Click(object sender, RoutedEventArgs e) => Previous();
    private void BackButton_Click(object sender, RoutedEventArgs e) => Navigation.CloseViewer();

    private void Viewer_KeyDown(object sender, KeyEventArgs e) => HandleKey(e);

    private void Viewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta < 0) Next();
        else Previous();
        e.Handled = true;
    }

    public void HandleKey(KeyEventArgs e)
    {
        var main = Navigation.Main;
        switch (e.Key)
        {
            case Key.Right or Key.PageDown or Key.Space: Next(); break;
            case Key.Left or Key.PageUp: Previous(); break;
            case Key.F11: main?.SetFullScreen(!main.IsFullScreen); break;
            // Escape leaves full screen first, and only then closes the viewer.
            case Key.Escape when main?.IsFullScreen == true: main.SetFullScreen(false); break;
            case Key.Escape: Navigation.CloseViewer(); break;
            default: return;
        }
        e.Handled = true;
    }
}
