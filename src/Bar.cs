/*
 * Builds and runs one borderless, topmost, non-activating glass bar per monitor that slides in
 * from a screen edge with app tiles, media controls and module buttons. Build creates the whole
 * visual tree and keeps references to its live parts in fields. The refresh methods (ShowMedia,
 * ShowPosition, ShowStats, ShowTimerText, ShowBattery) write into those fields and do nothing
 * while a module's field is null. SlideIn and SlideOut set IsOpen and run the animation named in
 * preferences; the window is moved by animating the Progress dependency property, and each change
 * of it becomes a SetWindowPos call. Most module buttons refill the one shared actions panel, and
 * Present then shows that panel inline or as a popup bubble beside the pinned or hovered button. A
 * 300 ms timer refreshes live readings only while the bar is open, and a click lock decides
 * whether hovering may replace a panel that a click pinned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

partial class Bar : Window
{
    /// <summary>
    /// Progress runs from 0 (off screen) to 1 (resting place). The change callback calls Place, so
    /// any animation of this property moves the real window. The default 0 keeps a new bar off
    /// screen until an animation or Opened raises it.
    /// </summary>
    static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        "Progress", typeof(double), typeof(Bar),
        new PropertyMetadata(0.0, (d, _) => ((Bar)d).Place()));

    /// <summary>
    /// Shared brushes: OnColor marks active, selected or pinned states, Faint fills the empty
    /// cover, and Line draws separators and the dashed drop outline.
    /// </summary>
    internal static readonly Brush White = Brushes.White;
    internal static readonly Brush OnColor = new SolidColorBrush(Color.FromRgb(120, 200, 255));
    internal static readonly Brush Faint = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    internal static readonly Brush Line = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255));

    /// <summary>
    /// Each pair holds a module key and a short description; Build tests the same keys through
    /// Prefs.Shows to decide which sections and buttons it creates.
    /// </summary>
    public static readonly (string, string)[] Modules =
    {
        ("Windows", "Open apps per monitor"),
        ("Media", "Music controls"),
        ("Volume", "Speakers and volume"),
        ("Mic", "Microphone"),
        ("Mixer", "Volume per app"),
        ("Mouse", "Mouse speed"),
        ("AdBlock", "Ad block"),
        ("NetBlock", "Block a program's internet"),
        ("Timer", "Countdown timer"),
        ("Stats", "PC stats (CPU, graphics card, memory, internet)"),
        ("Nvidia", "NVIDIA clip and screenshot"),
        ("Share", "Share a file (temp.sh)"),
        ("Battery", "Wireless battery (headset, keyboard, mouse)"),
    };

    /// <summary>
    /// The monitor this bar belongs to; all placement uses its Bounds and WorkingArea, which are in
    /// device pixels.
    /// </summary>
    public readonly System.Windows.Forms.Screen Screen;
    /// <summary>
    /// True from SlideIn until SlideOut. Gone, Present, Relist, ChangeNet and ReadBattery check it,
    /// so callbacks that arrive after the bar started closing change nothing on screen.
    /// </summary>
    public bool IsOpen;
    /// <summary>
    /// Stays IntPtr.Zero until SourceInitialized runs, so Place returns early for any call made
    /// before the window is first shown.
    /// </summary>
    public IntPtr Handle { get; private set; }
    /// <summary>
    /// row holds the tiles and buttons in Build order, with app tiles first, which the drag code
    /// relies on; actions is the single panel that every quick-action view clears and refills.
    /// </summary>
    StackPanel row, actions;
    System.Windows.Controls.Slider volume;
    Rectangle starsLayer, twinkleLayer;
    Border panel, cover;
    TextBlock title, artist, playIcon, shuffleIcon, repeatIcon;
    ScaleTransform panelScale;
    readonly TranslateTransform actionsShift = new();
    /// <summary>
    /// Gradient stops animated by Wipe and Iris; Build makes new stops and masks each time it runs.
    /// </summary>
    GradientStop wipeA, wipeB, irisA, irisB;
    LinearGradientBrush wipeMask;
    RadialGradientBrush irisMask;
    Brush glass;
    /// <summary>
    /// Vertical layout for the left or right edge, copied from Prefs.Side in Build and read by
    /// every builder for orientation and sizes.
    /// </summary>
    bool side;
    Popup coverPop;
    Border coverBig;
    /// <summary>
    /// Until this time, hovering another button may not replace the panel a click pinned; the
    /// default value counts as unlocked because any current time is later.
    /// </summary>
    DateTime lockedUntil;
    TextBlock lockedIcon;
    DispatcherTimer unlockTimer;
    Popup bubble;
    Border bubbleFrame;
    ScaleTransform bubbleScale;
    /// <summary>
    /// The button the bubble popup is placed against; each handler sets it just before it fills the
    /// actions panel.
    /// </summary>
    FrameworkElement anchor;
    /// <summary>
    /// Replay length being applied by Pick; nonzero means a change is running, so no other pick
    /// starts and the list marks this length. Static, so shared by all bars.
    /// </summary>
    static int nvPicked;
    /// <summary>
    /// Static so every monitor's bar shows the same update state; updatePercent -1 means no
    /// download is running.
    /// </summary>
    static string updateNote;
    static int updatePercent = -1;
    /// <summary>
    /// First element of the update panel; UpdatePanelShown checks whether it is still inside
    /// actions to learn whether that panel is on screen.
    /// </summary>
    UIElement updateMarker;
    /// <summary>
    /// netBusy is true while a NetBlock script runs; netBlocked and netApps cache reads until
    /// WatchOpen or ChangeNet clears them.
    /// </summary>
    bool netBusy;
    HashSet<string> netBlocked;
    List<(string Name, string Path, ImageSource Icon)> netApps;
    System.Windows.Controls.Slider seek;
    TextBlock seekAt, seekLen; FrameworkElement seekRow;
    TextBlock timerIcon, timerText;
    UIElement timerMarker;
    Action timerTick;
    TextBlock statsRam, statsCpu, statsGpu, statsNet;
    /// <summary>
    /// Byte counters and Stopwatch timestamp of the previous stats sample; lastAt 0 means there is
    /// no previous sample yet.
    /// </summary>
    long lastDown, lastUp, lastAt;
    StackPanel batteryCol;
    DispatcherTimer openTick;
    /// <summary>
    /// Upload state is static, so only one upload runs at a time across all bars.
    /// </summary>
    static CancellationTokenSource shareStop;
    static string shareNote;
    static int shareNoteCount;
    /// <summary>
    /// The bar whose share popup is open; progress and notes repaint only that bar.
    /// </summary>
    static Bar shareShown;
    static int sharePercent = -1;
    Popup sharePop;
    Border shareIcon;

    /// <summary>
    /// Creates the window hidden; it first appears through SlideIn, which shows it and starts the
    /// open animation.
    /// </summary>
    public Bar(System.Windows.Forms.Screen s)
    {
        Screen = s;
        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle None; with the transparent
        // background only the rounded glass panel shows.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Left and Top place the window at the bottom of the monitor, out of view; once the handle
        // exists, Place moves it in device pixels instead.
        Left = s.Bounds.Left;
        Top = s.Bounds.Bottom;
        // Build must run before ShowMedia, which writes into the title and cover fields that Build
        // creates.
        Content = Build();
        ShowMedia(Program.LastMedia);
        // The resting spot depends on the window size when aligned to the centre or end, and
        // SizeToContent changes the size whenever panels change, so every size change places the
        // window again.
        SizeChanged += (_, _) => Place();
        SourceInitialized += (_, _) =>
        {
            Handle = new WindowInteropHelper(this).Handle;
            // GWL_EXSTYLE gains WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW.
            // Clicking the bar then never takes focus from the app the user is working in, and the
            // bar stays out of Alt+Tab. This runs in SourceInitialized because the window handle
            // exists only from that point.
            Native.SetWindowLong(Handle, Native.GWL_EXSTYLE, Native.GetWindowLong(Handle, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            // Native.Blur is given the handle right after the style change, so it works on the
            // window as it will be shown.
            Native.Blur(Handle);
            // Adds Hook to the window's message chain so position messages reach it.
            HwndSource.FromHwnd(Handle).AddHook(Hook);
        };
    }

    /// <summary>
    /// Rebuilds the content after preferences change. Popups are closed first because they hold
    /// elements of the old tree. Build leaves the panel at opacity 0 with hidden row items, so an
    /// open bar calls Opened(0) to show the new content at once and restarts twinkling.
    /// </summary>
    public void Refresh()
    {
        CloseBubble();
        CloseCover();
        CloseShare();
        Content = Build();
        ShowMedia(Program.LastMedia);
        if (IsOpen)
        {
            Opened(0);
            Space.Twinkle(twinkleLayer, true);
        }
    }

    /// <summary>
    /// Changes only the opacity of the current glass brush; Recolor replaces the brush itself.
    /// </summary>
    public void SetTint(double t) => glass.Opacity = t;

    /// <summary>
    /// Builds a new glass brush from the current preferences. The bubble keeps at least 0.6 tint so
    /// its text stays readable over other windows. Stars are repainted with the same sizes Build
    /// passes to Space.Layers: 260 by 900 for a side bar, 1100 by 200 otherwise.
    /// </summary>
    public void Recolor()
    {
        panel.Background = glass = Prefs.Current.GlassBrush(Prefs.Current.Tint);
        if (bubbleFrame != null) bubbleFrame.Background = Prefs.Current.GlassBrush(Math.Max(Prefs.Current.Tint, 0.6));
        if (starsLayer != null)
            Space.Paint(starsLayer, twinkleLayer, Prefs.Current.Side ? 260 : 1100, Prefs.Current.Side ? 900 : 200);
    }

    public void PlaceNow() => Place();

    /// <summary>
    /// Runs when a closing animation completes. The IsOpen guard matters when SlideIn runs again
    /// before the close finishes: the stale Completed callback then returns without hiding the
    /// reopened bar.
    /// </summary>
    void Gone()
    {
        if (IsOpen) return;
        WatchOpen(false);
        CloseCover();
        CloseShare();
        if (Astronaut.Host == this) Astronaut.Off(false);
        Space.Twinkle(twinkleLayer, false);
        Hide();
        Program.Trim();
    }

    /// <summary>
    /// Does the same cleanup as Gone for a window that is closed rather than hidden, so its timer
    /// stops and its popups do not stay on screen.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        WatchOpen(false);
        CloseCover();
        CloseShare();
        if (Astronaut.Host == this) Astronaut.Off(false);
        Space.Twinkle(twinkleLayer, false);
    }

    // Off screen at progress 0, 24 px inside the working area at 1.
    public static System.Drawing.Point Spot(string edge, string align, System.Drawing.Rectangle wa, System.Drawing.Rectangle screen, int w, int h, double progress)
    {
        // Position along one axis for the chosen alignment. Example, centre with a working area
        // starting at 0 and 1920 wide, and a 600 wide bar: 0 + (1920 - 600) / 2 = 660.
        int Along(int start, int length, int size) => align switch
        {
            "Start" => start + 24,
            "End" => start + length - size - 24,
            _ => start + (length - size) / 2,
        };
        // x matters for the top and bottom edges and y for the left and right ones; each edge case
        // below uses only the one it needs.
        int x = Along(wa.Left, wa.Width, w), y = Along(wa.Top, wa.Height, h);
        (System.Drawing.Point outside, System.Drawing.Point inside) = edge switch
        {
            "Top" => (new System.Drawing.Point(x, screen.Top - h), new System.Drawing.Point(x, wa.Top + 24)),
            "Left" => (new System.Drawing.Point(screen.Left - w, y), new System.Drawing.Point(wa.Left + 24, y)),
            "Right" => (new System.Drawing.Point(screen.Right, y), new System.Drawing.Point(wa.Right - w - 24, y)),
            _ => (new System.Drawing.Point(x, screen.Bottom), new System.Drawing.Point(x, wa.Bottom - h - 24)),
        };
        // Linear blend between the two points. Example, bottom edge, screen bottom 1080, working
        // area bottom 1040, height 120: outside y is 1080, inside y is 1040 - 120 - 24 = 896, so
        // progress 0.5 gives 988. Progress above 1, as a spring ease produces, overshoots past the
        // resting place.
        return new System.Drawing.Point((int)(outside.X + (inside.X - outside.X) * progress),
                                        (int)(outside.Y + (inside.Y - outside.Y) * progress));
    }
    /// <summary>
    /// Reads the window's current rectangle in device pixels, the same units as Screen, so the spot
    /// matches the window's real size on this monitor.
    /// </summary>
    System.Drawing.Point SpotNow(double progress)
    {
        Native.GetWindowRect(Handle, out var box);
        return Spot(Prefs.Current.Edge, Prefs.Current.Align, Screen.WorkingArea, Screen.Bounds, box.Right - box.Left, box.Bottom - box.Top, progress);
    }
    void Place()
    {
        if (Handle == IntPtr.Zero) return;
        // Reads the animated value, so each animation frame of Progress lands here and moves the
        // window.
        System.Drawing.Point at = SpotNow((double)GetValue(ProgressProperty));
        // HWND_TOPMOST (-1) with SWP_NOACTIVATE and SWP_NOSIZE. It moves the
        // window in device pixels, keeps its size, keeps it above other windows and does not
        // activate it. Left and Top would be in DIPs, which is why they are not used here.
        Native.SetWindowPos(Handle, new IntPtr(-1), at.X, at.Y, 0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);
    }
    /// <summary>
    /// Centre the bar will rest at (progress 1) at its current size, wherever the animation is now.
    /// </summary>
    public System.Drawing.Point FinalCenter()
    {
        Native.GetWindowRect(Handle, out var box);
        System.Drawing.Point topLeft = SpotNow(1);
        return new System.Drawing.Point(topLeft.X + (box.Right - box.Left) / 2, topLeft.Y + (box.Bottom - box.Top) / 2);
    }
    // 1 is 96 dpi on this bar's monitor.
    double MonitorScale()
    {
        // Asks for the DPI of the monitor that contains the centre of this screen; on a nonzero
        // result it falls back to 1. Example: 144 dpi gives 1.5.
        if (Native.GetDpiForMonitor(Native.MonitorFromPoint(new System.Drawing.Point(Screen.Bounds.Left + Screen.Bounds.Width / 2, Screen.Bounds.Top + Screen.Bounds.Height / 2), 2), 0, out uint absolute, out _) != 0) return 1;
        return absolute / 96.0;
    }
    /// <summary>
    /// A second call while open does nothing. IsOpen is set first so any pending Gone from a close
    /// animation returns early. Show comes before Place because the handle Place needs exists only
    /// once the window has been shown.
    /// </summary>
    public void SlideIn()
    {
        if (IsOpen) return;
        IsOpen = true;
        // Clears any click lock left from the last time the bar was open, so hovering works at
        // once.
        Unlock();
        ShowHint();
        Audio.Forget();
        // Copies the current system volume into the slider before the bar appears, as it may have
        // changed while the bar was hidden.
        if (volume != null) volume.Value = Audio.Volume;
        WatchOpen(true);
        Space.Twinkle(twinkleLayer, true);
        if (!IsVisible) Show();
        Place();
        Animate(true);
        Astronaut.ShowFor(this);
    }

    /// <summary>
    /// Only starts the close animation; that animation's Completed callback, or Gone directly for
    /// Instant, hides the window. The bubble is closed first so it does not float alone while the
    /// bar leaves.
    /// </summary>
    public void SlideOut()
    {
        if (!IsOpen) return;
        IsOpen = false;
        CloseBubble();
        Animate(false);
    }

    #region animation
    /// <summary>
    /// Dispatches to the style named in preferences; any other name uses the plain spring slide.
    /// Instant does no animation at all: it opens with Opened(0) and closes straight through Gone.
    /// </summary>
    void Animate(bool open)
    {
        switch (Prefs.Current.Animation)
        {
            case "Instant":
                if (open) { Opened(0); return; }
                Gone();
                return;
            case "Bounce": Slide(open, true); return;
            case "Fade": Fade(open); return;
            case "Zoom": Zoom(open); return;
            case "Flip": Flip(open); return;
            case "WipeLtr":
            case "WipeRtl": Wipe(open); return;
            case "Iris": Iris(open); return;
            default: Slide(open, false); return;
        }
    }
    /// <summary>
    /// Scales a base duration by the speed preference, clamped to 0.25 to 4. Example: 480 ms at
    /// speed 2 gives 240 ms; speed 10 is clamped to 4 and gives 120 ms.
    /// </summary>
    static double Ms(double ms) => ms / Math.Clamp(Prefs.Current.Speed, 0.25, 4);
    static IEasingFunction Spring(double amount = 0.3) => new BackEase { Amplitude = amount, EasingMode = EasingMode.EaseOut };
    static IEasingFunction In() => new CubicEase { EasingMode = EasingMode.EaseIn };
    static IEasingFunction Out() => new CubicEase { EasingMode = EasingMode.EaseOut };
    /// <summary>
    /// With from left null, the animation starts at the property's current animated value, so
    /// reversing halfway through continues smoothly instead of jumping.
    /// </summary>
    static DoubleAnimation Anim(double to, double ms, IEasingFunction ease = null, Action done = null, double? from = null)
    {
        var d = new DoubleAnimation
        {
            To = to,
            From = from,
            Duration = TimeSpan.FromMilliseconds(Ms(ms)),
            EasingFunction = ease
        };
        if (done != null) d.Completed += (_, _) => done();
        return d;
    }
    /// <summary>
    /// Scale origin on the side of the panel that touches the screen edge, so shrinking and growing
    /// move toward that edge.
    /// </summary>
    Point EdgeOrigin => Prefs.Current.Edge switch
    {
        "Top" => new Point(0.5, 0),
        "Left" => new Point(0, 0.5),
        "Right" => new Point(1, 0.5),
        _ => new Point(0.5, 1),
    };
    /// <summary>
    /// Removes any mask a Wipe or Iris left on the panel, so other styles do not open behind a
    /// half-hidden mask.
    /// </summary>
    void Reset(Point origin)
    {
        panel.OpacityMask = null;
        panel.RenderTransformOrigin = origin;
    }
    /// <summary>
    /// Sets Progress to 1 at once for styles that appear in place instead of sliding.
    /// </summary>
    void Jump() => BeginAnimation(ProgressProperty, Anim(1, 0));
    void FadeTo(double to, double ms, Action done = null, double? from = null) =>
        panel.BeginAnimation(OpacityProperty, Anim(to, ms, null, done, from));
    void Scale(double x, double y, double ms, IEasingFunction ease = null, double? fromX = null, double? fromY = null)
    {
        panelScale.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(x, ms, ease, null, fromX));
        panelScale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(y, ms, ease, null, fromY));
    }
    /// <summary>
    /// Brings every animated value to its final open state over ms, where 0 means at once. Row
    /// items are included because Build starts them hidden and shifted.
    /// </summary>
    void Opened(double ms)
    {
        Reset(EdgeOrigin);
        BeginAnimation(ProgressProperty, Anim(1, ms));
        FadeTo(1, ms);
        Scale(1, 1, ms);
        // Only the axis is needed here, since each item animates to offset 0 from wherever it is.
        DependencyProperty axis = PopFrom().Item1;
        foreach (UIElement s in row.Children)
        {
            s.BeginAnimation(OpacityProperty, Anim(1, ms));
            Shift(s)?.BeginAnimation(axis, Anim(0, ms));
        }
    }
    /// <summary>
    /// Durations: opening with bounce 800 ms, plain opening 480 ms, closing 200 ms, before speed
    /// scaling. Closing ends through the Progress animation's Completed callback, which calls Gone.
    /// </summary>
    void Slide(bool open, bool bounce)
    {
        Reset(EdgeOrigin);
        double ms = open ? bounce ? 800 : 480 : 200;
        // Closing eases in so the bar speeds up as it leaves; opening uses a bounce or a spring
        // overshoot.
        IEasingFunction ease = !open ? In()
            : bounce ? new BounceEase { Bounces = 2, Bounciness = 2.5, EasingMode = EasingMode.EaseOut }
            : Spring();
        BeginAnimation(ProgressProperty, Anim(open ? 1 : 0, ms, ease, open ? null : new Action(Gone)));
        FadeTo(open ? 1 : 0, open ? 240 : 180);
        double scale = open ? 1 : 0.94;
        Scale(scale, scale, open ? 480 : 200, open ? Spring() : In());
        if (open) PopIn();
    }
    /// <summary>
    /// Opening jumps to the resting place at full scale and fades in; closing fades out for 220 ms
    /// and then calls Gone.
    /// </summary>
    void Fade(bool open)
    {
        Reset(EdgeOrigin);
        if (open)
        {
            Jump();
            Scale(1, 1, 0);
        }
        FadeTo(open ? 1 : 0, open ? 350 : 220, open ? null : new Action(Gone));
        if (open) PopIn();
    }
    /// <summary>
    /// Scales around the panel's centre. Opening starts explicitly at scale 0.55 and opacity 0 so
    /// the effect plays fully even when the previous state was different.
    /// </summary>
    void Zoom(bool open)
    {
        Reset(new Point(0.5, 0.5));
        if (open) Jump();
        double to = open ? 1 : 0.8;
        double? from = open ? 0.55 : null;
        Scale(to, to, open ? 500 : 200, open ? Spring(0.5) : In(), from, from);
        FadeTo(open ? 1 : 0, open ? 220 : 200, open ? null : new Action(Gone), open ? 0.0 : null);
        if (open) PopIn();
    }
    /// <summary>
    /// Folds the panel along the axis that crosses the edge: width for a side bar, height for a top
    /// or bottom bar. Opening grows that axis from 0 while the other stays at 1.
    /// </summary>
    void Flip(bool open)
    {
        Reset(EdgeOrigin);
        bool sideways = Prefs.Current.Side;
        if (open)
        {
            Jump();
            FadeTo(1, 120, null, 0);
        }
        double ms = open ? 520 : 220;
        IEasingFunction ease = open ? Spring(0.45) : In();
        double? from = open ? 0.0 : null;
        if (sideways) Scale(open ? 1 : 0, 1, ms, ease, from, 1);
        else Scale(1, open ? 1 : 0, ms, ease, 1, from);
        // Closing ends with Gone from the fade, not from the scale, because the scale animation
        // gets no Completed callback.
        if (!open) FadeTo(0, 220, Gone);
        if (open) PopIn();
    }
    /// <summary>
    /// The mask is opaque behind stop A and clear beyond stop B. Opening moves A from -0.15 to 1
    /// and B from 0 to 1.15, so the visible part grows along the gradient until the whole panel
    /// shows. Closing moves them back to -0.15 and 0, hiding it, and B's completion calls Gone.
    /// </summary>
    void Wipe(bool open)
    {
        if (open)
        {
            // The start and end points set the sweep direction, so WipeRtl reveals from the right.
            bool rtl = Prefs.Current.Animation == "WipeRtl";
            wipeMask.StartPoint = new Point(rtl ? 1 : 0, 0.5);
            wipeMask.EndPoint = new Point(rtl ? 0 : 1, 0.5);
            Reset(EdgeOrigin);
            panel.OpacityMask = wipeMask;
            Jump();
            FadeTo(1, 0);
            Scale(1, 1, 0);
            PopIn();
        }
        double ms = open ? 520 : 260;
        wipeA.BeginAnimation(GradientStop.OffsetProperty,
            Anim(open ? 1 : -0.15, ms, open ? Out() : In(), null, open ? -0.15 : null));
        wipeB.BeginAnimation(GradientStop.OffsetProperty,
            Anim(open ? 1.15 : 0, ms, open ? Out() : In(), open ? null : new Action(Gone), open ? 0.0 : null));
    }
    /// <summary>
    /// The same stop movement as Wipe on a radial mask, so the panel shows from the centre outward.
    /// Stops end at 1 and 1.1 so the soft edge passes fully beyond the gradient.
    /// </summary>
    void Iris(bool open)
    {
        if (open)
        {
            Reset(EdgeOrigin);
            panel.OpacityMask = irisMask;
            Jump();
            FadeTo(1, 0);
            Scale(1, 1, 0);
            PopIn();
        }
        double ms = open ? 560 : 280;
        irisA.BeginAnimation(GradientStop.OffsetProperty,
            Anim(open ? 1 : -0.1, ms, open ? Out() : In(), null, open ? -0.1 : null));
        irisB.BeginAnimation(GradientStop.OffsetProperty,
            Anim(open ? 1.1 : 0, ms, open ? Out() : In(), open ? null : new Action(Gone), open ? 0.0 : null));
    }
    /// <summary>
    /// Plays the staggered entrance of the row items. Existing animations are removed first so each
    /// item falls back to its base state from Build (hidden and shifted) before the delayed
    /// animations start.
    /// </summary>
    void PopIn()
    {
        (DependencyProperty axis, double from) = PopFrom();
        int i = 0;
        foreach (UIElement s in row.Children)
        {
            s.BeginAnimation(OpacityProperty, null);
            TranslateTransform shift = Shift(s);
            shift?.BeginAnimation(axis, null);
            // Each item starts 35 ms after the one before it. Example: the first item waits 70 ms
            // and the fourth waits 175 ms, both divided by the speed factor.
            TimeSpan delay = TimeSpan.FromMilliseconds(Ms(70 + 35 * i++));
            s.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Ms(260))) { BeginTime = delay });
            if (shift != null)
                shift.BeginAnimation(axis, new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(Ms(480)))
                {
                    BeginTime = delay,
                    EasingFunction = Spring(0.55)
                });
        }
    }
    /// <summary>
    /// Axis and starting offset of the entrance, 18 units from the screen edge side, so items move
    /// inward toward their places.
    /// </summary>
    static (DependencyProperty, double) PopFrom() => Prefs.Current.Edge switch
    {
        "Top" => (TranslateTransform.YProperty, -18),
        "Left" => (TranslateTransform.XProperty, -18),
        "Right" => (TranslateTransform.XProperty, 18),
        _ => (TranslateTransform.YProperty, 18),
    };
    #endregion

    #region building
    /// <summary>
    /// Creates the entire content. Every module field is cleared first, so the refresh methods stay
    /// idle for modules hidden by preferences. All row items start hidden and offset, and the panel
    /// starts at opacity 0; SlideIn's animation or Opened reveals them.
    /// </summary>
    UIElement Build()
    {
        Prefs p = Prefs.Current;
        side = p.Side;
        title = null;
        seek = null;
        timerText = null;
        statsRam = null;
        batteryCol = null;
        // Resetting lastAt makes the next ShowStats take a fresh sample instead of computing
        // speeds against counters from an older build.
        lastAt = 0;
        row = new StackPanel
        {
            Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
            Margin = side ? new Thickness(10, 12, 10, 12) : new Thickness(12, 12, 12, 0)
        };
        foreach (AppEntry app in p.Apps) row.Children.Add(AppTile(app));
        // The separator appears only when at least one app tile exists.
        if (p.Apps.Count > 0) row.Children.Add(Separator());
        if (p.Shows("Media"))
        {
            row.Children.Add(MediaPanel());
            row.Children.Add(Separator());
        }
        // The volume slider exists only when the Volume module is on; its width is 150 on a side
        // bar and 90 otherwise.
        volume = p.Shows("Volume") ? VolumeSlider(side ? 150 : 90, Audio.Volume, v => Audio.Volume = v) : null;
        UIElement speakers = p.Shows("Volume") ? Tip(AudioButton("\uE767", false), "Speakers: pick where sound plays") : null;
        var buttons = new List<UIElement>();
        if (p.Shows("Windows"))
        {
            // One button per monitor in the list OpenWindows.Screens returns; with only one
            // monitor, the tooltip does not number it.
            int count = OpenWindows.Screens().Length;
            for (int i = 0; i < count; i++)
                buttons.Add(Tip(MonitorButton(i, count), count > 1 ? L.F("Monitor {0}: its open apps", i + 1) : L.T("Open apps")));
        }
        if (speakers != null) buttons.Add(speakers);
        if (p.Shows("Mic")) buttons.Add(Tip(AudioButton("\uE720", true), "Microphone: pick which one to use"));
        if (p.Shows("Mixer")) buttons.Add(Tip(MixerButton(), "Volume per app"));
        if (p.Shows("Mouse")) buttons.Add(Tip(MouseButton(), "Mouse speed"));
        if (p.Shows("AdBlock")) buttons.Add(Tip(AdBlockButton(), "Ad block for the whole PC"));
        if (p.Shows("NetBlock")) buttons.Add(Tip(NetBlockButton(), "Block a program's internet"));
        if (p.Shows("Nvidia") && Nvidia.Installed) buttons.Add(Tip(NvidiaButton(), "NVIDIA: save the last minutes, screenshot"));
        if (p.Shows("Timer")) buttons.Add(Tip(TimerButton(), "Countdown timer"));
        if (p.Shows("Share")) buttons.Add(Tip(ShareButton(), "Share a file: upload it and get a link"));
        buttons.Add(Tip(Hover(Sym("\uE713"), Program.ShowSettings), "Settings"));
        // A side bar wraps the buttons in a WrapPanel up to 216 wide and puts the volume slider
        // below them.
        if (side)
        {
            var wrap = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 216,
                RenderTransform = new TranslateTransform()
            };
            foreach (UIElement b in buttons) wrap.Children.Add(b);
            row.Children.Add(wrap);
            if (volume != null)
            {
                volume.HorizontalAlignment = HorizontalAlignment.Center;
                row.Children.Add(volume);
            }
        }
        else
        {
            // In a horizontal bar, the volume slider sits right after the speakers button; both
            // exist only when the Volume module is on.
            foreach (UIElement b in buttons)
            {
                row.Children.Add(b);
                if (b == speakers) row.Children.Add(volume);
            }
        }
        if (p.Shows("Stats")) row.Children.Add(StatsPanel());
        if (p.Shows("Battery")) row.Children.Add(BatteryPanel());
        if (Program.UpdateReady != null) row.Children.Add(Tip(UpdateButton(), "A new GlassDock is ready: hover to update"));
        (DependencyProperty axis, double from) = PopFrom();
        // Hides every item and moves it toward the edge so PopIn or Opened can animate it into
        // place.
        foreach (UIElement e in row.Children)
        {
            e.Opacity = 0;
            Shift(e)?.SetValue(axis, from);
        }
        // A side bar scrolls its row without a visible bar, capped to the working-area height in
        // DIPs minus 80. Example: 1040 px at scale 1.5 gives 693.3 - 80 = 613.3.
        FrameworkElement strip = side
            ? new ScrollViewer
            {
                Content = row,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                MaxHeight = Screen.WorkingArea.Height / MonitorScale() - 80
            }
            : row;
        actions = new StackPanel
        {
            Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = actionsShift
        };
        var content = new StackPanel { Orientation = side ? Orientation.Horizontal : Orientation.Vertical };
        // With "Above", actions live in a popup bubble beside the pinned or hovered button.
        // Otherwise they sit inline next to the strip, and bubble is set to null so Present takes
        // the inline path.
        if (p.QuickPlace == "Above")
        {
            content.Children.Add(strip);
            MakeBubble(p);
        }
        else
        {
            bubble = null;
            var actionsHost = new ScrollViewer
            {
                Content = actions,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
            };
            if (side)
            {
                actionsHost.Width = 180;
                actionsHost.Margin = new Thickness(0, 12, 0, 12);
                actionsHost.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // The side column may not grow taller than the row beside it.
                actionsHost.SetBinding(FrameworkElement.MaxHeightProperty, new Binding("ActualHeight") { Source = row });
            }
            else
            {
                actionsHost.Height = 36;
                actionsHost.Margin = new Thickness(12, 2, 12, 6);
                actionsHost.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // The mouse wheel scrolls the one-line actions strip sideways. Example: one notch
                // with Delta 120 moves it 60 units left.
                actionsHost.PreviewMouseWheel += (_, e) =>
                {
                    actionsHost.ScrollToHorizontalOffset(actionsHost.HorizontalOffset - e.Delta / 2.0);
                    e.Handled = true;
                };
                // The actions strip is exactly as wide as the row above it.
                actionsHost.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = row });
            }
            // Moving into the actions area drops the click lock, so later hovers can change the
            // panel again.
            actionsHost.MouseEnter += (_, _) => Unlock();
            // On the right edge, actions come first so they sit on the inner side, away from the
            // screen edge.
            foreach (UIElement part in p.Edge == "Right" ? new UIElement[] { actionsHost, strip } : new UIElement[] { strip, actionsHost })
                content.Children.Add(part);
        }
        glass = p.GlassBrush(p.Tint);
        // Each mask has an opaque stop and a clear stop placed just below 0 and at 0, so a panel
        // under either mask starts fully hidden until Wipe or Iris moves the stops.
        wipeA = new GradientStop(Colors.Black, -0.15);
        wipeB = new GradientStop(Colors.Transparent, 0);
        wipeMask = new LinearGradientBrush(new GradientStopCollection { wipeA, wipeB });
        irisA = new GradientStop(Colors.Black, -0.1);
        irisB = new GradientStop(Colors.Transparent, 0);
        irisMask = new RadialGradientBrush(new GradientStopCollection { irisA, irisB }) { RadiusX = 0.75, RadiusY = 0.75 };
        panelScale = new ScaleTransform(0.94, 0.94);
        // The panel starts at opacity 0 and 0.94 scale; the open animations bring it to 1.
        // LayoutTransform applies the zoom preference to layout as well, so the window size
        // follows it.
        panel = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
            Background = glass,
            Opacity = 0,
            RenderTransformOrigin = EdgeOrigin,
            RenderTransform = panelScale,
            LayoutTransform = new ScaleTransform(p.Zoom, p.Zoom),
            FlowDirection = L.Flow
        };
        var layers = new Grid();
        (starsLayer, twinkleLayer) = Space.Layers(15, side ? 260 : 1100, side ? 900 : 200) ?? (null, null);
        if (starsLayer != null)
        {
            layers.Children.Add(starsLayer);
            layers.Children.Add(twinkleLayer);
        }
        layers.Children.Add(content);
        panel.Child = layers;
        // Fills actions with the hint now, because Build has just replaced the actions panel.
        ShowHint();
        return panel;
    }

    /// <summary>
    /// Tile for a pinned app. An app without its own quick controls opens on click. An app with
    /// controls pins its panel on click and opens on double click. Hover peeks at the controls and
    /// right click offers removal.
    /// </summary>
    UIElement AppTile(AppEntry a)
    {
        var stack = new StackPanel { Width = 70 };
        var name = new TextBlock
        {
            Text = a.Name,
            Foreground = White,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        stack.Children.Add(new Image { Source = Catalog.IconFor(a.Path), Width = 40, Height = 40, Margin = new Thickness(0, 4, 0, 6) });
        stack.Children.Add(name);
        bool hasControls = QuickActions.HasOwnControls(a);
        // t is declared first because the click lambda given to Hover refers to the border that
        // Hover itself returns.
        Border t = null;
        void ShowControls() => ShowActions(() => QuickActions.For(a), a.Name);
        t = Hover(stack, () =>
        {
            if (!hasControls)
            {
                Program.Open(a.Path, "", a.Name);
                return;
            }
            anchor = t;
            ShowControls();
            Lock(name);
        });
        t.MouseLeftButtonDown += (_, e) =>
        {
            if (hasControls && e.ClickCount == 2) Program.Open(a.Path, "", a.Name);
        };
        // Tag holds the entry so the drag code can read the new order back from the row.
        t.Tag = a;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = t;
            ShowControls();
        });
        t.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            Unlock();
            anchor = t;
            // The empty text is empty, and ShowActions always gets one item here, so the remove
            // entry shows.
            ShowActions(() => new[] { new QuickAction(L.F("Remove {0}", a.Name), () => Program.Remove(a), false, null) }, "");
        };
        Draggable(t);
        return t;
    }

    double Along(Point p) => side ? p.Y : p.X;

    // Dragging an app tile along the row reorders the apps.
    void Draggable(Border t)
    {
        Point? down = null;
        bool dragging = false;
        t.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Positions are taken relative to the row, so they stay comparable while the tile
            // itself moves inside it.
            down = e.GetPosition(row);
            dragging = false;
        };
        t.PreviewMouseMove += (_, e) =>
        {
            if (down is not Point start || e.LeftButton != MouseButtonState.Pressed) return;
            double at = Along(e.GetPosition(row));
            if (!dragging)
            {
                if (Math.Abs(at - Along(start)) < 8) return;
                dragging = true;
                // Capture keeps move and release events coming to this tile even when the pointer
                // leaves it.
                t.CaptureMouse();
                t.Child.Opacity = 0.6;
                Jiggle(true);
            }
            int i = row.Children.IndexOf(t);
            int apps = Prefs.Current.Apps.Count;
            // Swaps are limited to the first Apps.Count items, so a tile never moves past the app
            // tiles into the separator or buttons.
            if (i > 0 && at < Mid(row.Children[i - 1]))
                MoveNeighbour(i - 1, i);
            else if (i < apps - 1 && at > Mid(row.Children[i + 1]))
                MoveNeighbour(i + 1, i);
        };
        t.PreviewMouseLeftButtonUp += (_, e) =>
        {
            down = null;
            if (!dragging) return;
            dragging = false;
            // Marking the preview release as handled keeps Hover's button-up handler from treating
            // the end of a drag as a click.
            e.Handled = true;
            t.ReleaseMouseCapture();
            t.Child.Opacity = 1;
            Jiggle(false);
            // Reads each tile's AppEntry from Tag in the order now shown and passes the list with
            // this bar to Program.Reorder.
            Program.Reorder(row.Children.OfType<FrameworkElement>()
                .Take(Prefs.Current.Apps.Count)
                .Select(c => (AppEntry)c.Tag)
                .ToList(), this);
        };
    }

    /// <summary>
    /// Rocks every app tile between -2.5 and 2.5 degrees while a drag runs. Each tile starts up to
    /// 120 ms later at random, so they do not swing in step; passing null removes the rotation
    /// animation.
    /// </summary>
    void Jiggle(bool on)
    {
        var random = new Random();
        foreach (Border b in row.Children.OfType<Border>().Take(Prefs.Current.Apps.Count))
        {
            // Relies on the TransformGroup Hover builds, which holds a RotateTransform.
            RotateTransform turn = ((TransformGroup)b.RenderTransform).Children.OfType<RotateTransform>().First();
            turn.BeginAnimation(RotateTransform.AngleProperty, on
                ? new DoubleAnimation(-2.5, 2.5, TimeSpan.FromMilliseconds(120))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(random.Next(120))
                }
                : null);
        }
    }

    /// <summary>
    /// Centre of an item, in row coordinates, along the row's axis.
    /// </summary>
    double Mid(UIElement e)
    {
        var f = (FrameworkElement)e;
        return Along(f.TranslatePoint(new Point(f.ActualWidth / 2, f.ActualHeight / 2), row));
    }

    /// <summary>
    /// Moves the neighbour into the dragged tile's slot, which leaves the dragged tile at the
    /// neighbour's old index.
    /// </summary>
    void MoveNeighbour(int from, int to)
    {
        UIElement moved = row.Children[from];
        row.Children.RemoveAt(from);
        row.Children.Insert(to, moved);
    }
    #endregion

    #region media
    /// <summary>
    /// Cover, title, artist, five playback buttons and the seek line; the fields set here are what
    /// ShowMedia and ShowPosition update.
    /// </summary>
    UIElement MediaPanel()
    {
        cover = new Border
        {
            Width = side ? 72 : 46,
            Height = side ? 72 : 46,
            CornerRadius = new CornerRadius(8),
            Margin = side ? new Thickness(0, 4, 0, 8) : new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        cover.Cursor = Cursors.Hand;
        cover.ToolTip = L.T("Click to see it big");
        cover.MouseLeftButtonUp += (_, _) => ToggleCover();
        TextAlignment align = side ? TextAlignment.Center : TextAlignment.Left;
        title = new TextBlock
        {
            Foreground = White,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = align
        };
        artist = new TextBlock
        {
            Foreground = White,
            Opacity = 0.6,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = align
        };
        shuffleIcon = Sym("\uE8B1");
        playIcon = Sym("\uE768");
        repeatIcon = Sym("\uE8EE");
        // The buttons keep left-to-right order even in right-to-left languages, so previous stays
        // on the left.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = side ? new Thickness(0) : new Thickness(-6, 0, 0, 0),
            HorizontalAlignment = side ? HorizontalAlignment.Center : HorizontalAlignment.Left
        };
        buttons.Children.Add(Tip(Hover(shuffleIcon, () => Program.RunMedia(Media.ToggleShuffle)), "Shuffle"));
        buttons.Children.Add(Tip(Hover(Sym("\uE892"), () => Program.RunMedia(Media.Previous)), "Previous"));
        buttons.Children.Add(Tip(Hover(playIcon, () => Program.RunMedia(Media.PlayPause)), "Play / pause"));
        buttons.Children.Add(Tip(Hover(Sym("\uE893"), () => Program.RunMedia(Media.Next)), "Next"));
        buttons.Children.Add(Tip(Hover(repeatIcon, () => Program.RunMedia(Media.CycleRepeat)), "Repeat"));
        var info = new StackPanel { Width = 185, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(title);
        info.Children.Add(artist);
        info.Children.Add(buttons);
        info.Children.Add(SongSlider());
        var media = new StackPanel
        {
            Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform()
        };
        media.Children.Add(cover);
        media.Children.Add(info);
        return media;
    }

    /// <summary>
    /// Opens or closes a 280-unit copy of the cover art in a popup. It does nothing while the small
    /// cover shows no image.
    /// </summary>
    void ToggleCover()
    {
        if (coverPop?.IsOpen == true)
        {
            CloseCover();
            return;
        }
        if (cover?.Background is not ImageBrush art) return;
        var grow = new ScaleTransform(0.25, 0.25);
        coverBig = new Border
        {
            Width = 280,
            Height = 280,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            Background = new ImageBrush(art.ImageSource) { Stretch = Stretch.UniformToFill },
            RenderTransformOrigin = EdgeOrigin,
            RenderTransform = grow,
            Cursor = Cursors.Hand
        };
        coverBig.MouseLeftButtonUp += (_, _) => CloseCover();
        // The popup is created once and reused; NoFocus keeps it from taking focus, without blur.
        if (coverPop == null)
        {
            coverPop = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = PlaceBubble
            };
            NoFocus(coverPop, false);
        }
        coverPop.Child = new Decorator { Child = coverBig };
        // The placement rectangle spans the whole panel across the bar and only the cover along
        // it. PlaceBubble centres the popup on that rectangle along the bar and puts it beyond the
        // panel's inner side, so the big cover lines up with the small one.
        Rect spot = cover.TransformToVisual(panel).TransformBounds(new Rect(cover.RenderSize));
        coverPop.PlacementTarget = panel;
        coverPop.PlacementRectangle = side
            ? new Rect(0, spot.Y, panel.ActualWidth, spot.Height)
            : new Rect(spot.X, 0, spot.Width, panel.ActualHeight);
        coverPop.IsOpen = true;
        coverBig.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Ms(160))));
        // The big cover springs from a quarter size to full size from the edge-side origin while
        // it fades in.
        var pop = new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(Ms(420))) { EasingFunction = Spring(0.5) };
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    public void CloseCover()
    {
        if (coverPop != null) coverPop.IsOpen = false;
    }

    // Opens a bar on the primary screen with the given edge and language and checks that the
    // big cover lands centred on the small one, on the inner side of the bar.
    internal static bool CoverSpotOk(string edge, string language)
    {
        (string Edge, string Language) saved = (Prefs.Current.Edge, Prefs.Current.Language);
        Prefs.Current.Edge = edge;
        Prefs.Current.Language = language;
        var bar = new Bar(System.Windows.Forms.Screen.PrimaryScreen);
        // Runs the dispatcher down to ContextIdle five times so layout, rendering and popup
        // placement finish before measuring.
        void Pump()
        {
            for (int i = 0; i < 5; i++)
                bar.Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
        }
        try
        {
            bar.Show();
            bar.Opened(0);
            Pump();
            // With the Media module hidden there is no cover to check, which counts as a pass.
            if (bar.cover == null) return true;
            // A 1 by 1 image gives the cover an ImageBrush, which ToggleCover needs before it
            // opens.
            bar.cover.Background = new ImageBrush(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4));
            bar.ToggleCover();
            Pump();
            if (PresentationSource.FromVisual(bar.coverBig) is not HwndSource pop) return false;
            Native.GetWindowRect(pop.Handle, out var big);
            Native.GetWindowRect(bar.Handle, out var strip);
            Point centre = bar.cover.PointToScreen(new Point(bar.cover.ActualWidth / 2, bar.cover.ActualHeight / 2));
            bool across = edge == "Left" || edge == "Right";
            // The centres must agree within 3 pixels along the bar.
            bool ok = Math.Abs(across
                ? (big.Top + big.Bottom) / 2.0 - centre.Y
                : (big.Left + big.Right) / 2.0 - centre.X) <= 3;
            // The big cover must also lie wholly on the screen-inner side of the bar's window.
            if (ok)
                ok = edge switch
                {
                    "Top" => big.Top >= strip.Bottom,
                    "Left" => big.Left >= strip.Right,
                    "Right" => big.Right <= strip.Left,
                    _ => big.Bottom <= strip.Top,
                };
            return ok;
        }
        finally
        {
            bar.CloseCover();
            bar.Close();
            (Prefs.Current.Edge, Prefs.Current.Language) = saved;
        }
    }

    /// <summary>
    /// Updates the media section from a playback state; it does nothing when the Media module is
    /// hidden and title is null.
    /// </summary>
    public void ShowMedia(Media.State s)
    {
        if (title == null) return;
        ShowPosition();
        // Only the nothing-playing state's title goes through L.T; real song titles are shown as
        // they are.
        title.Text = s == Media.Nothing ? L.T(s.Title) : s.Title;
        artist.Text = s.Artist;
        playIcon.Text = s.Playing ? "\uE769" : "\uE768";
        shuffleIcon.Foreground = s.Shuffle ? OnColor : White;
        shuffleIcon.Opacity = s.Shuffle ? 1 : 0.45;
        repeatIcon.Text = s.Repeat == global::Windows.Media.MediaPlaybackAutoRepeatMode.Track ? "\uE8ED" : "\uE8EE";
        repeatIcon.Foreground = s.Repeat == global::Windows.Media.MediaPlaybackAutoRepeatMode.None ? White : OnColor;
        repeatIcon.Opacity = s.Repeat == global::Windows.Media.MediaPlaybackAutoRepeatMode.None ? 0.45 : 1;
        // Without art, the faint fill and a placeholder symbol take the cover's place; an open big
        // cover follows the new art or closes when the art is gone.
        cover.Background = s.Cover == null ? Faint : new ImageBrush(s.Cover) { Stretch = Stretch.UniformToFill };
        if (coverPop?.IsOpen == true)
        {
            if (s.Cover != null)
                coverBig.Background = new ImageBrush(s.Cover) { Stretch = Stretch.UniformToFill };
            else
                CloseCover();
        }
        cover.Child = s.Cover != null ? null : Sym("\uE8D6");
    }

    /// <summary>
    /// Seek line with elapsed and total times; the slider's values are in seconds.
    /// </summary>
    UIElement SongSlider()
    {
        TextBlock Time() => new TextBlock
        {
            Foreground = White,
            Opacity = 0.6,
            FontSize = 10,
            Width = 34,
            VerticalAlignment = VerticalAlignment.Center
        };
        seekAt = Time();
        seekLen = Time();
        seekLen.TextAlignment = TextAlignment.Right;
        seek = new System.Windows.Controls.Slider
        {
            Minimum = 0,
            Maximum = 1,
            IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0)
        };
        seek.ValueChanged += (_, e) =>
        {
            // While the thumb is dragged, the elapsed label follows it; the seek itself happens
            // only on release.
            if (seek.IsMouseCaptureWithin) seekAt.Text = Media.Clock(TimeSpan.FromSeconds(e.NewValue));
        };
        // The preview event fires even though the slider handles the mouse itself, so the seek
        // runs at the position the user let go.
        seek.PreviewMouseLeftButtonUp += (_, _) =>
            Program.RunMedia(() => Media.Seek(TimeSpan.FromSeconds(seek.Value)));
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        line.Children.Add(At(seekAt, Dock.Left));
        line.Children.Add(At(seekLen, Dock.Right));
        line.Children.Add(seek);
        seekRow = line;
        return line;
    }

    // Leaves the thumb alone while it is being dragged.
    void ShowPosition()
    {
        if (seek == null || seek.IsMouseCaptureWithin) return;
        (TimeSpan at, TimeSpan length) = Media.Timeline();
        // Hidden, not collapsed, keeps the line's space, so the panel does not change size when a
        // stream has no length.
        seekRow.Visibility = length > TimeSpan.Zero ? Visibility.Visible : Visibility.Hidden;
        if (length <= TimeSpan.Zero) return;
        seek.Maximum = length.TotalSeconds;
        seek.Value = at.TotalSeconds;
        seekAt.Text = Media.Clock(at);
        seekLen.Text = Media.Clock(length);
    }
    #endregion

    #region audio and mouse
    /// <summary>
    /// One button serves both speakers and microphones. Devices is a function, so every showing and
    /// every refresh after a click reads the device list again.
    /// </summary>
    UIElement AudioButton(string glyph, bool input)
    {
        string empty = input ? "No microphones found" : "No speakers found";
        TextBlock icon = Sym(glyph);
        IEnumerable<QuickAction> Devices() =>
            Audio.List(input).Select(d => new QuickAction(d.Name, () => Program.SetAudio(d), d.IsDefault, null));
        Border b = null;
        b = Hover(icon, () =>
        {
            anchor = b;
            ShowActions(Devices, empty);
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowActions(Devices, empty);
        });
        return b;
    }

    // Hovering shows a panel only while no click has pinned another one.
    void Peek(Action show)
    {
        // Hover may show a panel only once the lock time is over.
        if (DateTime.Now >= lockedUntil) show();
    }

    /// <summary>
    /// Pins the panel a click opened. Its icon turns OnColor, and hover changes are blocked for 6
    /// seconds by both the time check and the timer that ends the lock.
    /// </summary>
    void Lock(TextBlock icon)
    {
        Unlock();
        lockedIcon = icon;
        icon.Foreground = OnColor;
        lockedUntil = DateTime.Now.AddSeconds(6);
        unlockTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Removing before adding keeps exactly one handler on the reused timer.
        unlockTimer.Tick -= OnUnlockTick;
        unlockTimer.Tick += OnUnlockTick;
        unlockTimer.Start();
    }

    void OnUnlockTick(object sender, EventArgs e) => Unlock();

    /// <summary>
    /// Clears the lock, stops the timer and returns the pinned icon to white.
    /// </summary>
    void Unlock()
    {
        lockedUntil = default;
        unlockTimer?.Stop();
        if (lockedIcon != null) lockedIcon.Foreground = White;
        lockedIcon = null;
    }

    static Slider VolumeSlider(double width, float value, Action<float> set)
    {
        var b = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = value,
            Width = width,
            IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0)
        };
        // Each move sets the value at once, as a float from 0 to 1.
        b.ValueChanged += (_, e) => set((float)e.NewValue);
        return b;
    }

    UIElement MixerButton()
    {
        TextBlock icon = Sym("\uE9E9");
        Border b = null;
        b = Hover(icon, () =>
        {
            anchor = b;
            ShowMixer();
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowMixer();
        });
        return b;
    }

    /// <summary>
    /// One line per app from Audio.Apps, each with a slider bound to that app's Set. A placeholder
    /// is added when the list is empty, so Present always gets true.
    /// </summary>
    void ShowMixer()
    {
        actions.Children.Clear();
        foreach (Audio.AppVolume app in Audio.Apps())
        {
            var line = new StackPanel
            {
                Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
                Margin = side ? new Thickness(0, 4, 0, 4) : new Thickness(6, 0, 6, 0)
            };
            line.Children.Add(new TextBlock
            {
                Text = app.Name,
                Foreground = White,
                Opacity = 0.8,
                FontSize = 12,
                MaxWidth = side ? 160 : 90,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = side ? new Thickness(0, 0, 0, 2) : new Thickness(0, 0, 4, 0)
            });
            line.Children.Add(VolumeSlider(side ? 150 : 80, app.Volume, app.Set));
            actions.Children.Add(line);
        }
        if (actions.Children.Count == 0) actions.Children.Add(Faded("No app is playing sound"));
        Present(true, true);
    }

    UIElement MouseButton()
    {
        TextBlock icon = Sym("\uE962");
        Border b = null;
        b = Hover(icon, () =>
        {
            anchor = b;
            ShowMouse(true);
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowMouse(true);
        });
        return b;
    }

    /// <summary>
    /// Mouse speed from 1 to 20, snapped to whole steps. Each change is applied at once and updates
    /// the label.
    /// </summary>
    void ShowMouse(bool animate)
    {
        actions.Children.Clear();
        int speed = MouseSpeed.Get();
        var label = new TextBlock
        {
            Text = L.F("Speed {0}", speed),
            Foreground = White,
            Opacity = 0.8,
            FontSize = 12,
            Width = 60,
            VerticalAlignment = VerticalAlignment.Center
        };
        var slider = new Slider
        {
            Minimum = 1,
            Maximum = 20,
            Value = speed,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            IsMoveToPointEnabled = true,
            Width = side ? 150 : 120,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        slider.ValueChanged += (_, e) =>
        {
            MouseSpeed.Set((int)e.NewValue);
            label.Text = L.F("Speed {0}", (int)e.NewValue);
        };
        var line = new StackPanel
        {
            Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
            Margin = new Thickness(6, 0, 6, side ? 8 : 0)
        };
        line.Children.Add(label);
        line.Children.Add(slider);
        actions.Children.Add(line);
        Present(true, animate);
    }
    #endregion

    #region ad block
    /// <summary>
    /// A new switch object per build; its Button is the element placed in the bar.
    /// </summary>
    UIElement AdBlockButton() => new AdBlockSwitch(this).Button;

    sealed partial class AdBlockSwitch
    {
        readonly Bar bar;
        bool busy, on;
        readonly TextBlock ad;
        readonly Ellipse ring;
        readonly System.Windows.Shapes.Line slash;
        readonly Border pill;
        readonly SolidColorBrush lit = new(Color.FromArgb(60, 120, 200, 255));
        readonly DropShadowEffect glow;
        readonly Action<bool> changed;
        public readonly Border Button;

        /// <summary>
        /// Builds the icon as text with a ring and slash drawn over it, and a glow that is shown
        /// only while on.
        /// </summary>
        public AdBlockSwitch(Bar bar)
        {
            this.bar = bar;
            ad = new TextBlock
            {
                Text = "AD",
                FontSize = 9,
                FontWeight = FontWeights.Black,
                Foreground = White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            ring = new Ellipse { Width = 20, Height = 20, StrokeThickness = 2, Stroke = White };
            slash = new System.Windows.Shapes.Line
            {
                X1 = 5, Y1 = 5, X2 = 19, Y2 = 19,
                StrokeThickness = 2,
                Stroke = White,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            var icon = new Grid { Width = 24, Height = 24 };
            icon.Children.Add(ad);
            icon.Children.Add(ring);
            icon.Children.Add(slash);
            glow = new DropShadowEffect { Color = ((SolidColorBrush)OnColor).Color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0 };
            pill = new Border { Child = icon, CornerRadius = new CornerRadius(8), Effect = glow };
            Button = Hover(pill, Click);
            Button.MouseEnter += (_, _) => bar.Peek(Explain);
            // Changes reported by AdBlock light the icon with a 300 ms glow fade, scaled by speed.
            changed = v => Light(v, Ms(300));
            // The handler is attached only while the button is loaded, so a button dropped by a
            // rebuild stops receiving changes.
            Button.Loaded += (_, _) => AdBlock.Changed += changed;
            Button.Unloaded += (_, _) => AdBlock.Changed -= changed;
            Button.IsVisibleChanged += (_, e) =>
            {
                // On becoming visible, the icon is brought in line with AdBlock.IsOn without
                // animation, unless an operation is still running.
                if ((bool)e.NewValue && !busy) Light(AdBlock.IsOn, 0);
            };
        }

        /// <summary>
        /// Hint text depends on busy first, then on the current state.
        /// </summary>
        string Hint() => L.T(busy ? "Waiting for Windows..."
            : on ? "Ad block on (AdGuard DNS) - click to turn off"
            : "Ad block off - click to block ads on the whole PC");

        void Light(bool v, double ms)
        {
            on = v;
            ad.Foreground = ring.Stroke = slash.Stroke = on ? OnColor : White;
            pill.Background = on ? lit : Brushes.Transparent;
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(ms)));
        }

        void Explain()
        {
            bar.anchor = Button;
            // Shows the hint as the empty-list text, since no actions are passed.
            bar.ShowActions(Array.Empty<QuickAction>, Hint());
        }
    }
    #endregion

    #region quick actions
    /// <summary>
    /// Clears the panel to the default hint. In bubble mode, an empty list closes the bubble
    /// instead of showing it.
    /// </summary>
    void ShowHint() => ShowActions(Array.Empty<QuickAction>, "Hover an app for quick controls");

    /// <summary>
    /// Fills actions from source. Each item re-runs the same source after its action, so the panel
    /// shows the new state without animating again. tail, when given, adds one extra element after
    /// the items.
    /// </summary>
    void ShowActions(Func<IEnumerable<QuickAction>> source, string empty, bool animate = true, Func<UIElement> tail = null)
    {
        actions.Children.Clear();
        foreach (QuickAction q in source())
        {
            // Items without an icon show as text, bold and coloured when on; items with an icon
            // use IconAction.
            UIElement face = q.Icon == null
                ? new TextBlock
                {
                    Text = q.Label,
                    FontSize = 12,
                    MaxWidth = side ? 160 : 240,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = q.Label,
                    Foreground = q.On ? OnColor : White,
                    FontWeight = q.On ? FontWeights.Bold : FontWeights.Normal,
                    Opacity = q.On ? 1 : 0.8
                }
                : IconAction(q);
            actions.Children.Add(Hover(face, () =>
            {
                q.Run();
                ShowActions(source, empty, false, tail);
            }));
        }
        if (tail != null) actions.Children.Add(tail());
        // When neither items nor tail exist, the empty text is shown and Present gets false.
        bool any = actions.Children.Count > 0;
        if (!any) actions.Children.Add(Faded(empty));
        Present(any, animate);
    }

    /// <summary>
    /// Icon item: an on item is dimmed to 0.6 and gets a small red octagon badge with a white bar
    /// at its lower right.
    /// </summary>
    static UIElement IconAction(QuickAction q)
    {
        var g = new Grid { Width = 22, Height = 22, ToolTip = q.Label };
        AutomationProperties.SetName(g, q.Label);
        g.Children.Add(new Image { Source = q.Icon, Opacity = q.On ? 0.6 : 1 });
        if (q.On)
        {
            var badge = new Grid
            {
                Width = 13,
                Height = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -4, -3)
            };
            badge.Children.Add(new Polygon
            {
                Points = new PointCollection
                {
                    new Point(3.8, 0), new Point(9.2, 0), new Point(13, 3.8), new Point(13, 9.2),
                    new Point(9.2, 13), new Point(3.8, 13), new Point(0, 9.2), new Point(0, 3.8)
                },
                Fill = new SolidColorBrush(Color.FromRgb(225, 40, 40)),
                Stroke = Brushes.White,
                StrokeThickness = 1
            });
            badge.Children.Add(new Border
            {
                Width = 7,
                Height = 2,
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            g.Children.Add(badge);
        }
        return g;
    }

    /// <summary>
    /// With no bubble, the inline panel only animates. In bubble mode, the bubble closes when
    /// nothing is shown, no anchor is set or the bar is closed.
    /// </summary>
    void Present(bool any, bool animate)
    {
        if (bubble == null)
        {
            if (animate) AnimateActions();
            return;
        }
        if (!any || anchor == null || !IsOpen)
        {
            bubble.IsOpen = false;
            return;
        }
        // For the same open anchor, nudging the offset by 0.01 makes WPF run placement again for
        // the new content size without closing the popup.
        if (bubble.IsOpen && bubble.PlacementTarget == anchor)
            bubble.HorizontalOffset = bubble.HorizontalOffset == 0 ? 0.01 : 0;
        else
        {
            // A new anchor closes and reopens the popup so it is placed beside that button.
            bubble.PlacementTarget = anchor;
            bubble.IsOpen = false;
            bubble.IsOpen = true;
        }
        if (!animate) return;
        bubbleFrame.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Ms(160))));
        var grow = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(Ms(320))) { EasingFunction = Spring(0.5) };
        bubbleScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        bubbleScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    /// <summary>
    /// Builds the popup bubble that holds actions in "Above" mode, with its own glass background
    /// and zoom.
    /// </summary>
    void MakeBubble(Prefs p)
    {
        bubbleScale = new ScaleTransform();
        bubbleFrame = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
            Background = p.GlassBrush(Math.Max(p.Tint, 0.6)),
            RenderTransformOrigin = EdgeOrigin,
            RenderTransform = bubbleScale,
            Child = actions,
            LayoutTransform = new ScaleTransform(p.Zoom, p.Zoom),
            FlowDirection = L.Flow
        };
        // Reaching the bubble clears the lock, so the pinned panel stays usable without blocking
        // later hovers.
        bubbleFrame.MouseEnter += (_, _) => Unlock();
        bubble = new Popup
        {
            Child = bubbleFrame,
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = PlaceBubble
        };
        NoFocus(bubble, true);
    }

    /// <summary>
    /// Adds the no-activate style to the popup's own window once it opens, since that window exists
    /// only then; blur is added when asked.
    /// </summary>
    static void NoFocus(Popup p, bool blur)
    {
        p.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(p.Child) is not HwndSource source) return;
            Native.SetWindowLong(source.Handle, Native.GWL_EXSTYLE, Native.GetWindowLong(source.Handle, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE);
            if (blur) Native.Blur(source.Handle);
        };
    }

    // Beside the target, on the side that faces the middle of the screen.
    static CustomPopupPlacement[] PlaceBubble(Size popup, Size target, Point offset)
    {
        Point at = Prefs.Current.Edge switch
        {
            "Top" => new Point((target.Width - popup.Width) / 2, target.Height + 12),
            "Left" => new Point(target.Width + 12, (target.Height - popup.Height) / 2),
            "Right" => new Point(-popup.Width - 12, (target.Height - popup.Height) / 2),
            _ => new Point((target.Width - popup.Width) / 2, -popup.Height - 12),
        };
        // Right-to-left flow moves the popup's X back by the target's width.
        if (L.Flow == FlowDirection.RightToLeft) at.X -= target.Width;
        return new[] { new CustomPopupPlacement(at, PopupPrimaryAxis.None) };
    }

    public void CloseBubble()
    {
        if (bubble != null) bubble.IsOpen = false;
    }

    /// <summary>
    /// Placeholder text; it applies L.T, so callers pass the untranslated text. On a side bar it
    /// wraps at 160.
    /// </summary>
    TextBlock Faded(string text) => new TextBlock
    {
        Text = L.T(text),
        Foreground = White,
        Opacity = 0.5,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = side ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextAlignment = TextAlignment.Center,
        MaxWidth = side ? 160 : double.PositiveInfinity,
        Margin = side ? new Thickness(0, 20, 0, 0) : new Thickness(0)
    };

    /// <summary>
    /// Short fade and 6-unit rise for inline actions. These times are fixed and do not follow the
    /// speed setting.
    /// </summary>
    void AnimateActions()
    {
        actions.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        actionsShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }
    #endregion

    #region helpers
    Border Separator() => side
        ? new Border { Height = 1, Margin = new Thickness(8, 10, 8, 10), Background = Line }
        : new Border { Width = 1, Margin = new Thickness(10, 8, 10, 8), Background = Line };

    /// <summary>
    /// Finds the element's TranslateTransform, either directly or inside a TransformGroup. Elements
    /// without one return null, and callers only fade them.
    /// </summary>
    static TranslateTransform Shift(UIElement c) =>
        c.RenderTransform as TranslateTransform
        ?? (c.RenderTransform as TransformGroup)?.Children.OfType<TranslateTransform>().FirstOrDefault();

    static UIElement Tip(UIElement e, string text)
    {
        if (e is FrameworkElement f)
        {
            f.ToolTip = L.T(text);
            ToolTipService.SetInitialShowDelay(f, 500);
        }
        return e;
    }

    static TextBlock Sym(string g) => new TextBlock
    {
        Text = g,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 16,
        Foreground = White,
        Width = 24,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Every clickable element goes through this. It grows to 1.1 on hover, shrinks to 0.92 on
    /// press, and plays a sound then runs click on release. The group's scale, rotate and translate
    /// order is what Jiggle and Shift rely on.
    /// </summary>
    static Border Hover(UIElement child, Action click)
    {
        // A new brush per button, so hover colours are never shared.
        var hover = new SolidColorBrush(Color.FromArgb(45, 255, 255, 255));
        var st = new ScaleTransform();
        var b = new Border
        {
            Child = child,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = { st, new RotateTransform(), new TranslateTransform() } }
        };
        void To(double to, int ms = 260)
        {
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut }
            };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        b.MouseEnter += (_, _) =>
        {
            b.Background = hover;
            To(1.1);
        };
        b.MouseLeave += (_, _) =>
        {
            b.Background = Brushes.Transparent;
            To(1);
        };
        b.MouseLeftButtonDown += (_, _) => To(0.92, 120);
        b.MouseLeftButtonUp += (_, _) =>
        {
            To(1.1);
            Sounds.Click();
            click();
        };
        return b;
    }

    static T At<T>(T e, Dock d) where T : UIElement
    {
        DockPanel.SetDock(e, d);
        return e;
    }
    #endregion

    #region nvidia
    /// <summary>
    /// Pairs each supported length with whether it is marked: the pending pick if there is one,
    /// otherwise the current length.
    /// </summary>
    internal static IEnumerable<(int, bool)> LengthChoices(int current, int picked) =>
        Nvidia.Lengths.Select(l => (l, l == (picked > 0 ? picked : current)));

    /// <summary>
    /// Button for the Nvidia actions. The list and the always-on switch are built fresh each time
    /// the panel shows.
    /// </summary>
    UIElement NvidiaButton()
    {
        TextBlock icon = Sym("\uE714");
        Border b = null;
        void ShowNvidia()
        {
            anchor = b;
            ShowActions(Actions, "", true, Tail);
        }
        b = Hover(icon, () =>
        {
            ShowNvidia();
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(ShowNvidia);
        return b;

        static IEnumerable<QuickAction> Actions()
        {
            // A pending pick is shown in place of the current replay length; with no length known,
            // the save entry has no duration and no length choices appear.
            int len = nvPicked > 0 ? nvPicked : Nvidia.ReplaySeconds;
            yield return new QuickAction(len > 0 ? L.F("Save last {0}", Nvidia.Length(len)) : L.T("Save last clip"),
                () => Program.CloseThen(() => Hotkey("DVRHKey")), false, null);
            yield return new QuickAction(L.T("Screenshot"),
                () => Program.CloseThen(() => Hotkey("ScreenshotHKey")), false, null);
            yield return new QuickAction(L.T("Instant Replay on / off"), () => Hotkey("IRToggleHKey"), false, null);
            if (len > 0)
                foreach ((int l, bool on) in LengthChoices(len, nvPicked))
                    yield return new QuickAction(Nvidia.Length(l), () => Pick(l), on, null);
            yield return new QuickAction(L.T("NVIDIA settings"),
                () => Program.CloseThen(() => Hotkey("GFEOverlayHKeyV2")), false, null);
        }

        // Turning the switch on saves the preference and calls Nvidia.KeepReplayOn at once.
        static UIElement Tail() => PanelSwitch("Keep Instant Replay on", Prefs.Current.ReplayAlwaysOn, on =>
        {
            Prefs.Current.ReplayAlwaysOn = on;
            Prefs.Current.Save();
            if (on) Nvidia.KeepReplayOn();
        });

        // Applies a new replay length; nvPicked blocks other picks and marks the choice until the
        // call ends. Only the listed exceptions are reported; nvPicked goes back to 0 either way.
        static async void Pick(int seconds)
        {
            if (nvPicked > 0 || seconds == Nvidia.ReplaySeconds) return;
            nvPicked = seconds;
            try
            {
                await Nvidia.SetReplaySeconds(seconds);
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException
                                          or System.Text.Json.JsonException or System.ComponentModel.Win32Exception)
            {
                Program.Error(e.Message);
            }
            nvPicked = 0;
        }

        // Reports an error when Nvidia.Press returns false.
        static void Hotkey(string key)
        {
            if (!Nvidia.Press(key))
                Program.Error(L.T("NVIDIA has no shortcut for this. Set one in the NVIDIA app (Alt+Z > Settings > Keyboard shortcuts)."));
        }
    }
    #endregion

    #region update
    /// <summary>
    /// The update panel counts as shown only while the bar is open and its marker is still in
    /// actions.
    /// </summary>
    bool UpdatePanelShown => IsOpen && updateMarker != null && actions.Children.Contains(updateMarker);

    UIElement UpdateButton()
    {
        TextBlock icon = Sym("\uE895");
        var face = new Grid { VerticalAlignment = VerticalAlignment.Center, Height = 22 };
        face.Children.Add(icon);
        face.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = OnColor,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        });
        Border b = null;
        b = Hover(face, () =>
        {
            anchor = b;
            ShowUpdate(true);
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowUpdate(true);
        });
        return b;
    }

    /// <summary>
    /// Shows the download percent and a bar while updatePercent is 0 or more; otherwise it shows
    /// the last note or the ready version with an update action.
    /// </summary>
    void ShowUpdate(bool animate)
    {
        actions.Children.Clear();
        var text = new TextBlock
        {
            Text = updatePercent < 0
                ? updateNote ?? L.F("GlassDock {0} is ready", Program.UpdateReady.Version.ToString(3))
                : L.F("Downloading {0}%", updatePercent),
            Foreground = White,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 12, side ? 6 : 0)
        };
        actions.Children.Add(updateMarker = text);
        if (updatePercent >= 0)
        {
            Border track = ProgressTrack(180, updatePercent);
            track.Margin = new Thickness(0, 0, 6, 0);
            actions.Children.Add(track);
        }
        else
            actions.Children.Add(Hover(new TextBlock
            {
                Text = L.T("Update now"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = OnColor
            }, UpdateNow));
        Present(true, animate);
    }

    /// <summary>
    /// Track with a fill sized to the clamped percent. Example: width 180 at 37% gives a 66.6 fill.
    /// </summary>
    static Border ProgressTrack(double width, int percent) => new Border
    {
        Width = width,
        Height = 6,
        CornerRadius = new CornerRadius(3),
        Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new Border
        {
            Width = width * Math.Clamp(percent, 0, 100) / 100.0,
            Background = OnColor,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        }
    };

    /// <summary>
    /// Starts one download; a second call while one runs returns at once.
    /// </summary>
    async void UpdateNow()
    {
        if (updatePercent >= 0) return;
        updateNote = null;
        int shown = -1;
        // Progress<int> sends reports to the thread that created it, here the UI thread, so the
        // handler may touch the panel; shown skips repaints for repeated values.
        var progress = new Progress<int>(p =>
        {
            updatePercent = p;
            if (p != shown && UpdatePanelShown)
            {
                shown = p;
                ShowUpdate(false);
            }
        });
        updatePercent = 0;
        ShowUpdate(false);
        try
        {
            // The test path reports 0 to 100 in steps of 4, 26 reports about 120 ms apart, and
            // installs nothing.
            if (Program.FakeUpdate)
            {
                for (int step = 0; step <= 100; step += 4)
                {
                    ((IProgress<int>)progress).Report(step);
                    await Task.Delay(120);
                }
                updateNote = L.T("Test only: nothing was installed.");
            }
            else
                await Updater.Install(Program.UpdateReady, progress);
        }
        catch (Exception e)
        {
            // Any failure becomes the note shown on the panel.
            updateNote = L.F("Update: {0}", e.Message);
        }
        // Back to idle, so ShowUpdate shows the note and the update action again.
        updatePercent = -1;
        if (UpdatePanelShown) ShowUpdate(false);
    }
    #endregion

    #region windows
    /// <summary>
    /// Monitor-shaped button that shows the number index + 1 when there is more than one monitor.
    /// </summary>
    UIElement MonitorButton(int index, int count)
    {
        var icon = new TextBlock
        {
            Text = count > 1 ? (index + 1).ToString() : "",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var screen = new StackPanel { Width = 24, VerticalAlignment = VerticalAlignment.Center };
        screen.Children.Add(new Border
        {
            Width = 24,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1.6),
            BorderBrush = White,
            Child = icon
        });
        screen.Children.Add(new Border { Width = 2, Height = 3, Background = White });
        screen.Children.Add(new Border { Width = 11, Height = 1.6, CornerRadius = new CornerRadius(1), Background = White });
        Border b = null;
        b = Hover(screen, () =>
        {
            anchor = b;
            ShowWindows(index, true);
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowWindows(index, true);
        });
        return b;
    }

    /// <summary>
    /// Lists the open windows whose monitor, by OpenWindows.MonitorOf against the same screen list,
    /// equals this index.
    /// </summary>
    void ShowWindows(int monitor, bool animate = true)
    {
        actions.Children.Clear();
        System.Windows.Forms.Screen[] screens = OpenWindows.Screens();
        foreach (OpenWindows.Win w in OpenWindows.List().Where(x => OpenWindows.MonitorOf(x.Handle, screens) == monitor))
            actions.Children.Add(WindowTile(w, monitor, screens.Length));
        if (actions.Children.Count == 0) actions.Children.Add(Faded("No open apps here"));
        Present(true, animate);
    }

    /// <summary>
    /// Icon that switches to the window, with move-left, move-right and close symbols that brighten
    /// while the tile is hovered.
    /// </summary>
    UIElement WindowTile(OpenWindows.Win w, int monitor, int monitors)
    {
        ImageSource icon = Catalog.IconFor(w.Path);
        var tile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.LeftToRight,
            Background = Brushes.Transparent
        };
        var extras = new List<UIElement>();
        void Extra(string glyph, string tip, Action click, int ms)
        {
            TextBlock t = Sym(glyph);
            t.FontSize = 11;
            t.Width = 14;
            UIElement e = Tip(Hover(t, () =>
            {
                click();
                Relist(ms);
            }), tip);
            e.Opacity = 0.45;
            extras.Add(e);
            tile.Children.Add(e);
        }
        // Lists the windows again after the given delay so the list reflects the move or close;
        // nothing happens if the bar closed in the meantime.
        void Relist(int ms) => Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await Task.Delay(ms);
            if (IsOpen) ShowWindows(monitor, false);
        }));
        // No move-left on the first monitor and no move-right on the last one.
        if (monitor > 0) Extra("\uE76B", "Move to the monitor on the left", () => OpenWindows.Move(w.Handle, -1), 150);
        var face = new Grid { Width = 22, Height = 22, ToolTip = w.Title };
        AutomationProperties.SetName(face, w.Title);
        UIElement picture = icon == null ? Sym("\uE737") : new Image { Source = icon };
        face.Children.Add(picture);
        tile.Children.Add(Hover(face, () => Program.CloseThen(() => OpenWindows.Switch(w.Handle))));
        if (monitor < monitors - 1) Extra("\uE76C", "Move to the monitor on the right", () => OpenWindows.Move(w.Handle, 1), 150);
        // Close waits 500 ms before listing again, longer than the 150 ms moves, so the window has
        // time to go away.
        Extra("\uE711", "Close", () => OpenWindows.Close(w.Handle), 500);
        void Light(bool on)
        {
            foreach (UIElement e in extras) e.Opacity = on ? 1 : 0.45;
        }
        tile.MouseEnter += (_, _) => Light(true);
        tile.MouseLeave += (_, _) => Light(false);
        return tile;
    }
    #endregion

    #region net block
    UIElement NetBlockButton()
    {
        TextBlock icon = Sym("\uE774");
        Border b = null;
        b = Hover(icon, () =>
        {
            anchor = b;
            ShowNetBlock();
            Lock(icon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowNetBlock();
        });
        return b;
    }

    /// <summary>
    /// blocked and netApps are read once and kept until cleared, so the program list keeps its
    /// order while entries are blocked and unblocked.
    /// </summary>
    void ShowNetBlock()
    {
        HashSet<string> blocked = netBlocked ??= NetBlock.Blocked();
        netApps ??= NetBlock.Apps(blocked).Select(a => (a.Item1, a.Item2, Catalog.IconFor(a.Item2))).ToList();
        IEnumerable<QuickAction> Items()
        {
            // While a change runs, only a waiting entry shows. An item's click starts ChangeNet,
            // which sets netBusy before its first await, so the refresh that ShowActions does next
            // shows this state.
            if (netBusy)
            {
                yield return new QuickAction(L.T("Waiting for Windows..."), () => { }, false, null);
                yield break;
            }
            foreach ((string name, string path, ImageSource icon) in netApps)
            {
                bool on = blocked.Contains(path);
                yield return new QuickAction(on ? L.F("{0}: blocked", name) : L.F("Block {0}", name),
                    () => ChangeNet(path, !on), on, icon);
            }
            // "Unblock all" passes a null path.
            if (blocked.Count > 0)
                yield return new QuickAction(L.T("Unblock all"), () => ChangeNet(null, false), false, null);
        }
        ShowActions(Items, "No open programs to block");
    }

    /// <summary>
    /// Runs one NetBlock script at a time. Afterwards it clears the blocked cache, so the list
    /// reads the new state, and shows the list again if the bar is still open.
    /// </summary>
    async void ChangeNet(string path, bool block)
    {
        if (netBusy) return;
        netBusy = true;
        try
        {
            await NetBlock.Run(NetBlock.Script(path, block));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            Program.Error(e.Message);
        }
        netBusy = false;
        netBlocked = null;
        if (IsOpen) ShowNetBlock();
    }
    #endregion

    #region timer
    /// <summary>
    /// Button with a clock and a text that shows the remaining time, kept in fields for
    /// ShowTimerText.
    /// </summary>
    UIElement TimerButton()
    {
        timerIcon = Sym("\uE916");
        timerText = new TextBlock { Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(timerIcon);
        face.Children.Add(timerText);
        Border b = null;
        b = Hover(face, () =>
        {
            anchor = b;
            ShowTimer(true);
            Lock(timerIcon);
        });
        b.MouseEnter += (_, _) => Peek(() =>
        {
            anchor = b;
            ShowTimer(true);
        });
        ShowTimerText();
        return b;
    }

    void ShowTimerText()
    {
        if (timerText == null) return;
        // Shows "Done" after it rang, nothing while idle, and otherwise the time left.
        timerText.Text = Countdown.Rang ? " " + L.T("Done") : Countdown.Idle ? "" : " " + Media.Clock(Countdown.Left);
        // A minimum width while text shows keeps the button from changing size as the digits
        // change.
        timerText.MinWidth = Countdown.Idle && !Countdown.Rang ? 0 : 40;
        timerText.Foreground = Countdown.Running || Countdown.Rang ? OnColor : White;
    }

    /// <summary>
    /// Refreshes the text and the open panel; the blink runs 0.2 to 1 and back six times, about 4.2
    /// seconds.
    /// </summary>
    public void TimerDone(bool animate = true)
    {
        ShowTimerText();
        if (TimerPanelShown) ShowTimer(false);
        if (animate)
            timerText?.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(350))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(6)
            });
    }

    bool TimerPanelShown => IsOpen && timerMarker != null && actions.Children.Contains(timerMarker);

    /// <summary>
    /// Minutes and seconds each get a value and +/- buttons. The value functions are also collected
    /// into timerTick, so the 300 ms timer updates them while the countdown runs.
    /// </summary>
    void ShowTimer(bool animate)
    {
        actions.Children.Clear();
        Prefs p = Prefs.Current;
        var shows = new List<Action>();
        (int, int) Showing() => TimerShows(Countdown.Idle, p.TimerSeconds, Countdown.Left);
        UIElement Unit(string unit, Func<int> get, Action<int> step)
        {
            var value = new TextBlock
            {
                Foreground = Countdown.Running ? OnColor : White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Width = 28,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            void ShowValue() => value.Text = get().ToString("00");
            ShowValue();
            shows.Add(ShowValue);
            var g = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 0, 6, side ? 6 : 0),
                FlowDirection = FlowDirection.LeftToRight
            };
            // The +/- buttons are hidden, not removed, while the timer runs, so the layout keeps
            // its place.
            Visibility canSet = Countdown.Idle ? Visibility.Visible : Visibility.Hidden;
            g.Children.Add(new ContentControl
            {
                Content = Press("\uE738", () => { step(-1); ShowValue(); }, L.T("Less time")),
                Visibility = canSet
            });
            g.Children.Add(value);
            g.Children.Add(new ContentControl
            {
                Content = Press("\uE710", () => { step(1); ShowValue(); }, L.T("More time")),
                Visibility = canSet
            });
            g.Children.Add(new TextBlock
            {
                Text = L.T(unit),
                Foreground = White,
                Opacity = 0.6,
                FontSize = 11,
                Margin = new Thickness(2, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            return g;
        }
        Border Choice(string label, bool on, Action run) => Hover(new TextBlock
        {
            Text = L.T(label),
            FontSize = 12,
            Foreground = on ? OnColor : White,
            FontWeight = on ? FontWeights.Bold : FontWeights.Normal
        }, () =>
        {
            run();
            ShowTimer(false);
        });
        // The minutes step changes the set time by 60 seconds per press; both steps go through
        // Countdown.Step.
        actions.Children.Add(Unit("min", () => Showing().Item1, d => p.TimerSeconds = Countdown.Step(p.TimerSeconds, d * 60)));
        actions.Children.Add(Unit("sec", () => Showing().Item2, d => p.TimerSeconds = Countdown.Step(p.TimerSeconds, d)));
        // The minutes unit is the panel's marker for TimerPanelShown.
        timerMarker = actions.Children[0];
        timerTick = () =>
        {
            foreach (Action show in shows) show();
        };
        actions.Children.Add(Choice(Countdown.Running ? "Pause" : "Start", false, () =>
        {
            if (Countdown.Running)
                Countdown.Pause();
            else
            {
                // Starting saves the preferences so the chosen time is kept.
                Countdown.Start(TimeSpan.FromSeconds(p.TimerSeconds));
                p.Save();
            }
            Program.TimerChanged();
        }));
        actions.Children.Add(Choice("Reset", false, () =>
        {
            Countdown.Reset();
            Program.TimerChanged();
        }));
        actions.Children.Add(PanelSwitch("Sound when done", p.TimerSound, on =>
        {
            p.TimerSound = on;
            p.Save();
        }));
        Present(true, animate);
    }

    /// <summary>
    /// Seconds shown: the set time while idle, otherwise the remaining time rounded up. Example:
    /// 90.2 s left gives 91, shown as 1 and 31; idle with 125 set gives 2 and 5.
    /// </summary>
    internal static (int, int) TimerShows(bool idle, int setSeconds, TimeSpan left)
    {
        int seconds = idle ? setSeconds : (int)Math.Ceiling(left.TotalSeconds);
        return (seconds / 60, seconds % 60);
    }

    /// <summary>
    /// Uses Click, not Checked, so only user clicks call set; setting IsChecked here does not.
    /// </summary>
    static CheckBox PanelSwitch(string text, bool on, Action<bool> set)
    {
        var s = new CheckBox
        {
            Content = L.T(text),
            IsChecked = on,
            Foreground = White,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 6, 0),
            Cursor = Cursors.Hand
        };
        s.Click += (_, _) => set(s.IsChecked == true);
        return s;
    }

    /// <summary>
    /// Repeat button with a plain rounded template; holding it repeats every 70 ms after 400 ms,
    /// and it never takes focus.
    /// </summary>
    static RepeatButton Press(string glyph, Action click, string tip)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        face.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)));
        face.SetValue(Border.PaddingProperty, new Thickness(4));
        face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        TextBlock symbol = Sym(glyph);
        var b = new RepeatButton
        {
            Content = symbol,
            Template = new ControlTemplate(typeof(RepeatButton)) { VisualTree = face },
            Delay = 400,
            Interval = 70,
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center
        };
        symbol.FontSize = 12;
        b.Click += (_, _) => click();
        return b;
    }
    #endregion

    #region stats and battery
    /// <summary>
    /// Four text lines whose fields let ShowStats update them.
    /// </summary>
    UIElement StatsPanel()
    {
        statsCpu = Cell();
        statsGpu = Cell();
        statsRam = Cell();
        statsNet = Cell();
        var stack = new StackPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Width = 185,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = side ? new Thickness(0, 8, 0, 0) : new Thickness(8, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new TranslateTransform()
        };
        stack.Children.Add(statsCpu);
        stack.Children.Add(statsGpu);
        stack.Children.Add(statsRam);
        stack.Children.Add(statsNet);
        stack.ToolTip = L.T("CPU and graphics card use, memory used / installed, and download / upload speed of all connected networks");
        return stack;

        static TextBlock Cell() => new TextBlock
        {
            Foreground = White,
            Opacity = 0.85,
            FontSize = 11,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    // At most once a second, unless asked to start over.
    void ShowStats(bool restart)
    {
        // Does nothing when the Stats module is hidden.
        if (statsRam == null) return;
        long now = Stopwatch.GetTimestamp();
        double seconds = (double)(now - lastAt) / Stopwatch.Frequency;
        restart |= lastAt == 0;
        // The 300 ms tick arrives at 0.3, 0.6 and 0.9 s, so readings change on the fourth tick,
        // about every 1.2 s.
        if (!restart && seconds < 0.95) return;
        (long down, long up) = Stats.Bytes();
        Stats.Gpu gpu = Stats.ReadGpu();
        statsCpu.Text = $"CPU {Stats.Cpu()}%";
        statsGpu.Text = gpu == null ? "" : Stats.GpuLine(gpu);
        statsGpu.Visibility = gpu == null ? Visibility.Collapsed : Visibility.Visible;
        statsRam.Text = L.T("Memory") + "\u200E  " + Stats.Ram();
        // A fresh sample has no earlier byte count to measure speed against, so it shows
        // placeholders.
        statsNet.Text = restart
            ? "↓ …   ↑ …"
            : "↓ " + Stats.Speed(lastDown, down, seconds) + "   ↑ " + Stats.Speed(lastUp, up, seconds);
        (lastDown, lastUp, lastAt) = (down, up, now);
    }

    UIElement BatteryPanel()
    {
        batteryCol = new StackPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = side ? new Thickness(0, 8, 0, 0) : new Thickness(8, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new TranslateTransform()
        };
        ShowBattery(Battery.Last);
        return batteryCol;
    }

    void ShowBattery(IReadOnlyList<Battery.Device> list)
    {
        if (batteryCol == null) return;
        batteryCol.Children.Clear();
        // At most four devices; the column collapses when there are none.
        foreach (Battery.Device d in list.Take(4))
        {
            TextBlock icon = Sym(d.Kind switch
            {
                "headset" => "\uE7F6",
                "keyboard" => "\uE765",
                "mouse" => "\uE962",
                "gamepad" => "\uE7FC",
                _ => "\uE702",
            });
            icon.FontSize = 12;
            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ToolTip = d.Name,
                Background = Brushes.Transparent
            };
            line.Children.Add(icon);
            line.Children.Add(new TextBlock
            {
                Text = $" {d.Percent}%",
                Foreground = White,
                Opacity = 0.85,
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center
            });
            AutomationProperties.SetName(line, $"{d.Name} {d.Percent}%");
            batteryCol.Children.Add(line);
        }
        batteryCol.Visibility = batteryCol.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reads in the background and shows the result only if the bar is still open.
    /// </summary>
    async void ReadBattery()
    {
        IReadOnlyList<Battery.Device> list = await Battery.Get();
        if (IsOpen) ShowBattery(list);
    }

    // Keeps the live readings fresh while the bar is open.
    void WatchOpen(bool on)
    {
        if (openTick == null)
        {
            openTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            openTick.Tick += (_, _) =>
            {
                if (volume != null)
                {
                    float level = Audio.Volume;
                    // The slider follows outside volume changes larger than 0.005, except while it
                    // is being dragged.
                    if (Math.Abs(volume.Value - level) > 0.005 && !volume.IsMouseCaptureWithin) volume.Value = level;
                }
                ShowPosition();
                ShowTimerText();
                if (Countdown.Running && TimerPanelShown) timerTick();
                ShowStats(false);
                if (batteryCol != null && Battery.Stale) ReadBattery();
            };
        }
        if (on)
        {
            // Opening clears the net block caches so the lists are read again; stats start a fresh
            // sample.
            netBlocked = null;
            netApps = null;
            ShowStats(true);
            ShowPosition();
            if (batteryCol != null) ReadBattery();
            openTick.Start();
            return;
        }
        openTick.Stop();
    }
    #endregion

    #region share
    /// <summary>
    /// Clicking toggles the share popup.
    /// </summary>
    UIElement ShareButton()
    {
        TextBlock arrow = Sym("\uE74A");
        arrow.FontSize = 8;
        arrow.Margin = new Thickness(0, 3, 0, 0);
        var icon = new Grid();
        icon.Children.Add(Sym("\uE753"));
        icon.Children.Add(arrow);
        shareIcon = Hover(icon, () =>
        {
            if (sharePop?.IsOpen == true)
            {
                CloseShare();
                return;
            }
            OpenShare();
        });
        return shareIcon;
    }

    /// <summary>
    /// The share popup replaces the other panels, so the bubble and cover close first. It is placed
    /// with the same rectangle rule as the big cover, and this bar becomes the one that gets share
    /// repaints.
    /// </summary>
    void OpenShare()
    {
        actions.Children.Clear();
        CloseBubble();
        CloseCover();
        if (sharePop == null)
        {
            sharePop = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = PlaceBubble
            };
            NoFocus(sharePop, true);
        }
        Rect spot = shareIcon.TransformToVisual(panel).TransformBounds(new Rect(shareIcon.RenderSize));
        sharePop.PlacementTarget = panel;
        sharePop.PlacementRectangle = side
            ? new Rect(0, spot.Y, panel.ActualWidth, spot.Height)
            : new Rect(spot.X, 0, spot.Width, panel.ActualHeight);
        shareShown = this;
        ShowShare();
        sharePop.IsOpen = true;
        sharePop.Child.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Ms(160))));
    }

    public void CloseShare()
    {
        if (sharePop != null) sharePop.IsOpen = false;
        if (shareShown == this) shareShown = null;
    }

    /// <summary>
    /// Rebuilds the popup's content from the current state; it is called after each progress step,
    /// note change and list edit.
    /// </summary>
    void ShowShare()
    {
        TextBlock Text(string x, double size, double opacity) => new TextBlock
        {
            Text = x,
            Foreground = White,
            FontSize = size,
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 210
        };
        Prefs p = Prefs.Current;
        // Expired uploads are dropped and saved only when the list actually shrank.
        List<Upload> live = Share.Live(p.Uploads, DateTime.UtcNow);
        if (live.Count != p.Uploads.Count)
        {
            p.Uploads = live;
            p.Save();
        }
        var drop = new Grid { Width = 230, Height = 150, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        drop.Children.Add(new Rectangle
        {
            Stroke = Line,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 12,
            RadiusY = 12
        });
        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // While uploading, the drop area shows progress and cancel and takes no clicks; the drop
        // grid is built new each time, so click handlers do not pile up.
        if (sharePercent >= 0)
        {
            middle.Children.Add(Text(L.F("Uploading {0}%", sharePercent), 13, 1));
            Border track = ProgressTrack(180, sharePercent);
            track.Margin = new Thickness(0, 10, 0, 10);
            middle.Children.Add(track);
            Border cancel = Hover(new TextBlock
            {
                Text = L.T("Cancel"),
                Foreground = OnColor,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }, () => shareStop?.Cancel());
            cancel.HorizontalAlignment = HorizontalAlignment.Center;
            middle.Children.Add(cancel);
        }
        else
        {
            TextBlock arrow = Sym("\uE898");
            arrow.FontSize = 26;
            arrow.Width = double.NaN;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            middle.Children.Add(arrow);
            middle.Children.Add(Text(L.T("Drag a file here"), 13, 1));
            middle.Children.Add(Text(L.T("or click to choose one"), 11, 0.6));
            drop.MouseLeftButtonUp += (_, _) => PickFile();
        }
        if (shareNote != null)
        {
            TextBlock note = Text(shareNote, 11, 0.85);
            note.Margin = new Thickness(0, 8, 0, 0);
            note.Foreground = OnColor;
            middle.Children.Add(note);
        }
        drop.Children.Add(middle);
        var list = new StackPanel();
        foreach (Upload u in live) list.Children.Add(UploadRow(u));
        if (live.Count == 0) list.Children.Add(Faded("Nothing uploaded yet"));
        var uploads = new StackPanel { Width = 250, Height = 150, Margin = new Thickness(16, 0, 0, 0) };
        uploads.Children.Add(new TextBlock
        {
            Text = L.T("Your uploads"),
            Foreground = White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        });
        uploads.Children.Add(new TextBlock
        {
            Text = L.T("Click a name to copy its link. Links last 3 days."),
            Foreground = White,
            Opacity = 0.55,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 6)
        });
        uploads.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = 104,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // The frame is created once per popup with its drag handlers; later calls only replace its
        // content.
        if (sharePop.Child is not Border frame)
        {
            frame = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                Background = p.GlassBrush(Math.Max(p.Tint, 0.6)),
                LayoutTransform = new ScaleTransform(p.Zoom, p.Zoom),
                FlowDirection = L.Flow,
                AllowDrop = true
            };
            frame.DragOver += (_, e) =>
            {
                // Copy is allowed only when no upload runs and the data holds files.
                e.Effects = sharePercent < 0 && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            frame.Drop += (_, e) =>
            {
                // Only the first dropped file is sent.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) StartUpload(files[0]);
            };
            AutomationProperties.SetName(frame, L.T("Share a file"));
            sharePop.Child = frame;
        }
        var both = new StackPanel { Orientation = Orientation.Horizontal };
        both.Children.Add(drop);
        both.Children.Add(uploads);
        frame.Child = both;
    }

    /// <summary>
    /// Row with a name that copies its link and an x that removes the entry from the saved list and
    /// refreshes.
    /// </summary>
    UIElement UploadRow(Upload u)
    {
        var line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        TextBlock x = Sym("\uE711");
        x.FontSize = 9;
        x.Width = 14;
        UIElement remove = Tip(Hover(x, () =>
        {
            Prefs.Current.Uploads.Remove(u);
            Prefs.Current.Save();
            ShowShare();
        }), "Remove from the list");
        ((Border)remove).Padding = new Thickness(4);
        line.Children.Add(At(remove, Dock.Right));
        var name = new TextBlock
        {
            Text = u.Name,
            Foreground = White,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = L.F("Link works until {0}", u.Expires.ToLocalTime().ToString("g"))
        };
        AutomationProperties.SetName(name, u.Name);
        Border link = Hover(name, () => Copy(u.Url));
        link.Padding = new Thickness(6, 3, 6, 3);
        line.Children.Add(link);
        return line;
    }

    /// <summary>
    /// The clipboard can be held by another app, which shows here as a COMException; the note tells
    /// the user to retry.
    /// </summary>
    void Copy(string link)
    {
        try
        {
            Clipboard.SetText(link);
            Note(L.T("Link copied"));
        }
        catch (COMException)
        {
            Note(L.T("Couldn't copy: another app is using the clipboard. Try again."));
        }
    }

    // Shown for three seconds, unless another note replaces it first.
    void Note(string text)
    {
        shareNote = text;
        // Each note gets a new number, so the delayed clear affects only the note it started with.
        var number = ++shareNoteCount;
        shareShown?.ShowShare();
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await Task.Delay(3000);
            // A newer note replaced this one, even with the same text, so it is left in place.
            if (shareNoteCount != number || shareNote != text) return;
            shareNote = null;
            shareShown?.ShowShare();
        }));
    }

    /// <summary>
    /// The dialog is owned by this bar.
    /// </summary>
    void PickFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = L.T("Share a file") };
        if (dialog.ShowDialog(this) == true) StartUpload(dialog.FileName);
    }

    /// <summary>
    /// Uploads one file. Folders are refused with a note. Progress repaints only the bar that shows
    /// the popup, and the result, cancel or listed failure always ends in a note.
    /// </summary>
    async void StartUpload(string path)
    {
        if (sharePercent >= 0) return;
        if (Directory.Exists(path))
        {
            Note(L.T("Pick a file, not a folder."));
            return;
        }
        shareNote = null;
        sharePercent = 0;
        shareStop = new CancellationTokenSource();
        var progress = new Progress<int>(v =>
        {
            if (v == sharePercent) return;
            sharePercent = v;
            shareShown?.ShowShare();
        });
        shareShown?.ShowShare();
        string note;
        try
        {
            Upload u = await Share.Send(path, progress, shareStop.Token);
            // Newest uploads go first in the list.
            Prefs.Current.Uploads.Insert(0, u);
            Prefs.Current.Save();
            try
            {
                Clipboard.SetText(u.Url);
                note = L.T("Link copied");
            }
            catch (COMException)
            {
                note = L.T("Uploaded: click its name to copy the link.");
            }
        }
        catch (OperationCanceledException)
        {
            note = L.T("Upload cancelled");
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or IOException or InvalidDataException
                                      or UnauthorizedAccessException or InvalidOperationException)
        {
            note = L.F("Upload failed: {0}", e.Message);
        }
        // Upload state is cleared before the note so its repaint shows the drop area again.
        sharePercent = -1;
        shareStop.Dispose();
        shareStop = null;
        Note(note);
    }
    #endregion

    // WM_WINDOWPOSCHANGED: the astronaut follows the bar while it moves.
    IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == 0x0047 && Astronaut.Host == this) Astronaut.Follow();
        // Returns zero without setting handled, so the message goes on to normal processing.
        return IntPtr.Zero;
    }
}
