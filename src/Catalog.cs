using System.Windows.Media;

/// <summary>App icons, and the installed Store apps.</summary>
static class Catalog
{
    public static ImageSource IconFor(string path) => null;
    public static List<AppEntry> StoreApps() => [];
}
