using System.Windows;
using System.Windows.Threading;

namespace FenneVia.Desktop;

/// <summary>Moves between the main window's screens: one viewer at a time, and pages over it.</summary>
public static class Navigation
{
    public static MainWindow? Main => Application.Current?.MainWindow as MainWindow;

    /// <summary>Puts the viewer in the main window, releasing the one it replaces.</summary>
    public static void ShowViewer(IHymnViewer viewer) => Main?.ShowViewer(viewer);

    /// <summary>Releases the viewer and goes back to the hymn list.</summary>
    public static void CloseViewer() => Main?.ShowViewer(null);

    /// <summary>Shows the page over the main window and returns once it has closed: the page runs
    /// in a nested dispatcher frame that its Close ends.</summary>
    public static void ShowPage(AppPage page)
    {
        if (Main is not { } main) return;
        var frame = new DispatcherFrame();
        page.Frame = frame;
        main.AddPage(page);
        Dispatcher.PushFrame(frame);
    }

    /// <summary>Opens Settings, at the donor card when asked. A language change rebuilds the main
    /// window once Settings has closed, unless the user closed that window and the program is ending.</summary>
    public static void OpenSettings(bool focusDonor)
    {
        var page = new SettingsPage(focusDonor);
        var main = Main;
        ShowPage(page);
        if (!page.NeedsMainWindowReload || main is not { IsVisible: true }) return;
        App.ApplyLanguageFromSettings();
        App.Current.OpenMainWindow(null);
    }
}
