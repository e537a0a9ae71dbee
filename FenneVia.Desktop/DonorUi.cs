using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>How the donor state shows in the program: the marks on locked features, the gate that
/// leads to the donor card, the credit on the stage, and the recheck of a held PIN.</summary>
public static class DonorUi
{
    public static bool IsDonor => AppServices.Settings.IsDonor;

    /// <summary>Raised, on any thread, when the donor state may have changed.</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    public static string BadgeText => "♥ " + Strings.T("donor_badge");

    /// <summary>Rechecks the held PIN when a check is due, and tells the program when that changed
    /// whether this install counts as a donor.</summary>
    public static async Task FollowAsync()
    {
        var before = IsDonor;
        await DonorService.RecheckAsync(AppServices.Settings);
        if (IsDonor != before) RaiseChanged();
    }

    /// <summary>A feature's label with 🔒 in front while it is locked.</summary>
    public static string Mark(string text, bool locked) => locked ? "🔒 " + text : text;

    /// <summary>True for a donor. Anyone else is told the feature is for donors and may go to the
    /// donor card in Settings; the answer is then false. A dialog that asks closes first, and a
    /// Settings page already open brings its own donor card forward.</summary>
    public static bool Require(Window? owner, string featureKey)
    {
        if (IsDonor) return true;
        var message = Strings.Format("donor_needed_message", Strings.T(featureKey));
        var answer = owner is null
            ? MessageBox.Show(message, Strings.T("donor_needed_title"), MessageBoxButton.OKCancel, MessageBoxImage.Information)
            : MessageBox.Show(owner, message, Strings.T("donor_needed_title"), MessageBoxButton.OKCancel, MessageBoxImage.Information);
        if (answer != MessageBoxResult.OK) return false;
        if (owner is not null && owner != Navigation.Main) owner.Close();
        if (Navigation.Main?.PageHost.Children.OfType<SettingsPage>().FirstOrDefault() is { } open) open.FocusDonorCard();
        else Navigation.OpenSettings(true);
        return false;
    }

    /// <summary>The app's credit on the stage for non-donors, sized to the stage.</summary>
    public static void UpdateCredit(TextBlock credit, double stageHeight)
    {
        credit.Text = Donor.CreditText;
        credit.FontSize = Math.Max(10, stageHeight / 48);
        credit.Visibility = IsDonor ? Visibility.Collapsed : Visibility.Visible;
    }
}
