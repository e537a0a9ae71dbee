using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenneVia.Core;
using Screen = System.Windows.Forms.Screen;

namespace FenneVia.Desktop;

/// <summary>
/// The projector: a borderless window on another screen that shows the viewer's Stage. The screen
/// is the one saved in settings.ProjectorScreen, else the first secondary one. While it is open the
/// viewer lays its stage out in the projector's shape, as a preview.
/// </summary>
public static class Projector
{
    private static Window? _window;
    private static Border? _picture;
    private static Screen? _screen;
    private static IHymnViewer? _viewer;
    private static bool _blank;

    public static bool IsOpen => _window is not null;

    /// <summary>Raised when the projector opens, closes, blanks or moves.</summary>
    public static event Action? Changed;

    /// <summary>The saved screen when it is connected, else the first one that is not the main screen.</summary>
    private static Screen? ChosenScreen()
    {
        var saved = AppServices.Settings.ProjectorScreen;
        return Screen.AllScreens.FirstOrDefault(s => saved.Length > 0 && s.DeviceName == saved)
               ?? Screen.AllScreens.FirstOrDefault(s => !s.Primary);
    }

    public static void Toggle(Button button, ToastPresenter toast)
    {
        if (_window is not null)
        {
            _window.Close();
            return;
        }
        if (ChosenScreen() is not { } screen)
        {
            toast.Show(Strings.T("projector_no_screen"));
            return;
        }
        _picture = new Border();
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Brushes.Black,
            Content = _picture,
            Owner = Navigation.Main,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Keys pressed while the projector has the focus still drive the viewer.
        _window.KeyDown += (_, e) => _viewer?.HandleKey(e);
        _window.Closed += (_, _) =>
        {
            _window = null;
            _picture = null;
            _blank = false;
            Changed?.Invoke();
        };
        Place(screen);
        _window.Show();
        _window.WindowState = WindowState.Maximized;
        ShowStage();
        Changed?.Invoke();
        Navigation.Main?.Activate();
    }

    /// <summary>Puts the window on the screen; maximizing then fills that screen.</summary>
    private static void Place(Screen screen)
    {
        _screen = screen;
        if (_window is null) return;
        var fromDevice = Navigation.Main is { } main && PresentationSource.FromVisual(main) is { CompositionTarget: { } target }
            ? target.TransformFromDevice : Matrix.Identity;
        var corner = fromDevice.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
        var size = fromDevice.Transform(new Vector(screen.Bounds.Width, screen.Bounds.Height));
        _window.WindowState = WindowState.Normal;
        (_window.Left, _window.Top, _window.Width, _window.Height) = (corner.X, corner.Y, size.X, size.Y);
        if (_window.IsVisible) _window.WindowState = WindowState.Maximized;
    }

    /// <summary>A menu of the connected screens; the one chosen is saved and, when open, the
    /// projector moves there.</summary>
    public static void ChooseScreen(Button button)
    {
        var menu = new ContextMenu { PlacementTarget = button };
        var screens = Screen.AllScreens;
        for (int i = 0; i < screens.Length; i++)
        {
            var screen = screens[i];
            var item = new MenuItem
            {
                Header = Strings.Format("projector_screen", i + 1, screen.Bounds.Width, screen.Bounds.Height),
                IsCheckable = true,
                IsChecked = screen.DeviceName == ChosenScreen()?.DeviceName,
            };
            item.Click += (_, _) =>
            {
                AppServices.Settings.ProjectorScreen = screen.DeviceName;
                if (_window is null) return;
                Place(screen);
                Changed?.Invoke();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Turns the projected picture black, or back on.</summary>
    public static void ToggleBlank()
    {
        if (_window is null) return;
        _blank = !_blank;
        ShowStage();
        Changed?.Invoke();
    }

    public static void UpdateButtons(Button projectorButton, Button blankButton)
    {
        projectorButton.ToolTip = Strings.T(IsOpen ? "projector_close" : "projector_open") + "\n" + Strings.T("projector_choose_hint");
        projectorButton.Background = IsOpen ? ColorUtil.Brush(0x66FFFFFF) : Brushes.Transparent;
        blankButton.Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        blankButton.ToolTip = Strings.T("projector_blank");
        blankButton.Background = _blank ? ColorUtil.Brush(0x66FFFFFF) : Brushes.Transparent;
    }

    /// <summary>The viewer whose stage is projected.</summary>
    internal static void Follow(IHymnViewer? viewer)
    {
        _viewer = viewer;
        ShowStage();
    }

    private static void ShowStage()
    {
        if (_picture is null) return;
        _picture.Background = _blank || _viewer is null
            ? Brushes.Black
            : new VisualBrush(_viewer.Stage) { Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// Lays the viewer's stage frame out. With the preview on, the frame takes the projector's
    /// shape in the band between the toolbar and the audio bar, so what is seen is what is
    /// projected; otherwise it fills the viewer.
    /// </summary>
    public static void LayoutStage(FrameworkElement stageFrame, IHymnViewer viewer, double toolbarHeight, double audioBarHeight, bool preview)
    {
        if (!ReferenceEquals(viewer, _viewer)) Follow(viewer);
        if (!preview || _screen is null || stageFrame.Parent is not FrameworkElement host)
        {
            stageFrame.Width = stageFrame.Height = double.NaN;
            stageFrame.Margin = new Thickness(0);
            return;
        }
        double bandWidth = host.ActualWidth;
        double bandHeight = Math.Max(0, host.ActualHeight - toolbarHeight - audioBarHeight);
        double aspect = (double)_screen.Bounds.Width / _screen.Bounds.Height;
        (stageFrame.Width, stageFrame.Height) = bandWidth / bandHeight > aspect
            ? (bandHeight * aspect, bandHeight)
            : (bandWidth, bandWidth / aspect);
        stageFrame.Margin = new Thickness(0, toolbarHeight, 0, audioBarHeight);
    }
}
