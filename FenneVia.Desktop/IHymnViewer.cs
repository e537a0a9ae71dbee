using System.Windows;
using System.Windows.Input;

namespace FenneVia.Desktop;

/// <summary>A screen that shows one hymn in the main window (the text or the picture hymnals).</summary>
public interface IHymnViewer
{
    /// <summary>The part that is projected.</summary>
    FrameworkElement Stage { get; }

    /// <summary>Lets go of timers and events when the viewer leaves the window; music that plays
    /// goes on playing.</summary>
    void Release();

    void HandleKey(KeyEventArgs e);
}
