/// <summary>Frees the mouse from a game in front while the bar is open, and gives it back after.</summary>
static class MouseFree
{
    // The game whose mouse was taken, until the bars close or another window takes over.
    static IntPtr game;

    public static void Grab(Bar bar)
    {
        if (!GameInFront()) return;
        game = Native.GetForegroundWindow();
        // An empty clip calls ClipCursor(NULL), which lets the cursor leave the game.
        System.Windows.Forms.Cursor.Clip = System.Drawing.Rectangle.Empty;
        // The bar's centre once it has slid in, so the cursor is already on it.
        System.Windows.Forms.Cursor.Position = bar.FinalCenter();
    }

    // Back in the foreground, the game captures its mouse again.
    public static void Release()
    {
        if (game != IntPtr.Zero) Native.SetForegroundWindow(game);
        game = IntPtr.Zero;
    }

    public static void Forget() => game = IntPtr.Zero;

    public static bool GameInFront()
    {
        // State 2 is QUNS_BUSY (a full-screen app) and 3 is QUNS_RUNNING_D3D_FULL_SCREEN.
        if (Native.SHQueryUserNotificationState(out int state) == 0 && state is 2 or 3) return true;
        IntPtr front = Native.GetForegroundWindow();
        // The desktop covers its monitor too, and it belongs to Explorer.
        if (front == IntPtr.Zero || Path.GetFileName(OpenWindows.ExePath(front))?.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase) == true) return false;
        Native.GetWindowRect(front, out var r);
        System.Drawing.Rectangle m = System.Windows.Forms.Screen.FromHandle(front).Bounds;
        return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }
}
