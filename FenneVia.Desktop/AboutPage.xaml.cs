/*
 * Shows the about screen with the logo, the version text and the live state of the update
 * coordinator, and its buttons open web pages, a support mail draft and the settings. The
 * constructor draws the current update state at once and then follows StateChanged until the page
 * closes. Each state change is queued onto the page's dispatcher before ShowUpdate touches any
 * control. The update button installs a ready update or else starts a manual check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenneVia.Core;

namespace FenneVia.Desktop;

public partial class AboutPage : AppPage
{
    public AboutPage()
    {
        InitializeComponent();
        // The picture is read from the Resources folder beside the executable, not from a packed
        // resource.
        Logo.Source = Pictures.FromFile(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "ic_launcher.png"), 144);
        VersionText.Text = Strings.T("about_text_2") + $" {Globals.AppVersion} (Windows)";
        // Drawing the current state first means the page is correct even if no further event
        // arrives.
        ShowUpdate(UpdateService.Coordinator.State);
        UpdateService.Coordinator.StateChanged += OnUpdateState;
        // Unsubscribing on close stops the coordinator's event from keeping the closed page alive
        // and still redrawing it.
        Closed += (_, _) => UpdateService.Coordinator.StateChanged -= OnUpdateState;
    }

    /// <summary>
    /// BeginInvoke runs ShowUpdate on the page's UI thread whichever thread raised the event.
    /// </summary>
    private void OnUpdateState(UpdateState state) => Dispatcher.BeginInvoke(() => ShowUpdate(state));

    private void ShowUpdate(UpdateState state)
    {
        // While downloading, a percent of 40 appends " 40%" to the formatted text, and a percent
        // of 0 shows no figure. An unlisted status gives empty text, which hides the label below.
        UpdateText.Text = state.Status switch
        {
            UpdateStatus.Checking => Strings.T("update_checking"),
            UpdateStatus.UpToDate => Strings.T("update_up_to_date"),
            UpdateStatus.Downloading => string.Format(Strings.T("update_downloading"), state.Version)
                                        + (state.Percent > 0 ? $" {state.Percent}%" : ""),
            UpdateStatus.Ready => string.Format(Strings.T("update_ready"), state.Version),
            UpdateStatus.Error => Strings.T("update_error"),
            UpdateStatus.Disabled => Strings.T("update_disabled"),
            _ => ""
        };
        UpdateText.Visibility = UpdateText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Visibility = state.Status == UpdateStatus.Disabled ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Content = Strings.T(state.Status == UpdateStatus.Ready ? "update_restart" : "update_check");
        // Disabled while a check or download runs, so clicks cannot start overlapping work.
        UpdateButton.IsEnabled = state.Status != UpdateStatus.Checking && state.Status != UpdateStatus.Downloading;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // In the Ready state the button reads as restart, so a click installs instead of checking
        // again.
        if (UpdateService.Coordinator.State.Status == UpdateStatus.Ready)
        {
            UpdateService.Coordinator.InstallNow();
            return;
        }
        await UpdateService.Coordinator.CheckAsync(manual: true);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    private void Donor_Click(object sender, RoutedEventArgs e) => Navigation.OpenSettings(true);

    private void WebVersion_Click(object sender, RoutedEventArgs e) => WindowExtensions.OpenExternal("https://hymnal.example");

    private void WebSite_Click(object sender, RoutedEventArgs e) => WindowExtensions.OpenExternal("https://www.publisher.example");

    private void Privacy_Click(object sender, RoutedEventArgs e) => WindowExtensions.OpenExternal("https://www.publisher.example/politica-de-privacidad-apps");

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // The OS and app versions come first, then the localized text. The whole body is escaped
        // so that spaces and newlines survive inside the mailto query.
        var body = Uri.EscapeDataString($"Windows {Environment.OSVersion.Version} - {Globals.AppVersion}\n\n" + Strings.T("support_mail_body") + "\n");
        // The subject is escaped on its own, because it is a separate query value.
        WindowExtensions.OpenExternal($"mailto:soporte@publisher.example?subject={Uri.EscapeDataString(Strings.T("support_email_title"))}&body={body}");
    }
}
