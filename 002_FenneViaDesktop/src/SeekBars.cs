using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenneVia.Desktop;

/// <summary>Seek bars that seek on a plain click as well as on a drag of the thumb.</summary>
public static class SeekBars
{
    /// <summary>A click on the bar moves the thumb to that point and seeks there. A drag of the
    /// thumb is left to the slider's own DragCompleted handler.</summary>
    public static void SeekOnPress(Slider slider, Action<double> seek)
    {
        slider.IsMoveToPointEnabled = true;
        slider.PreviewMouseLeftButtonUp += (_, e) =>
        {
            for (var element = e.OriginalSource as System.Windows.DependencyObject; element is not null && element != slider;
                 element = VisualTreeHelper.GetParent(element))
                if (element is Thumb) return;
            // Input priority runs the seek after the slider has taken the clicked value.
            slider.Dispatcher.BeginInvoke(() => seek(slider.Value), DispatcherPriority.Input);
        };
    }
}
