/*
 * Runs a per-user, single-instance tray program that shows one Bar per screen and slides them all
 * in or out on a global hotkey. Main claims a named mutex, installs low-level keyboard and, for
 * mouse-button hotkeys, mouse hooks on their own message-loop threads, builds the tray icon and
 * menu, wires media, timer, phone and update events, then runs the WPF dispatcher. Hook callbacks
 * and background threads never touch the bars directly; they post Toggle or ShowSettings to the
 * dispatcher, which owns the bars list. Preference edits go through Prefs.Current and are pushed
 * to every bar by Changed, SetColor, SetTint and similar helpers.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Threading;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// One Bar per entry of Screen.AllScreens; Rebuild replaces the whole list, so code holding a
    /// Bar from an earlier list can be left with one that has already been closed.
    /// </summary>
    static List<Bar> bars = [];
    static NotifyIcon tray;
    static SettingsWindow settings;
    /// <summary>
    /// The delegates handed to SetWindowsHookEx live in static fields so the garbage collector
    /// cannot reclaim them while Windows still calls them.
    /// </summary>
    static Native.HookProc? hook, mouseHook;
    /// <summary>
    /// Thread id of the mouse-hook thread; zero means no mouse hook is installed, and MouseHook
    /// uses this both as its on/off state and as the target for the quit message.
    /// </summary>
    static uint mouseThread;
    static ToolStripItem showItem;
    static readonly HashSet<string> warnedFor = new(StringComparer.OrdinalIgnoreCase);
    public static string HotkeyName => QuickActions.KeyName(Prefs.Current.Hotkey);
    public static Media.State LastMedia = Media.Nothing;
    /// <summary>
    /// Latched on the hotkey's key-down and cleared on its key-up, so auto-repeat key-downs while
    /// the key is held are swallowed without toggling again.
    /// </summary>
    static bool hotDown;
    /// <summary>
    /// Path of a game whose per-user fullscreen optimizations can be turned back on; set by Toggle
    /// and acted on only when the balloon showing that offer is clicked.
    /// </summary>
    static string? fsoFix;
    public static bool JustUpdated, FakeUpdate;
    public static Updater.Release? UpdateReady;

    internal static string CrashFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GlassDock", "crash.log");

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--selftest")) return SelfTest.Run();
        // The mutex and event names carry the user name, so each Windows user gets their own
        // single instance.
        using var mutex = new Mutex(false, "GlassDock-" + Environment.UserName);
        var showMe = new EventWaitHandle(false, EventResetMode.AutoReset, "GlassDock-show-" + Environment.UserName);
        bool mine;
        try { mine = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { mine = true; } // the previous run died holding it
        // A second launch signals the running copy to open Settings, then waits up to five seconds
        // in case that copy is about to exit for an update; if the mutex is still held then, this
        // launch ends with 0.
        if (!mine)
        {
            showMe.Set();
            // An in-place update: the old copy is still here until its process has exited.
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) return 0; }
            catch (AbandonedMutexException) { }
        }
        // Makes every WPF animation default to the fastest refresh rate among the screens instead
        // of the usual default frame rate.
        Timeline.DesiredFrameRateProperty.OverrideMetadata(
            typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = MaxRefreshRate() });
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;                       // never take the bar down with one popup
            Crashed(e.Exception);
            if (!crashTold && tray != null)
            {
                crashTold = true;
                Error(L.F("Something went wrong ({0}). Details are in {1}", e.Exception.Message, CrashFile));
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Crashed(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        app.Resources.MergedDictionaries.Add(
            (ResourceDictionary)System.Windows.Application.LoadComponent(new Uri("/GlassDock;component/Theme.xaml", UriKind.Relative)));

        // A false result from Prefs.Load is treated as a first run, which shows the balloon
        // explaining the hotkey.
        bool first = !Prefs.Load();
        // The leftover ".old" copy of the executable marks a run right after an update; it is
        // checked before Updater.CleanUp runs.
        bool updated = JustUpdated = File.Exists(Environment.ProcessPath + ".old");
        Updater.CleanUp();

        hook = HookProc;
        // The keyboard hook is installed on a dedicated background thread that then pumps messages
        // with Application.Run, since low-level hook callbacks are delivered through the
        // installing thread's message loop.
        new Thread(() =>
        {
            if (Native.SetWindowsHookEx(13, hook, Native.GetModuleHandle(null), 0) == 0)
                app.Dispatcher.BeginInvoke(HookFailed);
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true }.Start();

        tray = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? System.Drawing.SystemIcons.Application,
            Visible = true,
        };
        TrayMenu();
        tray.DoubleClick += (_, _) => ShowSettings();
        // Clicking the fullscreen-optimizations balloon applies the fix for the remembered game,
        // reports the result, and clears fsoFix whether or not the change succeeded.
        tray.BalloonTipClicked += (_, _) => { if (fsoFix != null) { try { Fso.TurnOn(fsoFix); Note(L.F("Done. Start {0} again and the bar will show over it.", Path.GetFileNameWithoutExtension(fsoFix))); } catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { Error(e.Message); } fsoFix = null; } };
        // Clearing on close stops a later click on an unrelated balloon from applying a fix nobody
        // asked for.
        tray.BalloonTipClosed += (_, _) => fsoFix = null;
        if (first) tray.ShowBalloonTip(5000, L.T("GlassDock is running"),
            L.F("Press {0} to open the bar. Forgot the key? Right-click this icon > Show bar.", HotkeyName), ToolTipIcon.Info);

        Countdown.Done += () =>
        {
            if (Prefs.Current.TimerSound) Sounds.Alarm();
            foreach (var b in bars) b.TimerDone(true);
        };
        // Media notifications are marshalled onto the dispatcher and ignored while no bar is
        // visible; Toggle refreshes media itself when the bars open.
        Media.Changed += () => app.Dispatcher.BeginInvoke(() => { if (bars.Any(b => b.IsVisible)) RefreshMedia(); });
        Media.Start();
        PhoneCommands.Hook(app.Dispatcher);
        if (Prefs.Current.PhoneOn)
            Task.Run(() =>
            {
                try { if (Phone.RuleOk()) Phone.Start(); }
                catch (System.Net.Sockets.SocketException) { } // no network stack to listen on; stay off
            });

        var replayWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The check interval adapts to whether the overlay was seen running, as decided by
        // Nvidia.NextCheck.
        replayWatch.Tick += (_, _) =>
        {
            bool alive = Nvidia.OverlayRunning;
            if (alive && Prefs.Current.ReplayAlwaysOn) Nvidia.KeepReplayOn();
            replayWatch.Interval = Nvidia.NextCheck(alive);
        };
        if (Nvidia.Installed) replayWatch.Start();

        // The auto-reset event wakes this thread once per Set from another launch, and each wake
        // opens Settings on the UI thread.
        new Thread(() =>
        {
            while (showMe.WaitOne())
                app.Dispatcher.BeginInvoke(ShowSettings);
        }) { IsBackground = true }.Start();

        // A display change rebuilds the bars synchronously on the UI thread so there is again
        // exactly one bar per current screen.
        SystemEvents.DisplaySettingsChanged += (_, _) => app.Dispatcher.Invoke(Rebuild);
        Rebuild();
        // With --fake-update a made-up release is installed as UpdateReady and the bars rebuilt to
        // show the update icon; the real update check is skipped.
        if (FakeUpdate = args.Contains("--fake-update"))
        {
            UpdateReady = new Updater.Release(new Version(9, 9, 9), "https://downloads.example/glassdock/GlassDock-9.9.9.exe", new string('0', 64));
            Rebuild();
        }
        else
            CheckForUpdate();
        if (updated)
            tray.ShowBalloonTip(5000, L.F("GlassDock updated to {0}", Updater.Current.ToString(3)),
                L.T("Everything's back where you left it."), ToolTipIcon.Info);

        // --settings brings the Settings window up when it launches.
        if (args.Contains("--settings") || updated)
            app.Dispatcher.BeginInvoke(ShowSettings);
        // ApplicationIdle priority lets the startup work already queued finish before the bar
        // opens.
        if (args.Contains("--show"))
            app.Dispatcher.BeginInvoke(Toggle, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        app.Run();
        return 0;
    }

    static IntPtr HookProc(int code, IntPtr w, IntPtr l)
    {
        var key = Prefs.Current.Hotkey;
        // The hotkey is an array of key codes: the last is the trigger key, the ones before it are
        // modifiers that must be held, judged by the high bit of GetAsyncKeyState; the first
        // 32-bit field of the hook struct is compared with the trigger.
        if (code >= 0 && key != null && key.Length > 0 &&
            Marshal.ReadInt32(l) == key[^1])
        {
            bool down = (long)w is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
            bool up = (long)w is Native.WM_KEYUP or Native.WM_SYSKEYUP;
            if (down)
            {
                // Example with a hotkey of modifier A plus trigger B: B down with A held toggles
                // once and sets hotDown; repeated B downs are swallowed even if A is let go; B up
                // is swallowed and clears the latch.
                if (hotDown || key[..^1].All(m => (Native.GetAsyncKeyState(m) & 0x8000) != 0))
                {
                    if (!hotDown) { hotDown = true; System.Windows.Application.Current.Dispatcher.BeginInvoke(Toggle); }
                    return 1;    // swallow the key so the current app never sees it
                }
            }
            if (up && hotDown) { hotDown = false; return 1; }
        }
        return Native.CallNextHookEx(0, code, w, l);
    }

    /// <summary>
    /// Any failure of the check is dropped silently; a found release refreshes every bar, and the
    /// balloon appears only once per version because the shown version is saved in UpdateToldAbout.
    /// </summary>
    static async void CheckForUpdate()
    {
        try { UpdateReady = await Updater.Check(); } catch (Exception) { return; }
        if (UpdateReady == null) return;                 // up to date; say nothing
        foreach (var b in bars) b.Refresh();
        string v = UpdateReady.Version.ToString(3);
        if (Prefs.Current.UpdateToldAbout == v) return;  // already mentioned it once
        Prefs.Current.UpdateToldAbout = v;
        Prefs.Current.Save();
        tray.ShowBalloonTip(8000, L.F("GlassDock {0} is ready", v),
            L.T("Open the bar and hover the update icon at its end to update."), ToolTipIcon.Info);
    }

    /// <summary>
    /// Rebuilds the menu so its texts and right-to-left layout follow the current language; the old
    /// menu is disposed only after the new one is attached, and HotkeyChanged then fills in the
    /// Show item's text.
    /// </summary>
    static void TrayMenu()
    {
        var old = tray.ContextMenuStrip;
        var m = new ContextMenuStrip { RightToLeft = L.He ? RightToLeft.Yes : RightToLeft.No };
        showItem = m.Items.Add("", null, (_, _) => Toggle());
        m.Items.Add(L.T("Settings"), null, (_, _) => ShowSettings());
        m.Items.Add(L.T("Exit"), null, (_, _) => Exit());
        tray.ContextMenuStrip = m;
        old?.Dispose();
        HotkeyChanged();
    }

    /// <summary>
    /// The tray icon is hidden first; the shutdown script combines ad-block removal with the
    /// network-block script if anything is blocked, and its failures are ignored so shutdown still
    /// happens.
    /// </summary>
    static async void Exit()
    {
        tray.Visible = false;
        string off = ExitScript(AdBlock.OffScript(), NetBlock.Blocked().Count > 0);
        if (off.Length > 0) try { await NetBlock.Run(off); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Example: ("", false) gives "", so Exit runs no script; ("X", true) gives "X" followed by
    /// NetBlock.Script() and a newline.
    /// </summary>
    internal static string ExitScript(string adBlockOff, bool anyBlocked) =>
        adBlockOff + (anyBlocked ? NetBlock.Script() + "\n" : "");

    public static void SetLanguage(string lang)
    {
        // Setting the language already in use does nothing, so the tray menu and bars are not
        // rebuilt needlessly.
        if (Prefs.Current.Language == lang) return;
        Prefs.Current.Language = lang;
        TrayMenu();
        Changed();
        // The window reads its strings at construction, so it has to be rebuilt
        // for them to change.
        if (settings?.IsVisible == true)
        {
            // The new window is created and shown before the old one closes, and the settings
            // field points at the new one throughout.
            var old = settings;
            settings = new SettingsWindow(1);
            settings.Show();
            old.Close();
        }
    }

    public static void HotkeyChanged()
    {
        // Called whenever the hotkey changes, and needs tray and showItem to exist, which TrayMenu
        // guarantees by calling it last.
        tray.Text = "GlassDock (" + HotkeyName + ")";
        showItem.Text = L.F("Show bar ({0})", HotkeyName);
        MouseHook(IsMouse(Prefs.Current.Hotkey));
    }

    // The low-level mouse hook below is only needed for a mouse-button hotkey, so
    // a keyboard-only hotkey never asks for it.
    public static bool IsMouse(byte[]? keys) =>
        keys is { Length: > 0 } && keys[^1] is 5 or 6;

    static void MouseHook(bool on)
    {
        // Calls that ask for the state already in effect return at once, so repeated calls never
        // start a second hook thread.
        if (on == (mouseThread != 0)) return;
        if (!on)
        {
            // Quitting the thread's message loop lets Application.Run return, after which the
            // thread removes its own hook.
            Native.PostThreadMessage(mouseThread, 0x12 /*WM_QUIT*/, 0, 0);
            mouseThread = 0;
            return;
        }
        mouseHook ??= MouseProc;
        // The caller blocks until the new thread has stored its id, so mouseThread is non-zero by
        // the time MouseHook returns; the finally sets the event even if installing throws.
        using var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            IntPtr h;
            try
            {
                mouseThread = Native.GetCurrentThreadId();
                h = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseHook, Native.GetModuleHandle(null), 0);
            }
            finally { started.Set(); }
            if (h == 0)
                System.Windows.Application.Current.Dispatcher.BeginInvoke(HookFailed);
            System.Windows.Forms.Application.Run();
            Native.UnhookWindowsHookEx(h);
        }) { IsBackground = true }.Start();
        started.Wait();
    }

    // Side buttons arrive as WM_XBUTTONDOWN / WM_XBUTTONUP with the button number in the
    // high word of mouseData; the hotkey holds them as VK_XBUTTON1 / VK_XBUTTON2.
    static IntPtr MouseProc(int code, IntPtr w, IntPtr l)
    {
        var key = Prefs.Current.Hotkey;
        // The button number is compared with the trigger code minus four: a trigger of 5 needs
        // button 1, a trigger of 6 needs button 2, and the modifiers must be held as for the
        // keyboard hotkey.
        if (code >= 0 && (w == 0x20B || w == 0x20C) && IsMouse(key) &&
            (Marshal.ReadInt32(l, 8) >> 16 & 0xFFFF) == key![^1] - 4 &&
            key[..^1].All(m => (Native.GetAsyncKeyState(m) & 0x8000) != 0))
        {
            // Only 0x20B toggles; 0x20C, the other half of the click, is still swallowed so the
            // foreground app sees neither.
            if (w == 0x20B) System.Windows.Application.Current.Dispatcher.BeginInvoke(Toggle);
            return 1;    // swallow the button so the current app never sees it
        }
        return Native.CallNextHookEx(0, code, w, l);
    }

    public static string ShortcutIn(Environment.SpecialFolder f) => Path.Combine(Environment.GetFolderPath(f), "GlassDock.lnk");

    /// <summary>Creates or removes one shortcut to this copy of GlassDock.</summary>
    public static void SetShortcut(string lnk, bool on)
    {
        // Turning the shortcut off just deletes the file; turning it on writes one that points at
        // the running executable and starts in its folder.
        if (!on) { File.Delete(lnk); return; }
        // WScript.Shell is one ProgID for the Windows Script Host, and the convenient
        // writable face for the .lnk format.
        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic sc = sh.CreateShortcut(lnk);
        sc.TargetPath = Environment.ProcessPath;
        sc.WorkingDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        sc.Description = "GlassDock";
        sc.Save();
    }

    /// <summary>
    /// Reads and writes the per-user Run value holding the quoted executable path; removing a value
    /// that is not there is not an error.
    /// </summary>
    public static bool StartWithWindows
    {
        get { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("GlassDock") != null; }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) k.SetValue("GlassDock", $"\"{Environment.ProcessPath}\"");
            else k.DeleteValue("GlassDock", false);
        }
    }

    // The sharpest refresh rate among the screens, for the bar's slide animation.
    static int MaxRefreshRate() => Screen.AllScreens.Max(s =>
    {
        var dm = new Native.DEVMODE { Size = (short)Marshal.SizeOf<Native.DEVMODE>() };
        // A failed query or a reported frequency of 1 or less counts as 60; with screens at 144
        // and 60 the result is 144.
        return Native.EnumDisplaySettings(s.DeviceName, -1, ref dm) && dm.Frequency > 1
            ? dm.Frequency : 60;
    });

    static void Toggle()
    {
        // If any bar is open every bar closes and the grabbed mouse is released; otherwise all
        // bars open together.
        if (bars.Any(b => b.IsOpen)) { Sounds.Close(); foreach (var b in bars) b.SlideOut(); MouseFree.Release(); return; }
        Sounds.Open();
        // When the user-notification state is reported as 3, Toggle warns that the bar can't
        // appear over the foreground game, picking among three messages.
        if (Native.SHQueryUserNotificationState(out int state) == 0 && state == 3)
        {
            // One notice per program per session.
            string? exe = OpenWindows.ExePath(Native.GetForegroundWindow());
            // warnedFor is keyed case-insensitively by executable path, with an unknown path
            // folded to "", so each program is warned about at most once per run.
            if (warnedFor.Add(exe ?? ""))
            {
                string name = Path.GetFileNameWithoutExtension(exe ?? "");
                fsoFix = exe != null && Fso.OffFor(exe) ? exe : null;
                tray.ShowBalloonTip(10000, L.T("GlassDock can't show over this game"),
                    fsoFix != null
                        ? L.F("{0} has Windows' fullscreen optimizations turned off, so nothing can show over it. Click here to turn them back on; it works the next time you start the game.", name)
                        : exe != null && Fso.OffForAllUsers(exe)
                            ? L.F("{0}: fullscreen optimizations are off for all users, so nothing can show over it. To fix: the game's .exe > Properties > Compatibility > Change settings for all users > untick \"Disable fullscreen optimizations\".", name)
                            : L.T("It's in exclusive Fullscreen. Switch the game's Display Mode to Borderless / Windowed Fullscreen and the bar will show over it."),
                    ToolTipIcon.Info);
            }
        }
        foreach (var b in bars) b.SlideIn();
        RefreshMedia();
        Spotify.RefreshPlaylists();
        var here = Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        // The mouse is grabbed for the bar on the cursor's screen, falling back to the first bar
        // when none matches.
        MouseFree.Grab(bars.FirstOrDefault(b => b.Screen.Equals(here)) ?? bars[0]);
    }

    // A quick action has to wait for the bar to be off the screen before it does
    // something, or the next window just opens underneath it.
    public static async void CloseThen(Action after)
    {
        if (bars.Any(b => b.IsOpen))
        {
            Toggle();
            // The 600 ms wait gives the slide-out time to leave the screen before the action opens
            // anything.
            await Task.Delay(600);
        }
        after();
    }

    static void Rebuild()
    {
        // Old bars are closed before the new list is built so no window is left behind for a
        // screen that has gone.
        foreach (var b in bars) b.Close();
        bars = Screen.AllScreens.Select(s => new Bar(s)).ToList();
    }

    /// <summary>
    /// Saves the preferences, then refreshes every bar except keep, the bar the change came from,
    /// and then the media line.
    /// </summary>
    public static void Changed(Bar? keep = null)
    {
        Prefs.Current.Save();
        foreach (var b in bars) if (b != keep) b.Refresh();
        RefreshMedia();
    }

    public static void TimerChanged()
    {
        // Passes false, unlike Countdown.Done, so the bars update their timer display for a
        // changed timer rather than a finished one.
        foreach (var b in bars) b.TimerDone(false);
    }

    public static void AstronautChanged()
    {
        // Off tucks him away however it happens, and the floater is only put up on the
        // open bar of the primary screen.
        Prefs.Current.Save();
        if (!Prefs.Current.Astronaut) Astronaut.Off(true);
        else if (bars.FirstOrDefault(b => b.IsOpen && b.Screen.Primary) is { } b) Astronaut.ShowFor(b);
    }

    public static async void Preview(bool replay)
    {
        // With replay, open bars slide out and after 650 ms slide in again so the new animation
        // can be seen; without it, open bars are just placed at once.
        if (replay && bars.Any(b => b.IsOpen))
        {
            foreach (var b in bars) b.SlideOut();
            await Task.Delay(650);
        }
        foreach (var b in bars) { if (b.IsOpen) b.PlaceNow(); else b.SlideIn(); }
    }

    public static void SetColor(string hex)
    {
        // Updates the colour on each bar without calling Prefs.Current.Save.
        Prefs.Current.Color = hex;
        foreach (var b in bars) b.Recolor();
    }

    public static void Reorder(List<AppEntry> order, Bar from)
    {
        Prefs.Current.Apps = order;
        Changed(from);
    }

    public static void Remove(AppEntry a)
    {
        Prefs.Current.Apps.Remove(a);
        Changed();
    }

    /// <summary>
    /// Trimming the working set happens only while no bar is visible.
    /// </summary>
    public static void Trim()
    {
        if (bars.Any(b => b.IsVisible)) return;
        using var p = Process.GetCurrentProcess();
        Native.EmptyWorkingSet(p.Handle);
    }

    static void HookFailed() =>
        Error(L.T("Windows didn't let GlassDock watch the open key. Restart GlassDock."));

    public static void SetTint(double t)
    {
        // Like SetColor, this retints each bar without calling Prefs.Current.Save.
        Prefs.Current.Tint = t;
        foreach (var b in bars) b.SetTint(t);
    }

    /// <summary>
    /// Ensures only the first dispatcher exception of a run shows a balloon; later ones are just
    /// logged.
    /// </summary>
    static bool crashTold;

    /// <summary>Appends to %AppData%\GlassDock\crash.log, enough to say what went
    /// wrong, and trims it once it's grown large.</summary>
    internal static void Crashed(Exception e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashFile)!);
            var f = new FileInfo(CrashFile);
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  GlassDock {Updater.Current.ToString(3)}\n{e}\n\n";
            // Once the log is over 100,000 bytes the next entry replaces the whole file instead of
            // being appended; any error while logging is swallowed so the crash handlers
            // themselves never throw.
            if (f.Exists && f.Length > 100_000) File.WriteAllText(CrashFile, line);
            else File.AppendAllText(CrashFile, line);
        }
        catch (Exception) { }
    }

    public static void Note(string msg) => tray.ShowBalloonTip(3000, "GlassDock", msg, ToolTipIcon.Info);
    public static void Error(string msg) => tray.ShowBalloonTip(3000, "GlassDock", msg, ToolTipIcon.Error);

    public static void Open(string file, string args, string name)
    {
        // Bars slide out before the launch, and a failed start is reported by balloon under the
        // given display name.
        foreach (var b in bars) b.SlideOut();
        MouseFree.Forget();   // the app's own window is probably about to open over the bar
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true }); }
        catch (Exception e) { Error(L.F("Couldn't open {0}: {1}", name, e.Message)); }
    }

    public static async void PlaySpotify(string playlist, bool shuffle)
    {
        try { await Spotify.Play(playlist, shuffle); }
        catch (Exception e) { Error("Spotify: " + e.Message); }
    }

    public static void SetAudio(Audio.Device d)
    {
        try { Audio.SetDefault(d.Id); }
        catch (Exception e) { Error(L.F("Couldn't switch to {0}: {1}", d.Name, e.Message)); }
    }

    public static async void RunMedia(Func<Task> action)
    {
        // Exceptions from the media action are swallowed, since an escaping exception from an
        // async void method would end the program.
        try { await action(); } catch (Exception) { }
    }

    static async void RefreshMedia()
    {
        // Skipped entirely when the media section is turned off in the preferences, leaving
        // LastMedia as it was.
        if (!Prefs.Current.Shows(nameof(Media))) return;
        // A session that fails mid-read leaves the last song shown; async void would end the program.
        try { LastMedia = await Media.Get(); } catch (Exception) { return; }
        foreach (var b in bars) b.ShowMedia(LastMedia);
    }

    public static void ShowSettings()
    {
        foreach (var b in bars) b.SlideOut();   // the bar, and the hot spot, get out of the window's way
        MouseFree.Forget();                     // the window owns the mouse now
        // A still-visible window is reused and brought to the front; otherwise a new one is made.
        if (settings?.IsVisible != true) { settings = new SettingsWindow(0); settings.Show(); }
        settings.Activate();
    }
}
