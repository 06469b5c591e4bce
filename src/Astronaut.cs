/*
 * Runs one shared, click-through, topmost animated astronaut window beside a host bar and moves it
 * to follow that bar. ShowFor checks the gate, creates the instance once, records the bar as Host
 * and calls Begin. Begin picks a pose from the screen edge and the audio output, shows and lays
 * out the scene, positions the window and starts the looping animations and the meter timer. Each
 * timer tick runs Listen, which reads the audio peak, switches between asleep and awake, and
 * drives the head nod and speaker pulse. Every animation started through Run is recorded in
 * running, so StopAll can clear the set before Restart rebuilds it and before Off hides the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

// Clicks pass through it (WS_EX_TRANSPARENT), the window is never activated (WS_EX_NOACTIVATE)
// and it stays out of Alt+Tab (WS_EX_TOOLWINDOW).
internal sealed class Astronaut : Window
{
    /// <summary>
    /// The bar the window is placed against. ShowFor sets it and Off clears it, and a non-null
    /// value is how Off knows the window is currently shown.
    /// </summary>
    public static Bar Host { get; private set; }
    /// <summary>
    /// The single instance. It is created on the first allowed ShowFor and survives hiding until
    /// Off(dispose: true) closes it.
    /// </summary>
    private static Astronaut it;

    /// <summary>
    /// Any edge other than "Top", "Left" or "Right", null included, falls to "Sit". For example,
    /// ("Right", false) gives ("Hold", "Speaker").
    /// </summary>
    public static (string place, string gear) Pose(string edge, bool headphones) =>
        (edge switch { "Top" => "Float", "Left" or "Right" => "Hold", _ => "Sit" },
         headphones ? "Headphones" : "Speaker");

    // Shown only when the user chose it, only on the primary monitor, and never over a game.
    internal static bool Allowed(bool on, bool primary, bool gameInFront) => on && primary && !gameInFront;

    /// <summary>
    /// The gate is checked on every call. A refused call returns without hiding an instance that is
    /// already visible, and an allowed call for another bar reruns Begin against it.
    /// </summary>
    public static void ShowFor(Bar bar)
    {
        if (!Allowed(Prefs.Current.Astronaut, bar.Screen.Primary, MouseFree.GameInFront()))
        {
            return;
        }

        it ??= new Astronaut();
        // Host is set before Begin because Place reads it to find the bar's window.
        Host = bar;
        it.Begin();
    }

    public static void Off(bool dispose = false)
    {
        if (it is null)
        {
            return;
        }

        // End runs only while a host is recorded, so a second Off does not stop and hide again,
        // but a dispose request still closes the window.
        if (Host is not null)
        {
            it.End();
        }

        Host = null;
        if (dispose)
        {
            it.Close();
            it = null;
        }
    }

    /// <summary>
    /// This is a no-op until the instance exists, and Place itself returns while Host is null.
    /// </summary>
    public static void Follow() => it?.Place();

    /// <summary>
    /// Logical size in device-independent units. Place multiplies it by the host's DPI scale to get
    /// physical pixels.
    /// </summary>
    private const double W = 170, H = 170;

    // ---------- Scene ----------

    private static readonly Brush Outline =
        Frozen(new SolidColorBrush(Color.FromArgb(150, 90, 100, 120)));
    private static readonly Brush Glow = Frozen(new SolidColorBrush(Color.FromRgb(120, 200, 255)));
    private static readonly Brush Dark = Frozen(new SolidColorBrush(Color.FromRgb(43, 49, 64)));

    /// <summary>
    /// Maps each pixel-art character to a packed 32-bit pixel that Sprite writes straight into a
    /// Bgra32 buffer. Any character not listed becomes 0, which is fully transparent in that
    /// format.
    /// </summary>
    private static readonly Dictionary<char, uint> Palette = new()
    {
        ['K'] = 0xFF1C2233, ['W'] = 0xFFF5F7FB, ['G'] = 0xFFC3CBD8, ['S'] = 0xFF8C96A8,
        ['R'] = 0xFFE2363C, ['B'] = 0xFF1F2F7A, ['b'] = 0xFF3552B8, ['L'] = 0xFFA9BCFF,
        ['Y'] = 0xFFD9DEE8, ['C'] = 0xFF78C8FF, ['g'] = 0xFF6EDC8C,
    };

    // Pixel art: each character is a colour from Palette, and '.' is transparent.
    internal static readonly string[] Helmet =
    {
        ".......KKKKKKKK.......", ".....KKWWWWWWWWKK.....", "....KWWWWWWWWWWWWK....",
        "...KWWWWWWWWWWWWWWK...", "..KWWWKKKKKKKKKKWWWK..", "..KWWKBBBBBBBBBBKWWK..",
        ".KWWKBBLLbbbbbbbBKWWK.", ".KWWKBLLbbbbbbbbBKWWK.", "KGWWKBLbbbbbbbbbBKWWGK",
        "KGWWKBbbbbbbbbbbBKWWGK", "KGWWKBbbbbbbbbbbBKWWGK", "KGWWKBbbbbbbbbbLBKWWGK",
        ".KWWKBBbbbbbbbLLBKWWK.", ".KWWWKBBBBBBBBBBKWWWK.", "..KGWWKKKKKKKKKKWWGK..",
        "..KGGWWWWWWWWWWWWGGK..", "...KGGGWWWWWWWWGGGK...", "....KKGGGGGGGGGGKK....",
        ".....KSSSSSSSSSSK.....", "......KKKKKKKKKK......",
    };

    /// <summary>
    /// Every row must be as wide as the first, because Sprite takes the width from row 0. Drawn at
    /// 2x, this 20×17 grid becomes 40×34.
    /// </summary>
    internal static readonly string[] Torso =
    {
        "..KKKKKKKKKKKKKKKK..", ".KSKWWWWWWWWWWWWKSK.", "KSSKWWWWWWWWWWWWKSSK",
        "KSSKWKKKKKKKKKWWKSSK", "KSSKWKYYCYRYgKWWKSSK", "KSSKWKYKKKKKYKWWKSSK",
        "KSSKWKYYYYYYYKWWKSSK", "KSSKWKKKKKKKKKWWKSSK", "KSSKWWWWWWWWWWWWKSSK",
        "KSSKGWWWWWWWWWWGKSSK", "KSSKRRRRRRRRRRRRKSSK", ".KSKGWKWWWWWWKWGKSK.",
        ".KKKGWWWWWWWWWWGKKK.", "...KGGWWWWWWWWGGK...", "...KGGGWWWWWWGGGK...",
        "...KKGGGGGGGGGGKK...", "....KKKKKKKKKKKK....",
    };

    /// <summary>
    /// At 5×14 this becomes 10×28 on screen. It is placed at x 4 (left) and x 46 (right, flipped).
    /// </summary>
    internal static readonly string[] Arm =
    {
        ".KKK.", "KWWWK", "KWWWK", "KGWWK", "KGWWK", "KRRRK", "KGWWK",
        "KGWWK", "KGWWK", "KKKKK", "KGWWK", "KWWWK", "KGWGK", ".KKK.",
    };

    /// <summary>
    /// At 7×12 this becomes 14×24, placed at x 16 and x 30 with y 56.
    /// </summary>
    internal static readonly string[] Leg =
    {
        "KWWWWWK", "KGWWWWK", "KGWWWWK", "KRRRRRK", "KGWWWWK", "KGWWWWK",
        "KGWWWWK", "KKKKKKK", "KWWWWWK", "KGWWWWK", "KGGGGGK", "KKKKKKK",
    };

    /// <summary>
    /// Each ear cup is 10×16 once drawn. The cups sit at x 2 and x 48, so their centres at 7 and 53
    /// match the ends of the headband arc.
    /// </summary>
    internal static readonly string[] Cup =
    {
        ".KKK.", "KCCCK", "KCWCK", "KCCCK", "KCCCK", "KCWCK", "KCCCK", ".KKK.",
    };

    /// <summary>
    /// Holds the figure and the speaker so the mirror flips them together. The stars and the sleep
    /// bubbles live outside it and are never mirrored.
    /// </summary>
    private readonly Canvas scene = new() { Width = W, Height = H };
    private readonly Canvas fig, head, speaker, zzz;
    private readonly ScaleTransform mirror = new();
    /// <summary>
    /// Rotation centres are in figure coordinates, because each Part wrapper sits at the origin.
    /// Arms turn at the shoulder: 9.5 is near the middle of the 10-wide sprite at x 4, and y 34 is
    /// just below its top at 31. Legs turn at the hip: 22.5 and 37.5 are near the middle of the
    /// 14-wide sprites at x 16 and x 30. Both tilt and nod use x 30, the centre of the 44-wide
    /// helmet and the 40-wide torso.
    /// </summary>
    private readonly RotateTransform tilt = new(0, 30, 45), nod = new(0, 30, 34), leftArm = new(0, 9.5, 34),
        rightArm = new(0, 50.5, 34), leftLeg = new(0, 22.5, 58), rightLeg = new(0, 37.5, 58);
    private readonly TranslateTransform bob = new(), speakerBob = new(), shoot = new();
    /// <summary>
    /// Scales around (16, 14), the centre of the 32×20 speaker box drawn at y 4.
    /// </summary>
    private readonly ScaleTransform speakerBeat = new(1, 1, 16, 14);
    /// <summary>
    /// The 4×4 light at (44, 18) is centred on the antenna line at x 46 and ends where that line
    /// starts, at y 22.
    /// </summary>
    private readonly Rectangle light = new() { Width = 4, Height = 4, Fill = Frozen(new SolidColorBrush(Color.FromRgb(255, 70, 70))) };
    private readonly UIElement phones;
    private readonly List<(Ellipse Ring, ScaleTransform Size)> rings = new();
    private readonly List<UIElement> stars = new();
    private readonly DispatcherTimer meter = new();
    /// <summary>
    /// Each (target, property) pair started through Run. StopAll detaches them all and empties the
    /// list.
    /// </summary>
    private readonly List<(IAnimatable Target, DependencyProperty Prop)> running = new();
    /// <summary>
    /// Stays zero until SourceInitialized, and Place does nothing while it is zero.
    /// </summary>
    private nint handle;
    private string place, gear;
    private bool asleep;
    /// <summary>
    /// quiet counts consecutive silent ticks while awake. sinceDeviceCheck counts ticks since the
    /// output device was last checked.
    /// </summary>
    private int quiet, sinceDeviceCheck;

    private Astronaut()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Width = W;
        Height = H;
        // This stops WPF hit-testing. The extended styles set below make the operating system pass
        // clicks through.
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Starts far off-screen, so the first Show appears out of view until Place moves the
        // window.
        Left = -2000;
        Top = -2000;
        // The native handle exists only from this event, which fires on the first Show. The
        // current extended style is read and the flags are ORed in, so styles already set for
        // transparency are kept.
        SourceInitialized += (_, _) =>
        {
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Native.SetWindowLong(handle,
                Native.GWL_EXSTYLE,
                Native.GetWindowLong(handle, Native.GWL_EXSTYLE)
                    | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        };

        speaker = new Canvas();
        head = new Canvas();
        fig = new Canvas();
        zzz = new Canvas();

        // The figure: the antenna with its light, legs, body, arms, and the head with headphones
        // (Arrange decides whether the headphones show).
        fig.Children.Add(new System.Windows.Shapes.Line
        { X1 = 46, Y1 = 30, X2 = 46, Y2 = 22, Stroke = Frozen(new SolidColorBrush(Color.FromRgb(28, 34, 51))), StrokeThickness = 2 });
        Add(fig, light, 44, 18);
        // Children are drawn in insertion order. The legs go before the torso so it covers their
        // tops, and the arms and head come after so they draw over it.
        Add(fig, Part(leftLeg, Sprite(Leg, 16, 56)));
        Add(fig, Part(rightLeg, Sprite(Leg, 30, 56, flip: true)));
        Add(fig, Sprite(Torso, 10, 28));
        Add(fig, Part(leftArm, Sprite(Arm, 4, 31)));
        Add(fig, Part(rightArm, Sprite(Arm, 46, 31, flip: true)));

        Add(head, Sprite(Helmet, 8, 0));
        var headset = new Canvas();
        // The arc runs from (7,22) to (53,22), which are the centres of the two ear cups.
        Add(headset, new System.Windows.Shapes.Path
        { Data = Geometry.Parse("M7,22 C7,-9 53,-9 53,22"), Stroke = Dark, StrokeThickness = 4 });
        Add(headset, Sprite(Cup, 2, 14));
        Add(headset, Sprite(Cup, 48, 14, flip: true));
        // Kept in phones so Arrange can collapse the whole headset.
        Add(head, phones = headset);
        head.RenderTransform = nod;
        Add(fig, head);
        // The figure is rotated by tilt first and then moved by bob.
        fig.RenderTransform = new TransformGroup { Children = { tilt, bob } };

        // Sound rings around the speaker.
        for (var i = 0; i < 2; i++)
        {
            // Each ring scales about a point near the middle of its 32×32 ellipse.
            var size = new ScaleTransform(1, 1, 16, 15);
            var ring = new Ellipse { Width = 32, Height = 32, Stroke = Glow, StrokeThickness = 1.5, Opacity = 0, RenderTransform = size };
            // The rings start invisible and are added before the speaker body, so the body draws
            // over them.
            Add(speaker, ring, 0, -2);
            rings.Add((ring, size));
        }

        Add(speaker, new System.Windows.Shapes.Path
        { Data = Geometry.Parse("M8,5 V1 H24 V5"), Stroke = Outline, StrokeThickness = 1.5 });
        Add(speaker, new Rectangle { Width = 32, Height = 20, RadiusX = 4, RadiusY = 4, Fill = Dark, Stroke = Glow, StrokeThickness = 0.8 }, 0, 4);
        // Two drivers, each 11 units wide, at x 3 and x 18. The 3-unit glow dot at x+4, y 12.5 is
        // centred on its driver at x+5.5, y 14.
        foreach (var x in new[] { 3.0, 18 })
        {
            Add(speaker, Dot(x, 8.5, 11, Frozen(new RadialGradientBrush(Color.FromRgb(110, 118, 135), Color.FromRgb(30, 34, 44)))));
            Add(speaker, Dot(x + 4, 12.5, 3, Glow));
        }
        speaker.RenderTransform = new TransformGroup { Children = { speakerBeat, speakerBob } };

        Add(scene, fig);
        Add(scene, speaker);
        scene.RenderTransform = mirror;

        // ---------- Background: stars ----------
        var bg = new Canvas { Width = W, Height = H };

        // One frozen geometry is shared by all five stars.
        var star = Frozen(Geometry.Parse("M0,-4 L1,-1 4,0 1,1 0,4 -1,1 -4,0 -1,-1Z"));
        // Each tuple is x, y and a uniform scale for one star.
        foreach (var (x, y, z) in new[] { (18.0, 30.0, 0.8), (150, 22, 1.1), (140, 120, 0.7), (26, 130, 1.0), (96, 12, 0.6) })
        {
            var s = new System.Windows.Shapes.Path { Data = star, Fill = Brushes.White,
                RenderTransform = new ScaleTransform(z, z), Opacity = 0.30 };
            Add(bg, s, x, y);
            stars.Add(s);
        }

        // A shooting star with a tail, flying from left to right.
        var shooting = new Canvas { RenderTransform = shoot };
        // The tail runs back from the head at the origin to (-28,-9). Its gradient goes from white
        // to transparent along the line, so the tail fades.
        Add(shooting, new System.Windows.Shapes.Line
        {
            X1 = 0, Y1 = 0, X2 = -28, Y2 = -9, StrokeThickness = 1.5,
            Stroke = Frozen(new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), new Point(0, 0), new Point(1, 0))),
        });
        Add(shooting, Dot(-1.5, -1.5, 3, Brushes.White));
        // Added before the scene so the figure draws over the shooting star.
        Add(bg, shooting);

        // Only the scene carries the mirror, so the stars keep their places on a right-edge bar.
        Add(bg, scene);

        // Sleep bubbles.
        for (var i = 0; i < 3; i++)
        {
            // The three letters grow from 9 to 12 to 15 points and step 6 units right and 6 up.
            // Restart animates them only while asleep.
            Add(zzz, new TextBlock
            {
                Text = "z", Foreground = Brushes.White, FontSize = 9 + 3 * i, FontWeight = FontWeights.Bold,
                Opacity = 0, RenderTransform = new TranslateTransform(),
            }, 6 * i, -6 * i);
        }
        Add(bg, zzz);

        Content = bg;
        // The timer is wired here but starts only in Begin.
        meter.Tick += (_, _) => Listen();
    }

    private void Begin()
    {
        (place, gear) = Pose(Prefs.Current.Edge, Audio.Headphones());
        asleep = !Playing();
        quiet = sinceDeviceCheck = 0;
        // Show runs before Place because the first Show creates the handle that Place needs.
        if (!IsVisible)
        {
            Show();
        }

        // Arrange sets the static angles and visibility, then Restart starts loops that read
        // place, gear and asleep.
        Arrange();
        Place();
        Restart();

        // A one-off greeting that lasts 1.9 s. The right arm swings up to about -150°, waves
        // between -125° and -165°, then returns to 0°.
        var wave = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.9) };
        foreach (var (s, a) in new[] { (0.0, 0), (0.3, -150), (0.55, -125), (0.8, -165), (1.05, -125), (1.3, -160), (1.9, 0) })
        {
            wave.KeyFrames.Add(new EasingDoubleKeyFrame(a, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(s)), new SineEase()));
        }
        // Started after Restart, because Restart calls StopAll and would cancel the wave.
        Run(rightArm, RotateTransform.AngleProperty, wave);
        // The fade-in on the window itself is not tracked in running. Each Begin starts it again
        // from 0.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400)));
        // Asleep, there is no voice to follow, so one reading a second is enough.
        meter.Interval = TimeSpan.FromMilliseconds(asleep ? 1000 : 66);
        meter.Start();
    }

    private void End()
    {
        // The timer stops first so no tick can restart animations after StopAll.
        meter.Stop();
        StopAll();
        Hide();
    }

    // ---------- Hearing ----------

    private bool Playing() => !Audio.Muted && Audio.Peak > 0.01;

    private void Listen()
    {
        // Muted output counts as silence. The 0.01 threshold below matches Playing.
        var voice = Audio.Muted ? 0f : Audio.Peak;

        // The output device is checked again every 3 s.
        if (++sinceDeviceCheck * meter.Interval.TotalSeconds >= 3)
        {
            // The product of ticks and interval reaches 3 after 46 ticks at 66 ms (46 × 0.066 =
            // 3.04) or after 3 ticks at 1 s. The counter is not reset when the interval changes,
            // so the first check after falling asleep can come on the very next tick.
            sinceDeviceCheck = 0;
            var want = Pose(Prefs.Current.Edge, Audio.Headphones()).gear;
            // Only the gear is refreshed here. The place stays as Begin set it.
            if (want != gear)
            {
                gear = want;
                Arrange();
                // Restart is needed because the speaker loops and rings depend on gear.
                Restart();
            }
        }

        if (asleep)
        {
            // While asleep, ticks come once a second and only the device check runs until sound
            // arrives.
            if (voice <= 0.01)
            {
                return;
            }

            asleep = false;
            quiet = 0;
            // Waking returns to fast ticks and rebuilds the loops for the awake state.
            meter.Interval = TimeSpan.FromMilliseconds(66);
            Restart();
        }
        else
        {
            // quiet increases only on silent ticks, so sleep begins on the 31st silent tick in a
            // row, about 31 × 66 ms ≈ 2 s.
            if (voice <= 0.01 && ++quiet > 30)
            {
                asleep = true;
                meter.Interval = TimeSpan.FromSeconds(1);
                Restart();
                return;
            }
            if (voice > 0.01)
            {
                quiet = 0;
            }

            // Awake: the voice makes the head nod, and the speaker pulses.
            var step = TimeSpan.FromMilliseconds(66);
            // Each tick animates from the current angle to -voice × 16 degrees over one tick, so a
            // peak of 0.5 tilts the head to -8°. With loop: false the pair is recorded only once,
            // not on every tick.
            Run(nod, RotateTransform.AngleProperty,
                Fps(new DoubleAnimation(-voice * 16, step)), loop: false);
            if (gear == "Speaker")
            {
                // Scale follows 1 + voice × 0.25, so a peak of 0.4 gives 1.1. Silence eases it
                // back to 1.
                var beat = Fps(new DoubleAnimation(1 + voice * 0.25, step));
                Run(speakerBeat, ScaleTransform.ScaleXProperty, beat, loop: false);
                Run(speakerBeat, ScaleTransform.ScaleYProperty, beat, loop: false);
            }
        }
    }

    // ---------- Placement ----------

    private void Arrange()
    {
        phones.Visibility = gear == "Headphones" ? Visibility.Visible : Visibility.Collapsed;
        speaker.Visibility = gear == "Speaker" ? Visibility.Visible : Visibility.Collapsed;
        // A right-edge bar mirrors the scene about its centre, so the figure faces the other way.
        mirror.ScaleX = Prefs.Current.Edge == "Right" ? -1 : 1;
        mirror.CenterX = W / 2;
        // Hold raises the left arm 112° and leans the body -14°. These are base values that show
        // whenever no animation holds the property.
        leftArm.Angle = place == "Hold" ? 112 : 0;
        tilt.Angle = place == "Hold" ? -14 : 0;

        // The tuple gives figure x, y, then speaker x, y, then sleep-bubble x, y.
        var (x, y, ex, ey, zx, zy) = place switch
        {
            "Float" => (55d, 30d, 112d, 64d, 104d, 24d),
            "Hold" => (22d, 46d, 100d, 118d, 78d, 40d),
            _ => (55d, 88d, 104d, 130d, 104d, 66d),
        };
        Canvas.SetLeft(fig, x);
        Canvas.SetTop(fig, y);
        Canvas.SetLeft(speaker, ex);
        Canvas.SetTop(speaker, ey);
        // The bubbles sit outside the mirrored scene so their text is not reversed. Their x is
        // flipped by hand, with 20 taken as their width. For example, Float's 104 becomes 170 -
        // 104 - 20 = 46.
        if (mirror.ScaleX < 0)
        {
            zx = W - zx - 20;
        }

        Canvas.SetLeft(zzz, zx);
        Canvas.SetTop(zzz, zy);
    }

    private void Place()
    {
        if (Host is null || handle == nint.Zero || Host.Handle == nint.Zero)
        {
            return;
        }

        // The host's window rectangle is in physical pixels, so the window size is scaled by DPI
        // before use.
        Native.GetWindowRect(Host.Handle, out var monitor);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Host);
        var sx = dpi.DpiScaleX;
        var w = (int)(W * sx);
        var h = (int)(H * sx);
        var bw = monitor.Right - monitor.Left;
        var bh = monitor.Bottom - monitor.Top;
        (int X, int Y) at = Prefs.Current.Edge switch
        {
            "Top" => (monitor.Left + bw * 4 / 5 - w / 2, monitor.Bottom - (int)(4 * sx)),
            "Left" => (monitor.Right - (int)(6 * sx), monitor.Top + bh / 4),
            "Right" => (monitor.Left - w + (int)(6 * sx), monitor.Top + bh / 4),
            _ => (monitor.Left + bw * 4 / 5 - w / 2, monitor.Top - h + (int)(20 * sx)),
        };
        // A handle value of -1 is HWND_TOPMOST. With SWP_NOSIZE, the zero width and height are
        // ignored.
        Native.SetWindowPos(handle, new nint(-1), at.X, at.Y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    private void Restart()
    {
        // StopAll runs first, so every loop is rebuilt only from the current place, gear and
        // asleep.
        StopAll();
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

        // Each loop runs forward and back forever, so one full cycle takes twice the given
        // seconds.
        DoubleAnimation Loop(double from, double to, double seconds, double begin = 0) =>
            Fps(new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
                BeginTime = TimeSpan.FromSeconds(begin),
            });

        for (var i = 0; i < stars.Count; i++)
        {
            // Star i has period 1.3 + 0.37i s and starts 0.4i s late. Star 4, for example, takes
            // 2.78 s each way and starts at 1.6 s, so the stars twinkle out of step.
            Run(stars[i], OpacityProperty, Loop(0.15, 1, 1.3 + i * 0.37, begin: i * 0.4));
        }

        // The antenna light blinks: full brightness for a fifth of each cycle, dimmed for the rest.
        var halo = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.6), RepeatBehavior = RepeatBehavior.Forever };
        halo.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromPercent(0)));
        halo.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.15, KeyTime.FromPercent(0.2)));
        Run(light, OpacityProperty, Fps(halo));

        // A rare fly-by: the star appears fully opaque, crosses, and stays away until the next
        // pass.
        foreach (var (prop, from, to) in new[]
        {
            (TranslateTransform.XProperty, -40d, 210d), (TranslateTransform.YProperty, 18d, 70d),
        })
        {
            // X and Y share this timing. Each jumps to its start, moves linearly to its end in 0.9
            // s, then holds there, off the right edge, for the rest of the 21 s cycle.
            var fly = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(21),
                RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(4),
            };
            fly.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fly.KeyFrames.Add(new LinearDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9))));
            Run(shoot, prop, Fps(fly));
        }
        // Before the 4 s BeginTime the base value applies, so this keeps the star left of the
        // visible area until the first pass.
        shoot.X = -100;

        // Swaying: in Float the body tilts, in Sit the legs swing, and outside Sit the figure
        // drifts up and down; all of it slower while asleep.
        if (place == "Float")
        {
            Run(tilt, RotateTransform.AngleProperty, Loop(-6, 6, asleep ? 6 : 4));
        }
        else if (place == "Sit")
        {
            Run(leftLeg, RotateTransform.AngleProperty, Loop(-14, 14, asleep ? 2.6 : 1.4));
            // The right leg runs in opposite phase to the left leg.
            Run(rightLeg, RotateTransform.AngleProperty, Loop(14, -14, asleep ? 2.6 : 1.4));
        }
        if (place != "Sit")
        {
            // Float and Hold both bob.
            Run(bob, TranslateTransform.YProperty, Loop(-4, 4, asleep ? 4 : 2.8));
        }

        // The speaker bobs gently.
        if (gear == "Speaker")
        {
            Run(speakerBob, TranslateTransform.YProperty, Loop(-3, 3, 2.3, begin: 0.5));
        }

        if (asleep)
        {
            // The head droops to a fixed 13° while asleep. The per-tick nod was already cleared by
            // StopAll.
            nod.Angle = 13;
            var i = 0;
            // Every child of zzz is a TextBlock. Each one rises 22 units over 2.4 s, starting 0.8
            // s after the previous one, so the three stay evenly spread.
            foreach (TextBlock z in zzz.Children)
            {
                var begin = TimeSpan.FromSeconds(i++ * 0.8);
                Run(z.RenderTransform as TranslateTransform, TranslateTransform.YProperty,
                    Fps(new DoubleAnimation(0, -22, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin }));
                var rise = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(2.4), RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
                rise.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                rise.KeyFrames.Add(new LinearDoubleKeyFrame(0.9, KeyTime.FromPercent(0.3)));
                rise.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                Run(z, OpacityProperty, Fps(rise));
            }
        }
        else
        {
            // While awake the base angle is 0, and Listen animates away from it.
            nod.Angle = 0;

            // Sound rings spread out from the speaker.
            if (gear == "Speaker")
            {
                for (var i = 0; i < rings.Count; i++)
                {
                    // Each ring is offset by 0.55 s, half of its 1.1 s cycle, so the two rings
                    // alternate. When the rings are not running they stay at their base opacity of
                    // 0.
                    var begin = TimeSpan.FromSeconds(i * 0.55);
                    var grow = Fps(new DoubleAnimation(0.7, 1.9, TimeSpan.FromSeconds(1.1)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin });
                    Run(rings[i].Size, ScaleTransform.ScaleXProperty, grow);
                    Run(rings[i].Size, ScaleTransform.ScaleYProperty, grow);
                    Run(rings[i].Ring, OpacityProperty, Fps(new DoubleAnimation(0.85, 0, TimeSpan.FromSeconds(1.1)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin }));
                }
            }
        }
    }

    // ---------- Helpers ----------

    private void Run(IAnimatable target, DependencyProperty prop, AnimationTimeline a, bool loop = true)
    {
        // A new animation on the same property replaces the one already running there.
        target.BeginAnimation(prop, a);

        // Looping animations are always recorded, and a pair listed twice is simply cleared twice.
        // Per-tick animations are recorded once.
        if (loop || !running.Contains((target, prop)))
        {
            running.Add((target, prop));
        }
    }

    private void StopAll()
    {
        foreach (var (target, prop) in running)
        {
            // A null animation detaches the clock, and the property goes back to its base value.
            target.BeginAnimation(prop, null);
        }

        running.Clear();
    }

    private static T Fps<T>(T a) where T : Timeline
    {
        // Asks WPF to render this timeline at 20 frames per second.
        Timeline.SetDesiredFrameRate(a, 20);
        return a;
    }

    private static T Frozen<T>(T f) where T : Freezable
    {
        // Frozen resources can no longer change and can be shared by the static fields and every
        // element.
        f.Freeze();
        return f;
    }

    private static Image Sprite(string[] art, double x, double y, bool flip = false)
    {
        // A 5×8 grid such as Cup gives a 5×8 bitmap, which is displayed at 10×16.
        var w = art[0].Length;
        var h = art.Length;
        var px = new uint[w * h];
        for (var yy = 0; yy < h; yy++)
        {
            for (var xx = 0; xx < w; xx++)
            {
                // flip reads each row right to left, which mirrors the sprite horizontally.
                px[yy * w + xx] = Palette.TryGetValue(art[yy][flip ? w - 1 - xx : xx], out var c) ? c : 0;
            }
        }

        // The stride is w × 4 bytes, one 32-bit pixel per column.
        var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        source.Freeze();
        var image = new Image { Source = source, Width = w * 2, Height = h * 2, Stretch = Stretch.Fill };
        // Nearest-neighbour scaling keeps the 2x pixels sharp instead of blurring them.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        Canvas.SetLeft(image, x);
        Canvas.SetTop(image, y);
        return image;
    }

    private static Ellipse Dot(double x, double y, double d, Brush fill)
    {
        // x and y give the top-left corner of the bounding box, not the centre.
        var dot = new Ellipse { Width = d, Height = d, Fill = fill };
        Canvas.SetLeft(dot, x);
        Canvas.SetTop(dot, y);
        return dot;
    }

    private static Canvas Part(Transform turn, params UIElement[] shapes)
    {
        // The wrapper stays at the canvas origin, so the transform's centre is given in the
        // parent's coordinates.
        var c = new Canvas { RenderTransform = turn };
        foreach (var s in shapes)
        {
            c.Children.Add(s);
        }

        return c;
    }

    private static void Add(Canvas c, UIElement e, double? x = null, double? y = null)
    {
        // Only the given coordinates are set. Sprites and dots keep the positions they already
        // carry.
        if (x is not null)
        {
            Canvas.SetLeft(e, x.Value);
        }

        if (y is not null)
        {
            Canvas.SetTop(e, y.Value);
        }

        c.Children.Add(e);
    }
}
