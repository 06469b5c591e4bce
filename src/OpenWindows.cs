using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>The open app windows, per monitor, as Alt+Tab shows them.</summary>
static class OpenWindows
{
    public record Win(IntPtr Handle, string Title, string Path);

    // Bar numbers its monitor buttons in this order, so "left" and "right" are one index apart.
    public static Screen[] Screens() => Screen.AllScreens.OrderBy(s => s.Bounds.Left).ToArray();

    public static List<Win> List()
    {
        var wins = new List<Win>();
        Native.EnumWindows((h, _) =>
        {
            Native.GetWindowThreadProcessId(h, out uint process);
            int length = Native.GetWindowTextLength(h);
            // Attribute 14 is DWMWA_CLOAKED: suspended store apps and windows on other virtual
            // desktops stay "visible" but cloaked, and Alt+Tab leaves them out.
            Native.DwmGetWindowAttribute(h, 14, out int cloaked, 4);
            // GW_OWNER (4): Alt+Tab shows a dialog through the window that owns it, not on its own.
            bool shown = Native.IsWindowVisible(h) && cloaked == 0 && length > 0 && process != Environment.ProcessId
                && Native.GetWindow(h, 4) == IntPtr.Zero
                && (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) == 0;
            if (shown)
            {
                var title = new StringBuilder(length + 1);
                Native.GetWindowText(h, title, title.Capacity);
                wins.Add(new Win(h, title.ToString(), ExePath(h)));
            }
            return true;
        }, IntPtr.Zero);
        return wins;
    }

    // Screen.FromHandle asks MonitorFromWindow, which picks the monitor holding most of the window,
    // and for a minimized window the one it will be restored on.
    public static int MonitorOf(IntPtr handle, Screen[] screens) => Array.IndexOf(screens, Screen.FromHandle(handle));

    public static void Move(IntPtr handle, int step)
    {
        Screen[] screens = Screens();
        int from = MonitorOf(handle, screens), to = from + step;
        if (from < 0 || to < 0 || to >= screens.Length) return;
        System.Drawing.Rectangle a = screens[from].WorkingArea, b = screens[to].WorkingArea;
        int dx = b.Left - a.Left, dy = b.Top - a.Top;
        var place = new Native.WINDOWPLACEMENT { Length = Marshal.SizeOf<Native.WINDOWPLACEMENT>() };
        Native.GetWindowPlacement(handle, ref place);
        if (place.ShowCmd == Native.SW_SHOWNORMAL)
        {
            // The window's own rectangle, not its placement, so a window snapped to a side keeps its
            // snapped size.
            Native.GetWindowRect(handle, out var r);
            // SWP_NOZORDER (0x4) keeps it in its place among the windows.
            Native.SetWindowPos(handle, IntPtr.Zero, r.Left + dx, r.Top + dy, 0, 0, Native.SWP_NOSIZE | 0x4 | Native.SWP_NOACTIVATE);
            return;
        }
        // A maximized or minimized window is restored at its shifted normal place first, which puts
        // it on the new monitor, and a maximized one (or a minimized one that was) is maximized
        // again there.
        bool maximized = place.ShowCmd == Native.SW_SHOWMAXIMIZED || (place.Flags & Native.WPF_RESTORETOMAXIMIZED) != 0;
        place.NormalPosition.Left += dx;
        place.NormalPosition.Right += dx;
        place.NormalPosition.Top += dy;
        place.NormalPosition.Bottom += dy;
        place.ShowCmd = Native.SW_SHOWNORMAL;
        place.Flags = 0;
        Native.SetWindowPlacement(handle, ref place);
        if (maximized) Native.ShowWindow(handle, Native.SW_SHOWMAXIMIZED);
    }

    public static void Switch(IntPtr handle)
    {
        if (Native.IsIconic(handle)) Native.ShowWindow(handle, Native.SW_RESTORE);
        Native.SetForegroundWindow(handle);
    }

    // WM_SYSCOMMAND (0x112) with SC_CLOSE (0xF060) is what the close button sends, so the app
    // can still ask to save its work.
    public static void Close(IntPtr handle) => Native.PostMessage(handle, 0x112, 0xF060, IntPtr.Zero);

    public static string ExePath(IntPtr hwnd)
    {
        Native.GetWindowThreadProcessId(hwnd, out uint id);
        // PROCESS_QUERY_LIMITED_INFORMATION (0x1000) is enough for the path, and is granted for
        // most processes, elevated ones included.
        IntPtr process = Native.OpenProcess(0x1000, false, id);
        if (process == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            uint size = (uint)name.Capacity;
            return Native.QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
        }
        finally { Native.CloseHandle(process); }
    }
}
