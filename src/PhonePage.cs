partial class SettingsWindow { System.Windows.UIElement PhonePage() => new System.Windows.Controls.TextBlock(); }
