using System.Windows;

/// <summary>The settings window.</summary>
partial class SettingsWindow : Window
{
    public SettingsWindow(int page) { }
}
