/// <summary>The open app windows, per monitor, as Alt+Tab shows them.</summary>
static class OpenWindows
{
    public record Win(IntPtr Handle, string Title, string Path);

    public static System.Windows.Forms.Screen[] Screens() => System.Windows.Forms.Screen.AllScreens;
    public static List<Win> List() => [];
    public static int MonitorOf(IntPtr handle, System.Windows.Forms.Screen[] screens) => 0;
    public static void Move(IntPtr handle, int step) { }
    public static void Switch(IntPtr handle) { }
    public static void Close(IntPtr handle) { }
    public static string ExePath(IntPtr hwnd) => null;
}
