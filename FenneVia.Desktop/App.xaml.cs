/*
 * Starts the desktop app. Update hooks run first. Then it checks that the bundled assets exist and
 * quits with a message if they do not. It then applies the edition setup, language and theme,
 * opens the main window, possibly at a hymn number given on the command line, and starts the donor
 * follow-up and the update service. Unhandled UI-thread exceptions are shown and marked handled.
 * The main window can be replaced through OpenMainWindow, and only closing the current one ends
 * the app.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using FenneVia.Core;

namespace FenneVia.Desktop;

public partial class App : Application
{
    private MainWindow? _mainWindow;
    /// <summary>
    /// Repeats the donor follow-up every six hours after the one run at startup.
    /// </summary>
    private readonly DispatcherTimer _donorTimer = new() { Interval = TimeSpan.FromHours(6) };

    public new static App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup and before any window or setting is touched.
        UpdateService.RunHooks();
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        // Both the asset folder and one title file in its "es" subfolder must exist. Otherwise the
        // app shuts down before any window opens.
        if (!Directory.Exists(AppServices.AssetsRoot) || !File.Exists(Path.Combine(AppServices.AssetsRoot, "es", "HimnosTitulosFull.json")))
        {
            MessageBox.Show(Strings.T("assets_missing"), "FenneVia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        PortugueseEdition.OnAppStart(AppServices.Settings, AppSettings.DefaultDataDir);
        ApplyLanguageFromSettings();
        ThemeManager.Apply(AppServices.Settings.ThemeMode);

        int? hymnToOpen = null;
        // Each positive integer argument replaces the earlier one, so the last one wins: arguments
        // "12 abc 0 40" open hymn 40.
        foreach (var arg in e.Args)
            if (int.TryParse(arg, out var n) && n > 0) hymnToOpen = n;

        OpenMainWindow(hymnToOpen);

        // The first follow-up starts at once and is not awaited, so startup continues.
        _ = DonorUi.FollowAsync();
        _donorTimer.Tick += async (_, _) => await DonorUi.FollowAsync();
        _donorTimer.Start();

        UpdateService.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UpdateService.OnAppExit();
        base.OnExit(e);
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(Strings.T("error_on_startup_msg") + "\n\n" + e.Exception.Message, "FenneVia",
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the message instead of letting it end.
        e.Handled = true;
    }

    public static string SystemLanguage()
    {
        // For a culture such as pt-BR this gives "pt". It is kept only if Globals.Languages lists
        // it, and otherwise falls back to "es".
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Globals.Languages.Contains(lang) ? lang : "es";
    }

    public static void ApplyLanguageFromSettings()
    {
        var settings = AppServices.Settings;
        // The stored language is overwritten when the user follows the system. The repository is
        // then rebuilt so hymn data matches the new language.
        if (settings.UseSystemLanguage) settings.Language = SystemLanguage();
        Strings.Language = settings.Language;
        AppServices.ReloadRepository();
    }

    public void OpenMainWindow(int? hymnToOpen)
    {
        // The new window is assigned and shown before the previous one closes, so _mainWindow
        // already points at the new window when the old one's Closed handler runs.
        var previous = _mainWindow;
        _mainWindow = new MainWindow();
        // Closing the window the user sees ends the program; one replaced below does not.
        _mainWindow.Closed += (sender, _) => { if (sender == _mainWindow) ShutdownApp(); };
        MainWindow = _mainWindow;
        _mainWindow.Show();
        previous?.Close();

        if (hymnToOpen is { } number)
        {
            var window = _mainWindow;
            // Deferred to Loaded priority so the window has loaded before the hymn opens. The
            // local copy keeps the target fixed if _mainWindow is replaced meanwhile.
            Dispatcher.BeginInvoke(new Action(() => window.OpenHymn(number)), DispatcherPriority.Loaded);
        }
    }

    public void ShutdownApp()
    {
        // Errors from stopping audio are swallowed so Shutdown still runs.
        try { AudioPlayer.Instance.CloseService(); } catch (Exception) { }
        Shutdown();
    }
}
