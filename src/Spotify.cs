using System.Diagnostics;
using System.Windows.Automation;

/// Brings the playlist's songs in as the queue, through the window itself — nothing on it is ever seen, and it's never typed at.
internal static class Spotify
{
    // Spotify adds "פלייליסט •" / "Playlist •" (and "מוצמד" / "Pinned" if it's pinned) to the playlist buttons in its sidebar.
    private static readonly string[] PlaylistWord = { " פלייליסט •", " Playlist •" };
    private static readonly string[] Pinned = { " מוצמד", " Pinned" };
    private static readonly string[] PlayPrefix = { "נגינה של ", "Play " };
    private static readonly string[] PausePrefix = { "השהיה של ", "Pause " };
    private static readonly string[] TrackPrefix = { "נגן את ", "Play " };
    // Liked Songs isn't a playlist, but a tile can be made to play it too.
    public static readonly string[] LikedNames = { "שירים שאהבתם", "Liked Songs" };

    public static List<string> Playlists = new();

    /// <summary>Its playlists' names, read while the window is already open.</summary>
    public static void RefreshPlaylists()
    {
        // Run off the caller's thread, since a UI Automation walk across another process can take
        // a while.
        Task.Run(() =>
        {
            // Reading it walks through all its buttons, and the dock rebuilds every second — so not too often.
            if (Environment.TickCount64 - readAt < 60_000 && Playlists.Count > 0) return;
            try
            {
                // The time is set before reading, so a read that throws still counts against the
                // minute.
                readAt = Environment.TickCount64;
                var hwnd = Window();
                if (hwnd == nint.Zero) return;
                // The list is replaced whole, never changed in place, so other threads reading it
                // see either the old or the new one.
                Playlists = AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants, Buttons)
                    .Cast<AutomationElement>().Select(e => Title(e.Current.Name)).Where(t => t != null && !IsLiked(t!))
                    .Distinct().Take(3).ToList()!;   // only the first three
            }
            catch (Exception) { /* nothing to read it off */ }
        });
    }
    private static readonly Condition Buttons = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
    /// <summary>
    /// Starting a minute back, the very first call always reads.
    /// </summary>
    private static long readAt = -60_000;
    private static readonly string[] RowPause = { "השהיה", "Pause" };

    private static bool IsLiked(string title)
        => LikedNames.Contains(title);

    /// <summary>Spotify's main window, if it's running.</summary>
    private static nint Window()
    {
        var all = Process.GetProcessesByName("Spotify");
        // The first process that has a main window wins; Spotify runs several processes, and most
        // have none.
        var handle = all.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != nint.Zero);
        foreach (var p in all) p.Dispose();
        return handle;
    }

    public static Task Play(string title, bool shuffle) => Task.Run(async () =>
    {
        // A null title stands for Liked Songs.
        bool Matches(string? t) => t != null && (title != null ? t == title : IsLiked(t));
        bool StartsAndIs(string n, string[] prefixes)
            => prefixes.Any(p => n.StartsWith(p, StringComparison.Ordinal) && Matches(n[p.Length..]));
        bool ShowingIt(string n)
            => StartsAndIs(n, PlayPrefix) || StartsAndIs(n, PausePrefix);

        var h = Window();
        // Only a window that was missing or minimised is hidden and restored afterwards; a visible
        // one is left as it is.
        var hide = h == nint.Zero || Native.IsIconic(h);
        if (h == nint.Zero)
        {
            Process.Start(new ProcessStartInfo("spotify:") { UseShellExecute = true });
            // Up to 40 tries, half a second apart, waiting about 20 seconds for the window.
            for (int i = 0; i < 40 && (h = Window()) == nint.Zero; i++) await Task.Delay(500);
            if (h == nint.Zero) throw new Exception("Spotify didn't start");
        }
        var root = AutomationElement.FromHandle(h);
        var style = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
        if (hide)
        {
            // Layered and all see-through, so nothing is seen in the moment it brings the window out.
            Native.SetWindowLong(h, Native.GWL_EXSTYLE, style | 0x00080000);
            // Alpha 0 with flag 2, LWA_ALPHA, makes the window fully transparent.
            Native.SetLayeredWindowAttributes(h, 0, 0, 2);
            Native.ShowWindow(h, 4 /* SHOWNOACTIVATE — behind, and no focus change */);
        }
        try
        {
            // There's a moment before it's come awake after a restart too — opening the playlist finds nothing until it has.
            var row = await WaitFor(root, n => Title(n) is { } t && (title != null ? t == title : IsLiked(t)), 5)
                ?? throw new Exception("couldn't find it in Spotify's sidebar");
            Press(row);
            // The songs appear as the playlist opens.
            if (await WaitFor(root, ShowingIt) == null) throw new Exception("the playlist didn't open");
            // Scrolling to the top comes before looking for the first row, since rows out of view
            // may not be in the tree.
            ToTop(root);
            await Task.Delay(400);
            // Whatever was playing is paused first.
            await Media.Pause();
            await Task.Delay(300);
            // Only rows after the playlist header are taken, so a song in another list isn't
            // chosen.
            var first = FirstRow(root, ShowingIt) ?? throw new Exception("couldn't find the first song");
            Press(first);
            await Task.Delay(500);
            await Media.Play();
            // Back to the start of the song.
            await Media.SeekStart();
        }
        finally
        {
            // Runs even on a failure, so a hidden window is never left see-through.
            if (hide)
            {
                Native.ShowWindow(h, 7 /* SHOWMINNOACTIVE — back as it was */);
                Native.SetWindowLong(h, Native.GWL_EXSTYLE, style);
            }
        }
        await Task.Delay(600);    // a possible new track, so it's given time to come up
        await Media.Shuffle(shuffle);
        // With shuffle on, skipping once starts a random song instead of always the first.
        if (shuffle) await Media.Next();
    });

    public static string? Title(string name)
    {
        foreach (var mark in PlaylistWord)
        {
            var at = name.IndexOf(mark, StringComparison.Ordinal);
            // Zero is skipped as well, so a button whose name starts with the mark gives no empty
            // title.
            if (at <= 0) continue;
            var title = name[..at];
            foreach (var pin in Pinned)
                if (title.EndsWith(pin, StringComparison.Ordinal)) title = title[..^pin.Length];
            return title;
        }
        return null;
    }

    /// <summary>Presses it through its own invoke pattern, with no mouse involved.</summary>
    private static void Press(AutomationElement e)
        => ((InvokePattern)e.GetCurrentPattern(InvokePattern.Pattern)).Invoke();

    /// <summary>It keeps on looking for a while, since the playlist starts off blank while its songs are loaded.</summary>
    private static async Task<AutomationElement?> WaitFor(AutomationElement root, Func<string, bool> match, int tries = 10)
    {
        // The default ten tries, 300 ms apart, wait about 3 seconds.
        for (int i = 0; i < tries; i++)
        {
            if (Find(root, match) is { } e) return e;
            await Task.Delay(300);
        }
        return null;
    }

    private static AutomationElement? Find(AutomationElement root, Func<string, bool> match)
        => root.FindAll(TreeScope.Descendants, Buttons).Cast<AutomationElement>()
            .FirstOrDefault(e => match(e.Current.Name));

    /// <summary>The first song's row after the playlist's own play button.</summary>
    private static AutomationElement? FirstRow(AutomationElement root, Func<string, bool> isHeader)
    {
        var all = root.FindAll(TreeScope.Descendants, Buttons).Cast<AutomationElement>().ToList();
        var at = all.FindIndex(e => isHeader(e.Current.Name));
        if (at < 0) return null;
        // A row that is already playing is named just "Pause", so it is taken as well.
        return all.Skip(at + 1).FirstOrDefault(e => TrackPrefix.Any(p => e.Current.Name.StartsWith(p, StringComparison.Ordinal)) || RowPause.Contains(e.Current.Name));
    }

    /// <summary>Scrolls everything that scrolls back to the top, so the first song's row is there to be found.</summary>
    private static void ToTop(AutomationElement root)
    {
        foreach (AutomationElement scroll in root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.IsScrollPatternAvailableProperty, true)))
            if (scroll.GetCurrentPattern(ScrollPattern.Pattern) is ScrollPattern s
                && s.Current.VerticallyScrollable && s.Current.VerticalScrollPercent > 0)
                s.SetScrollPercent(ScrollPattern.NoScroll, 0);
    }
}
