using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>
/// The start screen: the hymn list with its search, Settings and About. It hosts one viewer at a
/// time and the pages shown over it.
/// </summary>
public partial class MainWindow : Window
{
    private IHymnViewer? _viewer;
    private WindowState _stateBeforeFullScreen = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
        SettingsButton.Content = Strings.T("configuraciones");
        AboutButton.Content = Strings.T("acerca_de");
        HymnList.Chosen += hymn => OpenHymn(hymn.Number);
        Loaded += (_, _) =>
        {
            HymnList.Open("");
            var settings = AppServices.Settings;
            if (PortugueseEdition.OwesNotice(settings))
            {
                this.Info(Strings.T("pt_new_edition_title"), Strings.T("pt_new_edition_message"));
                PortugueseEdition.MarkNoticeShown(settings);
            }
        };
        // A replaced window lets go of its viewer and ends any page still running over it.
        Closed += (_, _) =>
        {
            foreach (var page in PageHost.Children.OfType<AppPage>().ToList()) page.Close(force: true);
            _viewer?.Release();
        };
    }

    /// <summary>A page covers the viewer, so the viewer leaves the keyboard alone.</summary>
    public bool ViewerInBackground => PageHost.Children.Count > 0;

    public bool IsFullScreen => WindowStyle == WindowStyle.None;

    public void SetFullScreen(bool on)
    {
        if (on == IsFullScreen) return;
        if (on)
        {
            _stateBeforeFullScreen = WindowState;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Going through Normal makes a maximized window cover the task bar too.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _stateBeforeFullScreen;
        }
    }

    /// <summary>Opens the hymn with that number in the viewer of the hymnal type the settings name.</summary>
    public void OpenHymn(int number)
    {
        if (AppServices.Repository.Find(number) is not { } hymn) return;
        switch (AppServices.Settings.DefaultHimnarioType)
        {
            case Globals.Alternativos or Globals.Notas:
                Navigation.ShowViewer(new ImageViewer(hymn, AppServices.Settings.DefaultHimnarioType));
                break;
            default:
                Himno full;
                try { full = AppServices.Repository.LoadFull(hymn); }
                catch (Exception)
                {
                    this.Info("FenneVia", Strings.T("loading_hymn_problem"));
                    return;
                }
                Navigation.ShowViewer(new TextViewer(full));
                break;
        }
    }

    internal void ShowViewer(IHymnViewer? viewer)
    {
        _viewer?.Release();
        _viewer = viewer;
        ViewerHost.Content = viewer;
        Projector.Follow(viewer);
        StartScreen.Visibility = viewer is null ? Visibility.Visible : Visibility.Collapsed;
        if (viewer is not null) return;
        SetFullScreen(false);
        Title = "FenneVia";
        HymnList.Open("");
    }

    /// <summary>The page hides what lies beneath with the window's background.</summary>
    internal void AddPage(AppPage page)
    {
        page.SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
        PageHost.Children.Add(page);
        EnableTopOnly();
    }

    public void RemovePage(AppPage page)
    {
        PageHost.Children.Remove(page);
        EnableTopOnly();
        // The keyboard goes back to the viewer once no page covers it.
        if (!ViewerInBackground) (_viewer as UIElement)?.Focus();
    }

    /// <summary>Only the top page, or the screen when no page covers it, takes clicks and keys; what
    /// lies beneath keeps drawing, so the projector still shows the viewer's Stage.</summary>
    private void EnableTopOnly()
    {
        StartScreen.IsEnabled = ViewerHost.IsEnabled = !ViewerInBackground;
        for (var i = 0; i < PageHost.Children.Count; i++) PageHost.Children[i].IsEnabled = i == PageHost.Children.Count - 1;
    }

    /// <summary>Keys that reach the window outside the viewer: a digit starts a search on
    /// the start screen; with a viewer shown they go to it.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (ViewerInBackground || e.Handled) return;
        if (_viewer is UIElement shown)
        {
            if (!shown.IsKeyboardFocusWithin) _viewer.HandleKey(e);
        }
        else if (!HymnList.IsKeyboardFocusWithin && HymnSearchPanel.SearchKey(e) is { } typed)
        {
            HymnList.Open(typed);
            e.Handled = true;
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => Navigation.OpenSettings(false);

    private void About_Click(object sender, RoutedEventArgs e) => Navigation.ShowPage(new AboutPage());
}
