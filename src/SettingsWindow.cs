using System.Windows;

/// <summary>The settings window.</summary>
class SettingsWindow : Window
{
    public SettingsWindow(int page) { }
}
