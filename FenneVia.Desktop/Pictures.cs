using System;
using System.Windows.Media.Imaging;

namespace FenneVia.Desktop;

/// <summary>Loads pictures for display.</summary>
public static class Pictures
{
    /// <summary>The picture decoded at the given width, read at once and frozen so any thread may
    /// use it; null when it cannot be read.</summary>
    public static BitmapImage? FromFile(string path, int decodeWidth)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.DecodePixelWidth = decodeWidth;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
