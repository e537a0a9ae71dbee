using System.Diagnostics;
using System.Windows;

namespace FenneVia.Desktop;

/// <summary>Messages owned by a window, and links opened in the system's own programs.</summary>
public static class WindowExtensions
{
    /// <summary>Opens a web or mail link with the program the system has for it.</summary>
    public static void OpenExternal(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static bool Confirm(this Window owner, string title, string message) =>
        MessageBox.Show(owner, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

    public static void Info(this Window owner, string title, string message) =>
        MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
}
