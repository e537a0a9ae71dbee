using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenneVia.Core;

namespace FenneVia.Desktop;

/// <summary>
/// Finds a hymn of the current repository by number or title. The viewer opens it over the text
/// and it closes after a choice; the main window keeps one open as its hymn list.
/// </summary>
public sealed class HymnSearchPanel : UserControl
{
    private readonly TextBox _box = new() { FontSize = 16, Padding = new Thickness(6, 4, 6, 4) };
    private readonly ListBox _results = new() { DisplayMemberPath = nameof(Himno.Titulo) };
    private readonly TextBlock _empty = new() { Text = Strings.T("no_results_search"), Margin = new Thickness(8), Visibility = Visibility.Collapsed };

    public event Action<Himno>? Chosen;
    public event Action? Dismissed;

    /// <summary>The panel stays open after a choice and Escape only clears the text (the main window's list).</summary>
    public bool KeepOpen { get; set; }

    public bool IsOpen => Visibility == Visibility.Visible;

    public HymnSearchPanel()
    {
        Visibility = Visibility.Collapsed;
        Width = 380;
        MaxHeight = 480;
        ToolTip = Strings.T("search_description");
        var panel = new DockPanel();
        DockPanel.SetDock(_box, Dock.Top);
        DockPanel.SetDock(_empty, Dock.Top);
        panel.Children.Add(_box);
        panel.Children.Add(_empty);
        panel.Children.Add(_results);
        Content = new Border
        {
            Child = panel,
            Background = SystemColors.WindowBrush,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
        };
        _box.TextChanged += (_, _) => Refresh();
        _box.PreviewKeyDown += Box_PreviewKeyDown;
        _results.MouseLeftButtonUp += (_, _) => Choose(_results.SelectedItem as Himno);
        _results.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Choose(_results.SelectedItem as Himno); e.Handled = true; }
            else if (e.Key == Key.Escape) { Escape(); e.Handled = true; }
        };
    }

    /// <summary>Shows the panel with the text already typed and the keyboard in the box.</summary>
    public void Open(string typed)
    {
        Visibility = Visibility.Visible;
        _box.Text = typed;
        _box.CaretIndex = typed.Length;
        Refresh();
        Dispatcher.BeginInvoke(() => _box.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Close()
    {
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        Dismissed?.Invoke();
    }

    /// <summary>A number matches from its first digit; any other text is looked for in the titles,
    /// accents and case aside.</summary>
    private void Refresh()
    {
        var query = TextUtil.PrepareStringForSearch(_box.Text);
        var found = AppServices.Repository.Himnos.Where(h => query.Length == 0
            || (query.All(char.IsDigit)
                ? h.Number.ToString().StartsWith(query, StringComparison.Ordinal)
                : TextUtil.PrepareStringForSearch(h.TituloHimno).Contains(query, StringComparison.Ordinal))).ToList();
        _results.ItemsSource = found;
        _results.SelectedIndex = found.Count > 0 ? 0 : -1;
        _empty.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Choose(_results.SelectedItem as Himno);
                e.Handled = true;
                break;
            case Key.Down when _results.Items.Count > 0:
                (_results.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, _results.SelectedIndex)) as UIElement)?.Focus();
                e.Handled = true;
                break;
            case Key.Escape:
                Escape();
                e.Handled = true;
                break;
        }
    }

    private void Escape()
    {
        if (KeepOpen) _box.Clear();
        else Close();
    }

    private void Choose(Himno? hymn)
    {
        if (hymn is null) return;
        if (!KeepOpen) Close();
        Chosen?.Invoke(hymn);
    }

    /// <summary>The text a plain digit key starts a search with (a hymn number); null for any other
    /// key, letters included, or when a modifier is held.</summary>
    public static string? SearchKey(KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.None) return null;
        return e.Key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (e.Key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (e.Key - Key.NumPad0))).ToString(),
            _ => null,
        };
    }
}
