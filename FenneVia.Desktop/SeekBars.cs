using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace FenneVia.Desktop;

/// <summary>Seek bars that seek on a plain click as well as on a drag of the thumb.</summary>
public static class SeekBars
{
    /// <summary>A press on the bar moves the thumb to that point and seeks there at once, before the
    /// viewer's next tick can put the value back. A drag of the thumb is left to the slider's own
    /// DragCompleted handler.</summary>
    public static void SeekOnPress(Slider slider, Action<double> seek)
    {
        slider.IsMoveToPointEnabled = true;
        // The slider's own press handler runs first: it takes the pressed value and marks the
        // event handled, hence handledEventsToo.
        slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            for (var element = e.OriginalSource as DependencyObject; element is not null && element != slider;
                 element = VisualTreeHelper.GetParent(element))
                if (element is Thumb) return;
            seek(slider.Value);
        }), handledEventsToo: true);
    }
}
