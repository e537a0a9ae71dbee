using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FenneVia.Desktop;

/// <summary>A short message near the bottom of its host that fades in, stays a moment and fades away.</summary>
public sealed class ToastPresenter : UserControl
{
    private readonly TextBlock _text = new()
    {
        Foreground = Brushes.White,
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
    };
    private readonly Border _box;

    public ToastPresenter()
    {
        IsHitTestVisible = false;
        _box = new Border
        {
            Child = _text,
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(24, 0, 24, 96),
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0,
        };
        Content = _box;
    }

    /// <summary>Shows the text, replacing any message still on screen; longer texts stay longer.</summary>
    public void Show(string text)
    {
        _text.Text = text;
        var stay = TimeSpan.FromSeconds(Math.Clamp(text.Length / 20.0, 2, 8));
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(stay)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(stay + TimeSpan.FromMilliseconds(400))));
        _box.BeginAnimation(OpacityProperty, fade);
    }
}
