using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>App icons, and the installed Store apps.</summary>
static class Catalog
{
    // A missing icon is kept too (as null), so the shell is asked once per path.
    static readonly Dictionary<string, ImageSource> icons = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource IconFor(string path)
    {
        if (path == null) return null;
        if (icons.TryGetValue(path, out ImageSource known)) return known;
        ImageSource icon = null;
        // The shell's item list reads an exe, a shortcut and a shell:AppsFolder\ store app alike,
        // where a file path alone would miss the store app.
        if (Native.SHParseDisplayName(path, IntPtr.Zero, out IntPtr pidl, 0, out _) == 0)
        {
            var info = new Native.SHFILEINFO();
            // SHGFI_ICON (0x100) | SHGFI_PIDL (0x8), at the large (32 pixel) size. Without
            // SHGFI_LINKOVERLAY a shortcut's icon comes without the arrow.
            Native.SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf<Native.SHFILEINFO>(), 0x108);
            Marshal.FreeCoTaskMem(pidl);
            if (info.Icon != IntPtr.Zero)
            {
                icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen, the picture can be shared by every bar and drawn from any thread.
                icon.Freeze();
                Native.DestroyIcon(info.Icon);
            }
        }
        return icons[path] = icon;
    }

    public static List<AppEntry> StoreApps()
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
        // The folder's CLSID is shell:AppsFolder, the list Start shows.
        dynamic items = shell.NameSpace("shell:::{4234d49b-0245-4df3-b780-3893943456e1}").Items();
        var apps = new List<AppEntry>();
        for (int i = 0; i < items.Count; i++)
        {
            dynamic item = items.Item(i);
            // An item's path is its app user model id. A store app's reads family!app, and
            // shell:AppsFolder\ before it makes a path that both starts the app and shows its icon.
            string id = item.Path, name = item.Name;
            if (id.Contains('!')) apps.Add(new AppEntry(name, @"shell:AppsFolder\" + id));
        }
        return apps;
    }
}
