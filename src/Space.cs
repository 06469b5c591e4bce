using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>The starry background the dock can wear instead of its usual glass.</summary>
internal static class Space
{
    /// <summary>The two layers the background needs — its own star field, and one that twinkles — or null with any other background.</summary>
    public static (Rectangle Stars, Rectangle Twinkle)? Layers(double radius, int width, int height)
    {
        // Any other style, including an unset one, gets no layers, and the caller keeps the glass.
        if (Prefs.Current.SpaceStyle is "Stars" or "MilkyWay")
        {
            // The twinkle layer starts invisible, and only Twinkle brings it up.
            Rectangle stars = Layer(.9), twinkle = Layer(0);
            Paint(stars, twinkle, width, height);
            return (stars, twinkle);
        }
        return null;

        Rectangle Layer(double opacity) => new()
        {
            Opacity = opacity, RadiusX = radius, RadiusY = radius, IsHitTestVisible = false,
        };
    }

    /// <summary>Draws (or redraws, at another size) both layers.</summary>
    public static void Paint(Rectangle stars, Rectangle twinkle, int width, int height)
    {
        var tint = Prefs.Current.GlassColor();
        // Fixed seeds draw the same sky every time, so a redraw at a new size doesn't reshuffle
        // the stars.
        stars.Fill = new ImageBrush(Field(width, height, tint, Prefs.Current.SpaceStyle == "MilkyWay", 7)) { Stretch = Stretch.UniformToFill };
        twinkle.Fill = new ImageBrush(Bright(width, height, tint, 11)) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>The bright stars glow in and out so the background doesn't stand still, stopped again when it isn't being watched.</summary>
    public static void Twinkle(Rectangle? layer, bool on)
    {
        if (layer == null) return;
        if (!on)
        {
            // Clearing the animation is needed first; otherwise it keeps overriding the local
            // Opacity value.
            layer.BeginAnimation(UIElement.OpacityProperty, null);
            layer.Opacity = 0;
            return;
        }
        // Among stars, a little flicker is hardly noticeable — and it writes every pixel again every frame — so it's slow and drawn a few times a second rather than it eating the dock.
        var glow = new DoubleAnimation(.15, 1, TimeSpan.FromSeconds(2.4))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase(),
        };
        // At 8 frames a second, the 2.4-second glide still looks smooth enough, at far less cost.
        Timeline.SetDesiredFrameRate(glow, 8);
        layer.BeginAnimation(UIElement.OpacityProperty, glow);
    }

    /// <summary>Blended closer to one colour than the other, by how much asked for.</summary>
    private static Color Mix(Color a, Color b, double t)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>All the faint stars; and, lying behind them, a band of them for the Milky Way.</summary>
    private static ImageSource Field(int w, int h, Color tint, bool milkyWay, int seed)
    {
        var rng = new Random(seed);
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen())
        {
            if (milkyWay)
            {
                var lighter = Mix(tint, Colors.White, .45);     // the Milky Way is never a pure white
                // The band is tilted 16 degrees about the centre, and Pop must undo it before the
                // faint stars are drawn.
                g.PushTransform(new RotateTransform(-16, w / 2d, h / 2d));
                var glow = new RadialGradientBrush(Color.FromArgb(110, lighter.R, lighter.G, lighter.B),
                    Color.FromArgb(0, lighter.R, lighter.G, lighter.B));
                g.DrawEllipse(glow, null, new Point(w / 2d, h / 2d), w * .75, h * .28);
                // For example, a 400 by 100 field gives 160 band stars and, below, 57 faint ones.
                for (int i = 0; i < w * h / 250; i++)
                {
                    // Distributed normally — many in the middle of the band, fewer out at the fade.
                    double off = (rng.NextDouble() + rng.NextDouble() + rng.NextDouble() - 1.5) * h * .16;
                    double r = .45;
                    var star = new SolidColorBrush(Color.FromArgb((byte)rng.Next(30, 110), 255, 255, 255));
                    g.DrawEllipse(star, null, new Point(rng.NextDouble() * w, h / 2d + off), r, r);
                }
                g.Pop();
            }
            for (int i = 0; i < w * h / 700; i++)
            {
                var c = Mix(Colors.White, tint, rng.NextDouble() * .35);    // mostly white, some tinted
                g.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)rng.Next(70, 230), c.R, c.G, c.B)),
                    null, new Point(rng.NextDouble() * w, rng.NextDouble() * h), .35 + rng.NextDouble() * .8, .35 + rng.NextDouble() * .8);
            }
        }
        return Render(visual, w, h);
    }

    /// <summary>The few stars that glow and fade against the dimmer field behind them.</summary>
    private static ImageSource Bright(int w, int h, Color tint, int seed)
    {
        var rng = new Random(seed);
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen())
        {
            // At least 8, so that even a small dock has some that twinkle.
            int count = Math.Max(8, w * h / 9000);     // a handful — enough to watch them come and go
            for (int i = 0; i < count; i++)
            {
                var c = Mix(Colors.White, tint, .25);
                var center = new Point(rng.NextDouble() * w, rng.NextDouble() * h);
                g.DrawEllipse(new RadialGradientBrush(Color.FromArgb(150, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)),
                    null, center, 4, 4);
                g.DrawEllipse(Brushes.White, null, center, 1.1, 1.1);
            }
        }
        return Render(visual, w, h);
    }

    /// <summary>Rendered once into a frozen bitmap a TileBrush can repeat.</summary>
    private static ImageSource Render(Visual v, int w, int h)
    {
        // 96 dpi makes one pixel one unit, so the bitmap matches the width and height in size.
        RenderTargetBitmap bmp = new(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        // Frozen, it can be shared between threads and costs nothing to keep.
        bmp.Freeze();
        return bmp;
    }
}
