using System.Windows.Media;

namespace FenneVia.Desktop;

/// <summary>WPF colours from the settings' ARGB values (0xAARRGGBB).</summary>
public static class ColorUtil
{
    public static Color FromArgb(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static SolidColorBrush Brush(uint argb)
    {
        var brush = new SolidColorBrush(FromArgb(argb));
        brush.Freeze();
        return brush;
    }
}
