using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FenneVia.Desktop;

/// <summary>A row of small choice buttons, one of them shown as selected.</summary>
public static class Chips
{
    private static readonly Brush Selected = ColorUtil.Brush(0xFFFFFFFF);
    private static readonly Brush Plain = ColorUtil.Brush(0x33FFFFFF);

    /// <summary>Fills the panel with a chip per label; a click reports the chip's index.</summary>
    public static void Build(Panel panel, IReadOnlyList<string> labels, Action<int> onChosen)
    {
        panel.Children.Clear();
        for (int i = 0; i < labels.Count; i++)
        {
            int index = i;
            var chip = new ToggleButton
            {
                Content = labels[i],
                MinWidth = 32,
                Margin = new Thickness(2),
                Padding = new Thickness(8, 2, 8, 2),
                Focusable = false,
                Background = Plain,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
            };
            chip.Click += (_, _) => onChosen(index);
            panel.Children.Add(chip);
        }
    }

    /// <summary>Shows the chip at index as the selected one.</summary>
    public static void Select(Panel panel, int index)
    {
        for (int i = 0; i < panel.Children.Count; i++)
        {
            if (panel.Children[i] is not ToggleButton chip) continue;
            chip.IsChecked = i == index;
            chip.Background = i == index ? Selected : Plain;
            chip.Foreground = i == index ? Brushes.Black : Brushes.White;
        }
    }
}
