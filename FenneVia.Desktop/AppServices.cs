/*
 * Holds the app-wide settings, folder paths, local files, timing store and a hymn repository that
 * is built lazily and rebuilt on request. The file also defines AppPage, a page shown inside a
 * nested dispatcher frame. Its Close raises Closing, which can cancel unless forced, then clears
 * the frame, removes the page from the main window, raises Closed and ends the frame's loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using FenneVia.Core;

namespace FenneVia.Desktop;

public static class AppServices
{
    public static AppSettings Settings => AppSettings.Instance;

    public static string AssetsRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Assets");

    public static string BackgroundsRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Resources", "Backgrounds");

    public static LocalFiles Files { get; } = new(Settings);

    public static TimingFixStore TimingFixes { get; } = TimingFixStore.InFolder(AppSettings.DefaultDataDir);

    private static HymnRepository? _repository;

    /// <summary>
    /// Built on first read. ReloadRepository replaces the instance, so callers should read this
    /// property again rather than keep an old reference.
    /// </summary>
    public static HymnRepository Repository
        => _repository ??= NewRepository();

    public static string Language => Settings.Language;

    public static void ReloadRepository() => _repository = NewRepository();

    /// <summary>
    /// Language and hymn version are read only at build time, so later settings changes take effect
    /// only after a reload.
    /// </summary>
    private static HymnRepository NewRepository()
        => new(AssetsRoot, Settings.Language, Settings.HymnVersionOf, TimingFixes);

    public static string BundledViewerBackground(int number)
        => Path.Combine(BackgroundsRoot, "viewer", $"bk_viewer_default{number}.jpg");

    /// <summary>
    /// Bundled backgrounds 1 to 6 come first in order, and missing ones are skipped. Pictures from
    /// the user folder follow, sorted by path.
    /// </summary>
    public static List<string> ViewerBackgroundPool()
    {
        var pool = new List<string>();
        for (var i = 1; i <= 6; i++)
        {
            var asset = BundledViewerBackground(i);
            if (File.Exists(asset)) pool.Add(asset);
        }
        try
        {
            var folder = Files.ViewerBackgroundsFolder;
            if (Directory.Exists(folder))
                pool.AddRange(Directory.EnumerateFiles(folder).Where(IsPicture).OrderBy(f => f));
        }
        catch (Exception) { }
        return pool;
    }

    public static bool IsPicture(string path)
    {
        // Lowercasing makes the match case-insensitive, so "A.JPG" is accepted.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp";
    }
}

public class AppPage : System.Windows.Controls.UserControl
{
    internal System.Windows.Threading.DispatcherFrame? Frame { get; set; }

    public event System.ComponentModel.CancelEventHandler? Closing;
    public event EventHandler? Closed;

    protected Window? Host => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

    public void Close() => Close(force: false);

    internal void Close(bool force)
    {
        // A null Frame means the page is not open or was already closed, so a second Close does
        // nothing.
        if (Frame == null) return;
        var args = new System.ComponentModel.CancelEventArgs();
        Closing?.Invoke(this, args);
        // A forced close ignores a cancel request from Closing handlers.
        if (args.Cancel && !force) return;

        var frame = Frame;
        // Frame is cleared before any event fires, so a Close called again from a handler returns
        // early.
        Frame = null;
        (Window.GetWindow(this) as MainWindow)?.RemovePage(this);
        Closed?.Invoke(this, EventArgs.Empty);
        // Setting Continue to false makes the Dispatcher.PushFrame call that runs this frame
        // return.
        frame.Continue = false;
    }
}
