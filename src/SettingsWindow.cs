using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
// The bar's own brushes (White, OnColor, Faint, Line), so both windows share one look.
using static Bar;

/// <summary>
/// The settings window: every preference the bars read, one tab per page, built in code with the
/// bar's white-on-glass look. Each change is saved and reaches the bars at once through Program.
/// </summary>
partial class SettingsWindow : Window
{
    static Prefs P => Prefs.Current;

    const string PressKey = "Press {0} anywhere, even in a game, to open or close the bar on every monitor. Forgot the key? Right-click the GlassDock icon near the clock > Show bar.";

    // The stored names are the ones Bar.Animate switches on.
    static readonly (string, string)[] Animations =
    [
        ("Slide (spring)", "Slide"), ("Bounce", "Bounce"), ("Fade", "Fade"), ("Zoom", "Zoom"), ("Flip", "Flip"),
        ("Star Wars wipe  left → right", "WipeLtr"), ("Star Wars wipe  right → left", "WipeRtl"),
        ("Star Wars iris", "Iris"), ("Instant", "Instant"),
    ];

    // Names stay as they are in both languages; the plain colors have none.
    static readonly (string Group, (string Name, string Hex)[] Colors)[] Palette =
    [
        ("Game colors", [("Cyberpunk", "#B8A800"), ("Counter-Strike", "#A86A28"), ("GTA VI", "#B03068"), ("Minecraft", "#4E7A2A")]),
        ("Space colors", [("Nebula", "#5B2A86"), ("Deep Space", "#0B1026"), ("Aurora", "#0F6B5E")]),
        ("Colors", [(null, "#3C3C4B"), (null, "#000000"), (null, "#1E3A8A"), (null, "#4C1D95"), (null, "#7F1D1D"), (null, "#14532D"), (null, "#134E4A"), (null, "#831843")]),
    ];

    // The programs QuickActions has presets for, as their Start menu names show them.
    static readonly string[] WorksBest = ["Spotify", "Discord", "Firefox", "Chrome", "Edge", "Steam"];
    static readonly string[] Browsers = ["firefox", "chrome", "edge", "brave", "opera", "vivaldi"];

    readonly Border frame;
    readonly Grid root = new();
    // The Add apps page sets this, so an app dropped while another page shows still reaches its list.
    Action appsChanged;
    TextBlock guideKey;

    /// <summary>page is the tab to open: 0 from Program.ShowSettings, 1 (the Bar tab, which holds
    /// the language) when Program.SetLanguage rebuilds the window.</summary>
    public SettingsWindow(int page)
    {
        Title = L.T("GlassDock - Settings");
        FlowDirection = L.Flow;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Width = 700;
        Height = 660;
        FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AllowDrop = true;
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                foreach (var f in files.Where(f => Path.GetExtension(f).ToLowerInvariant() is ".exe" or ".lnk"))
                    AddApp(new(Path.GetFileNameWithoutExtension(f), f));
        };
        SourceInitialized += (_, _) => Native.Blur(new WindowInteropHelper(this).Handle);

        (string Key, Func<UIElement> Build)[] pages =
        [
            ("Guide", GuidePage), ("Bar", BarPage), ("Add apps", AddAppsPage), ("Apps", AppsPage),
            ("Look", LookPage), ("Phone remote", PhonePage), ("Update", UpdatePage),
        ];
        var built = new UIElement[pages.Length];
        var body = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20, 0, 20, 16) };
        var heads = new WrapPanel { Margin = new Thickness(12, 0, 12, 6) };
        void Open(int i)
        {
            // Pages are built the first time they are shown, and kept, so a check or a download in
            // progress survives a look at another tab.
            body.Content = built[i] ??= pages[i].Build();
            body.ScrollToTop();
            for (int j = 0; j < heads.Children.Count; j++)
                ((TextBlock)((Border)heads.Children[j]).Child).Foreground = j == i ? OnColor : White;
        }
        for (int i = 0; i < pages.Length; i++)
        {
            int at = i;
            heads.Children.Add(Hover(new TextBlock { Text = L.T(pages[i].Key), Foreground = White }, () => Open(at)));
        }

        var drag = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(20, 12, 20, 8),
            Child = new TextBlock { Text = L.T("GlassDock - Settings"), Foreground = White, FontSize = 15, FontWeight = FontWeights.SemiBold },
        };
        // The window has no frame of its own, so its title row moves it.
        drag.MouseLeftButtonDown += (_, _) => DragMove();
        var close = Hover(Sym("\uE8BB"), Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(8);
        var title = new Grid { Children = { drag, close } };

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(heads, 1);
        Grid.SetRow(body, 2);
        root.Children.Add(title);
        root.Children.Add(heads);
        root.Children.Add(body);
        frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
            Child = root,
        };
        Paint();
        Zoom();
        Content = frame;
        // After an update the window opens on the Update tab, where "What's new" is.
        Open(page == 0 && Program.JustUpdated ? pages.Length - 1 : Math.Clamp(page, 0, pages.Length - 1));
    }

    // Like the bar's quick-controls bubble, the glass never gets too clear to read.
    void Paint() => frame.Background = P.GlassBrush(Math.Max(P.Tint, 0.6));
    void Zoom() => root.LayoutTransform = new ScaleTransform(P.Zoom, P.Zoom);

    void AddApp(AppEntry a)
    {
        // The same program twice would only give two tiles that do the same thing.
        if (P.Apps.Any(x => x.Path.Equals(a.Path, StringComparison.OrdinalIgnoreCase))) return;
        P.Apps.Add(a);
        Program.Changed();
        appsChanged?.Invoke();
    }

    #region pages
    UIElement BarPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Show on the bar"));
        var modules = new UniformGrid { Columns = 2 };
        foreach (var (id, text) in Bar.Modules)
            modules.Children.Add(Box(text, P.Shows(id), on =>
            {
                if (on) P.HiddenModules.Remove(id); else P.HiddenModules.Add(id);
                Program.Changed();
            }));
        page.Children.Add(modules);

        page.Children.Add(Heading("Position"));
        var along = new ContentControl();
        void SetAlign(string a)
        {
            P.Align = a;
            P.Save();
            Program.Preview(false);
        }
        // Along a side edge the same three places read top to bottom.
        void Along() => along.Content = P.Side
            ? Choice(P.Align, SetAlign, ("Top", "Start"), ("Middle", "Center"), ("Bottom", "End"))
            : Choice(P.Align, SetAlign, ("Left", "Start"), ("Center", "Center"), ("Right", "End"));
        page.Children.Add(Choice(P.Edge, edge =>
        {
            P.Edge = edge;
            // The bar lays itself out for its edge when it is built, so it is rebuilt before it is shown.
            Program.Changed();
            Program.Preview(false);
            Along();
        }, ("Bottom edge", "Bottom"), ("Top edge", "Top"), ("Left edge", "Left"), ("Right edge", "Right")));
        Along();
        page.Children.Add(along);

        page.Children.Add(Heading("Open / close key"));
        var told = Note("");
        page.Children.Add(KeyBox(P.Hotkey, true, keys =>
        {
            P.Hotkey = keys;
            P.Save();
            Program.HotkeyChanged();
            told.Text = L.F("Now {0} opens the bar, so it won't type {0} anymore.", Program.HotkeyName);
            if (guideKey != null) guideKey.Text = L.F(PressKey, Program.HotkeyName);
        }));
        page.Children.Add(told);
        page.Children.Add(Note(L.T("Click the box, then press any key or combo, or a mouse side button. Esc cancels. Forgot your key? Right-click GlassDock's icon near the clock > Show bar.")));
        page.Children.Add(Box("Start GlassDock when Windows starts", Program.StartWithWindows, on => Program.StartWithWindows = on));

        page.Children.Add(Heading("Shortcuts"));
        foreach (var (key, folder) in new[] { ("On the desktop", Environment.SpecialFolder.DesktopDirectory), ("In the Start menu", Environment.SpecialFolder.Programs) })
        {
            string lnk = Program.ShortcutIn(folder);
            page.Children.Add(Box(key, File.Exists(lnk), on => Program.SetShortcut(lnk, on)));
        }
        page.Children.Add(Note(L.T("To pin it to Start: open Start, right-click GlassDock, Pin to Start. Windows doesn't let programs pin themselves.")));

        page.Children.Add(Heading("Quick controls"));
        page.Children.Add(Choice(P.QuickPlace, place =>
        {
            P.QuickPlace = place;
            Program.Changed();
        }, ("Under the bar", "Bar"), ("Above the app (bubble)", "Above")));

        page.Children.Add(Heading("Language"));
        page.Children.Add(Choice(P.Language, Program.SetLanguage, ("English", "en"), ("עברית", "he")));
        return page;
    }

    UIElement AddAppsPage()
    {
        var page = new StackPanel();
        var onBar = new StackPanel();
        var sites = new StackPanel();
        var oneClick = new WrapPanel();
        var oneClickPart = new StackPanel { Visibility = Visibility.Collapsed, Children = { Heading("Add an app: one click"), Note(L.T("Works best with")), oneClick } };
        var search = Field();
        var found = new ListBox
        {
            Height = 220,
            Background = Brushes.Transparent,
            Foreground = White,
            BorderBrush = Line,
            DisplayMemberPath = nameof(AppEntry.Name),
        };
        List<AppEntry> all = [];

        void Sites(AppEntry a)
        {
            sites.Children.Clear();
            var head = Heading("Sites for {0}");
            head.Text = L.F("Sites for {0}", a.Name);
            sites.Children.Add(head);
            foreach (var s in a.Sites ?? [])
                sites.Children.Add(Row(Plain(s.Name + "   " + s.Url), Push("Remove site", () =>
                {
                    a.Sites.Remove(s);
                    Program.Changed();
                    Sites(a);
                })));
            var name = Field();
            var address = Field();
            var wrong = Note("");
            sites.Children.Add(Plain(L.T("Name (optional)")));
            sites.Children.Add(name);
            sites.Children.Add(Plain(L.T("Address")));
            sites.Children.Add(address);
            sites.Children.Add(Push("Add site", () =>
            {
                if (Site.Normalize(address.Text) is not { } url)
                {
                    wrong.Text = L.T("Enter a web address, like youtube.com");
                    return;
                }
                // Without a name, the site's host names its button.
                string host = new Uri(url).Host;
                (a.Sites ??= []).Add(new Site(name.Text.Trim() is { Length: > 0 } n ? n : host.StartsWith("www.") ? host[4..] : host, url));
                Program.Changed();
                Sites(a);
            }));
            sites.Children.Add(wrong);
        }

        void Fill()
        {
            onBar.Children.Clear();
            foreach (var a in P.Apps.ToList())
            {
                var label = new StackPanel { Orientation = Orientation.Horizontal, Children = { AppIcon(a), Plain(a.Name) } };
                // Only a browser opens its sites' editor, since only a browser can open them.
                string key = (a.Name + " " + Path.GetFileNameWithoutExtension(a.Path)).ToLowerInvariant();
                onBar.Children.Add(Row(Browsers.Any(key.Contains) ? Hover(label, () => Sites(a)) : label, Push("Remove", () =>
                {
                    Program.Remove(a);
                    sites.Children.Clear();
                    Fill();
                })));
            }
            oneClick.Children.Clear();
            // The shortest matching name is the program itself rather than a companion of it
            // ("Google Chrome", not "Chrome Remote Desktop").
            foreach (var name in WorksBest.Where(n => !P.Apps.Any(a => (a.Name + " " + Path.GetFileNameWithoutExtension(a.Path)).Contains(n, StringComparison.OrdinalIgnoreCase))))
                if (all.Where(a => a.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).MinBy(a => a.Name.Length) is { } hit)
                    oneClick.Children.Add(Flat(new StackPanel { Orientation = Orientation.Horizontal, Children = { AppIcon(hit), Plain(hit.Name) } }, () => AddApp(hit)));
            oneClickPart.Visibility = oneClick.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        void Find() => found.ItemsSource = all.Where(a => a.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // The Store's list can take a moment, so the page shows before it is in.
        async void Load()
        {
            all = await Task.Run(() => AllApps());
            Fill();
            Find();
        }
        appsChanged = Fill;
        search.TextChanged += (_, _) => Find();
        found.MouseDoubleClick += (_, _) => { if (found.SelectedItem is AppEntry a) AddApp(a); };

        page.Children.Add(Heading("On your bar"));
        page.Children.Add(onBar);
        page.Children.Add(sites);
        page.Children.Add(Push("Browse for a program...", () =>
        {
            // The shortcut itself is kept, so the arguments it starts its program with still apply.
            var pick = new Microsoft.Win32.OpenFileDialog { Filter = "*.exe;*.lnk|*.exe;*.lnk", DereferenceLinks = false };
            if (pick.ShowDialog(this) == true) AddApp(new(Path.GetFileNameWithoutExtension(pick.FileName), pick.FileName));
        }));
        page.Children.Add(Note(L.T("Tip: drag a program or shortcut onto this window to add it.")));
        page.Children.Add(oneClickPart);
        page.Children.Add(Heading("Or search all apps  (double-click to add)"));
        page.Children.Add(search);
        page.Children.Add(found);
        Fill();
        Load();
        return page;
    }

    UIElement AppsPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Apps with extra controls"));
        page.Children.Add(Note(L.T("Put these on your bar, then hover them for their own buttons.")));
        foreach (var (app, get, need) in new[]
        {
            ("Discord", "Mute and Deafen, even while Discord isn't focused.", "use the same keys here and in Discord > Settings > Keybinds (\"Toggle Mute\" and \"Toggle Deafen\"), or the buttons do nothing."),
            ("Spotify", "Liked Songs, Shuffle Liked, your playlists, cover art, shuffle and repeat.", "nothing. The desktop app and the Microsoft Store app both work."),
            ("Browsers (Firefox, Chrome, Edge, Brave, Opera...)", "new tab, new window, private window, plus your own sites.", "add your sites: click the browser in \"On your bar\" in the Add apps tab."),
            ("Steam", "Library, Friends and Downloads.", "nothing."),
            ("Any music or video player", "play / pause, next, previous, song time and cover, in any language.", "nothing, as long as it shows in Windows' media pop-up (YouTube in a browser, VLC, Apple Music...)."),
            ("NVIDIA app", "save the last minutes of gameplay, screenshot (the camera button on the bar).", "nothing; Instant Replay can stay on by itself (the camera button's panel on the bar)."),
        })
            page.Children.Add(Part(app, L.T("You get: ") + L.T(get), L.T("You need to: ") + L.T(need)));

        page.Children.Add(Heading("Discord"));
        page.Children.Add(Row(Plain(L.T("Discord mute")), KeyBox(P.Mute, false, keys => { P.Mute = keys; P.Save(); }), true));
        page.Children.Add(Row(Plain(L.T("Discord deafen")), KeyBox(P.Deafen, false, keys => { P.Deafen = keys; P.Save(); }), true));
        page.Children.Add(Note(L.T("Click a box and press the keys. Set the same keys in Discord > Settings > Keybinds (Toggle Mute / Toggle Deafen).")));

        if (Nvidia.Installed)
        {
            page.Children.Add(Heading("Save last clip"));
            int seconds = Nvidia.ReplaySeconds;
            if (seconds > 0) page.Children.Add(new TextBlock { Text = Nvidia.Length(seconds), Foreground = OnColor, FontSize = 15 });
            page.Children.Add(Note(L.T("\"Save last clip\" on the bar's camera button saves this much (NVIDIA's Alt+F10) to your Videos\\NVIDIA folder. To change it: Change in NVIDIA... > Settings > Video capture > Instant Replay length.")));
            // The overlay's own shortcut opens it, as the bar's "NVIDIA settings" does.
            page.Children.Add(Push("Change in NVIDIA...", () =>
            {
                if (!Nvidia.Press("GFEOverlayHKeyV2"))
                    Program.Error(L.T("NVIDIA has no shortcut for this. Set one in the NVIDIA app (Alt+Z > Settings > Keyboard shortcuts)."));
            }));
        }
        return page;
    }

    UIElement LookPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Space look"));
        page.Children.Add(Choice(P.SpaceStyle, style =>
        {
            P.SpaceStyle = style;
            Program.Changed();
        }, ("None", "None"), ("Stars", "Stars"), ("Milky Way", "MilkyWay")));

        page.Children.Add(Heading("Transparency"));
        page.Children.Add(Range("clear", "solid", 0, 1, P.Tint, t =>
        {
            Program.SetTint(t);
            P.Save();
            Paint();
        }));

        page.Children.Add(Heading("Astronaut"));
        page.Children.Add(Box("A little astronaut on the bar", P.Astronaut, on =>
        {
            P.Astronaut = on;
            Program.AstronautChanged();
        }));
        page.Children.Add(Heading("Big text"));
        page.Children.Add(Box("Bigger text and buttons, on the bar and here", P.BigText, on =>
        {
            P.BigText = on;
            Program.Changed();
            Zoom();
        }));
        page.Children.Add(Heading("Sounds"));
        page.Children.Add(Box("Button and open / close sounds", P.Sounds, on =>
        {
            P.Sounds = on;
            P.Save();
        }));

        page.Children.Add(Heading("Color"));
        var swatches = new List<(Border Dot, string Hex)>();
        void Mark()
        {
            foreach (var (dot, hex) in swatches)
                dot.BorderBrush = hex.Equals(P.Color, StringComparison.OrdinalIgnoreCase) ? OnColor : Line;
        }
        foreach (var (group, colors) in Palette)
        {
            page.Children.Add(Note(L.T(group)));
            var row = new WrapPanel();
            foreach (var (name, hex) in colors)
            {
                var dot = new Border
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(0, 0, 8, 8),
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(2),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    Cursor = Cursors.Hand,
                    ToolTip = L.T(name),
                };
                dot.MouseLeftButtonUp += (_, _) =>
                {
                    Program.SetColor(hex);
                    P.Save();
                    Paint();
                    Mark();
                };
                swatches.Add((dot, hex));
                row.Children.Add(dot);
            }
            page.Children.Add(row);
        }
        Mark();

        page.Children.Add(Heading("Animation"));
        page.Children.Add(Choice(P.Animation, style =>
        {
            P.Animation = style;
            P.Save();
            Program.Preview(true);
        }, Animations));
        page.Children.Add(Heading("Animation speed"));
        // The slider runs over powers of two, so normal speed sits in its middle and the ends
        // are Bar's limits, a quarter and four times.
        page.Children.Add(Range("slow", "fast", -2, 2, Math.Log2(Math.Clamp(P.Speed, 0.25, 4)), v =>
        {
            P.Speed = Math.Pow(2, v);
            P.Save();
        }));
        return page;
    }

    UIElement UpdatePage()
    {
        var page = new StackPanel();
        string version = Updater.Current.ToString(3);
        if (Program.JustUpdated)
        {
            page.Children.Add(Heading("What's new"));
            page.Children.Add(Note(L.F("GlassDock updated to {0}", version)));
        }
        page.Children.Add(Heading("Update"));
        page.Children.Add(Plain("GlassDock " + version));
        var status = Note("");
        var offer = new StackPanel();
        void Offer(Updater.Release r)
        {
            status.Text = L.F("Version {0} is available.", r.Version.ToString(3));
            offer.Children.Clear();
            offer.Children.Add(Push("Update now", async () =>
            {
                offer.Children.Clear();
                status.Text = L.T("Downloading...");
                // On success Install starts the new version and ends this one.
                try { await Updater.Install(r, new Progress<int>(n => status.Text = L.F("Downloading {0}%", n))); }
                catch (Exception e) { status.Text = L.F("Update: {0}", e.Message); }
            }));
        }
        page.Children.Add(Push("Check for updates", async () =>
        {
            offer.Children.Clear();
            status.Text = L.T("Checking...");
            try
            {
                if (await Updater.Check() is { } r) Offer(r);
                else status.Text = L.F("GlassDock {0} - you have the latest version.", version);
            }
            catch (Exception e) { status.Text = L.F("Update: {0}", e.Message); }
        }));
        page.Children.Add(status);
        page.Children.Add(offer);
        // The check Program made at start may already have found one.
        if (Program.UpdateReady is { } ready) Offer(ready);
        return page;
    }

    UIElement GuidePage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Open the bar"));
        page.Children.Add(guideKey = Note(L.F(PressKey, Program.HotkeyName)));
        page.Children.Add(Note(L.T("Hover an icon to peek at its panel; click it to keep the panel open while you move the mouse to it.")));
        page.Children.Add(Heading("What each part does"));
        foreach (var (part, text) in new[]
        {
            ("Your apps", "Click to open. Spotify, Discord, browsers and Steam have extra controls: one click shows them, a double-click opens the app. Hold and drag to reorder, right-click to remove. Add apps in the Add apps tab."),
            ("Music", "Play / pause, previous, next, shuffle and repeat for whatever is playing (Spotify, YouTube, any player). Drag the slider to jump in the song. Click the album cover to see it big."),
            ("Open apps per monitor", "One icon per monitor, with its number. Hover it to see the apps open on that monitor. Click an app to go to it, the arrows move it to the monitor on that side (a minimized app opens there), the X closes it."),
            ("Speakers and volume", "Hover to pick where sound plays; the slider next to it sets the volume."),
            ("Microphone", "Hover to pick which microphone to use."),
            ("Volume per app", "A volume slider for every app that plays sound."),
            ("Mouse speed", "Drag the slider to change the mouse speed (10 is Windows' normal speed)."),
            ("Ad block", "Blocks ads and trackers in every app and browser by switching to AdGuard DNS. It glows while on. Windows asks Yes/No each time."),
            ("Block a program's internet", "Shows your open programs as icons. Click one to block its internet (a red stop sign appears), click again to unblock. Windows asks Yes/No."),
            ("NVIDIA clip and screenshot", "On PCs with NVIDIA: save the last minutes of gameplay or take a screenshot. At the end of its panel: keep Instant Replay on, and how much a clip saves (30 sec to 10 min)."),
            ("Countdown timer", "Start, pause and reset a timer; - and + change the time. It rings when done (switch the sound in its panel)."),
            ("PC stats", "CPU use, memory, and download and upload speed; with NVIDIA also graphics card use, temperature and video memory. Off until you turn it on in the Bar tab."),
            ("Wireless battery", "At the end of the bar: the battery % of connected Bluetooth headsets, keyboards and mice that tell Windows their battery, and of Logitech, Razer and HyperX devices on their own USB receiver. Updated every 3 minutes. Hover a line for the device's name. Nothing shows while no such device is connected; turn it off in the Bar tab."),
            ("Share a file", "Click the cloud to open a box: drag a file onto its left side (or click there to choose one) and it uploads to temp.sh with a progress bar, then its link is copied. Your uploads are listed on the right by file name: click one to copy its link again, the ✕ removes it from the list. Links stop working after 3 days and leave the list by themselves. Off until you turn it on in the Bar tab."),
            ("Update", "Two arrows in a circle at the end of the bar, only when a new version is out (GlassDock checks when it starts). Hover it and press Update now: a progress bar shows the download, then GlassDock restarts as the new version. Settings > Update does the same."),
            ("Settings", "Opens this window."),
            ("Phone remote", "Not on the bar: control music, sound, the mouse speed and NVIDIA clips, and see PC stats and parts, from the GlassDock app on an Android phone on the same Wi-Fi. Turn it on in the Phone remote tab, then pair the phone once with the code shown there."),
        })
            page.Children.Add(Part(part, L.T(text)));
        page.Children.Add(Heading("Good to know"));
        foreach (var text in L.T(new[]
        {
            "GlassDock never touches game files or game memory.",
            "Turn any part of the bar on or off in the Bar tab. Big text mode, colors and animations are in the Look tab.",
            "The GlassDock icon near the clock: Settings, Show bar, Exit. Exit also turns Ad block off and removes internet blocks.",
        }))
            page.Children.Add(Note(text));
        return page;
    }
    #endregion

    #region builders
    /// <summary>A section title.</summary>
    static TextBlock Heading(string key) => new()
    {
        Text = L.T(key),
        Foreground = White,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 16, 0, 6),
    };

    /// <summary>Wrapped, dimmer explanatory text, already translated.</summary>
    static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = White,
        Opacity = 0.7,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 6),
    };

    static TextBlock Plain(string text) => new()
    {
        Text = text,
        Foreground = White,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 2, 8, 2),
    };

    static StackPanel Part(string title, params string[] lines)
    {
        var part = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        part.Children.Add(new TextBlock { Text = L.T(title), Foreground = White, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var line in lines) part.Children.Add(Note(line));
        return part;
    }

    /// <summary>A button labelled L.T(key).</summary>
    static Button Push(string key, Action click) => Flat(L.T(key), click);

    static Button Flat(object content, Action click)
    {
        // A rounded face in place of the system button, which would be grey on the glass.
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        face.SetValue(Border.PaddingProperty, new Thickness(12, 5, 12, 5));
        face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var b = new Button
        {
            Content = content,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = face },
            Foreground = White,
            Background = Faint,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 8, 4),
        };
        b.MouseEnter += (_, _) => b.Background = Line;
        b.MouseLeave += (_, _) => b.Background = Faint;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A check box labelled L.T(key).</summary>
    static CheckBox Box(string key, bool on, Action<bool> changed)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = L.T(key), TextWrapping = TextWrapping.Wrap },
            IsChecked = on,
            Foreground = White,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 3, 12, 3),
        };
        // Click fires only from the user, not when IsChecked is set in code.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>One choice of several; each option is an L key and the value it stands for.</summary>
    static WrapPanel Choice(string now, Action<string> pick, params (string Key, string Value)[] options)
    {
        var row = new WrapPanel();
        foreach (var (key, value) in options)
        {
            var option = new RadioButton { Content = L.T(key), IsChecked = value == now, Foreground = White, Cursor = Cursors.Hand, Margin = new Thickness(0, 3, 16, 3) };
            // Click rather than Checked, so picking the current animation again replays it.
            option.Click += (_, _) => pick(value);
            row.Children.Add(option);
        }
        return row;
    }

    static StackPanel Range(string low, string high, double min, double max, double value, Action<double> set)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            TickFrequency = (max - min) / 16,
            IsSnapToTickEnabled = true,
            Width = 280,
            VerticalAlignment = VerticalAlignment.Center,
        };
        slider.ValueChanged += (_, e) => set(e.NewValue);
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { Plain(L.T(low)), slider, Plain(" " + L.T(high)) } };
    }

    static TextBox Field() => new()
    {
        Background = Faint,
        Foreground = White,
        CaretBrush = White,
        BorderBrush = Line,
        Padding = new Thickness(6, 4, 6, 4),
        Margin = new Thickness(0, 2, 0, 6),
    };

    static Image AppIcon(AppEntry a) => new() { Source = Catalog.IconFor(a.Path), Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0) };

    static TextBlock Sym(string g) => new()
    {
        Text = g,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 14,
        Foreground = White,
        VerticalAlignment = VerticalAlignment.Center,
    };

    static Border Hover(UIElement child, Action click)
    {
        var b = new Border
        {
            Child = child,
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        b.MouseEnter += (_, _) => b.Background = Faint;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>A line with its control at the far end, or, with near, right after a fixed-width label.</summary>
    static DockPanel Row(UIElement label, UIElement control, bool near = false)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = !near };
        if (near && label is FrameworkElement f) f.Width = 160;
        DockPanel.SetDock(control, near ? Dock.Left : Dock.Right);
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(near ? label : control);
        row.Children.Add(near ? control : label);
        return row;
    }

    /// <summary>
    /// A box that shows keys and, once clicked, records the next key with the modifiers held
    /// (Ctrl, Shift, Alt first, as QuickActions.Press and the open-key hook read them), or, with
    /// mouse, a side button as 5 or 6. Esc, or leaving the window, cancels.
    /// </summary>
    static Border KeyBox(byte[] keys, bool mouse, Action<byte[]> set)
    {
        var text = new TextBlock { Text = QuickActions.KeyName(keys), Foreground = White };
        var box = new Border
        {
            Child = text,
            Focusable = true,
            FocusVisualStyle = null,
            Background = Faint,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            MinWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 4, 0, 4),
        };
        box.MouseLeftButtonUp += (_, _) =>
        {
            text.Text = L.T(mouse ? "Recording... press keys or a mouse side button" : "Recording... press the keys");
            box.BorderBrush = OnColor;
            Keyboard.Focus(box);
        };
        // However recording ends, the box goes back to showing the keys in use.
        box.LostKeyboardFocus += (_, _) =>
        {
            text.Text = QuickActions.KeyName(keys);
            box.BorderBrush = Line;
        };
        void Done(byte last)
        {
            var held = new[] { (ModifierKeys.Control, Native.VK_CONTROL), (ModifierKeys.Shift, Native.VK_SHIFT), (ModifierKeys.Alt, Native.VK_MENU) };
            keys = [.. held.Where(m => Keyboard.Modifiers.HasFlag(m.Item1)).Select(m => m.Item2), last];
            set(keys);
            Keyboard.ClearFocus();
        }
        box.PreviewKeyDown += (_, e) =>
        {
            // Handled, so Tab, Enter or Alt do only this and nothing else in the window.
            e.Handled = true;
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.Escape) Keyboard.ClearFocus();
            // A modifier alone waits for the key it goes with.
            else if (k is not (Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
                     && KeyInterop.VirtualKeyFromKey(k) is > 0 and < 256 and var vk)
                Done((byte)vk);
        };
        if (mouse)
            box.PreviewMouseDown += (_, e) =>
            {
                if (!box.IsKeyboardFocused || e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2)) return;
                e.Handled = true;
                // VK_XBUTTON1 is the back button, VK_XBUTTON2 the forward one.
                Done((byte)(e.ChangedButton == MouseButton.XButton1 ? 5 : 6));
            };
        return box;
    }
    #endregion

    /// <summary>The Start menu's programs (for everyone and for this user) and the Store's apps, one of each name.</summary>
    static List<AppEntry> AllApps() =>
        new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs }
            .SelectMany(f => Directory.EnumerateFiles(Environment.GetFolderPath(f), "*.lnk", new EnumerationOptions { RecurseSubdirectories = true }))
            .Select(lnk => new AppEntry(Path.GetFileNameWithoutExtension(lnk), lnk))
            .Concat(Catalog.StoreApps())
            .DistinctBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
