using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// SCAFFOLD: minimal stand-ins for the builders that the settings window's own file provides, so
// the phone page builds on this branch. This file is deleted at merge.
partial class SettingsWindow
{
    static TextBlock Heading(string key) => new() { Text = L.T(key), Foreground = Brushes.White, FontSize = 15, Margin = new(0, 12, 0, 4) };
    static TextBlock Note(string text) => new() { Text = text, Foreground = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 4) };
    static Button Push(string key, Action click)
    {
        var button = new Button { Content = L.T(key), HorizontalAlignment = HorizontalAlignment.Left, Padding = new(10, 3, 10, 3), Margin = new(0, 4, 6, 4) };
        button.Click += (_, _) => click();
        return button;
    }
    static CheckBox Box(string key, bool on, Action<bool> changed)
    {
        var box = new CheckBox { Content = L.T(key), IsChecked = on, Foreground = Brushes.White, Margin = new(0, 4, 0, 4) };
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        return box;
    }
}
