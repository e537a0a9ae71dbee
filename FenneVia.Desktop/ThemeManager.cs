using System.Windows;

namespace FenneVia.Desktop;

/// <summary>Light, dark or the system's look, through WPF's own theme mode.</summary>
public static class ThemeManager
{
#pragma warning disable WPF0001 // ThemeMode is marked experimental
    public static void Apply(string mode) => Application.Current.ThemeMode = mode switch
    {
        "Light" => ThemeMode.Light,
        "Dark" => ThemeMode.Dark,
        _ => ThemeMode.System,
    };
#pragma warning restore WPF0001
}
