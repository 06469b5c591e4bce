/// <summary>The bar's countdown timer.</summary>
static class Countdown
{
    public static event Action Done;

    static bool running, rang, idle = true;
    // While running, the end is a TickCount64 stamp, so clock changes do not move it; while
    // paused, what was left is kept as it stood.
    static long endsAt;
    static TimeSpan left;
    static System.Threading.Timer timer;
    // Every start, pause and reset counts up, so a ring already on its way for an earlier run is
    // dropped.
    static int run;

    public static bool Running => running;
    public static bool Idle => idle;
    public static bool Rang => rang;
    public static TimeSpan Left => running ? TimeSpan.FromMilliseconds(Math.Max(0, endsAt - Environment.TickCount64)) : left;

    public static void Start(TimeSpan length)
    {
        if (running) return;
        // Only a paused countdown resumes; an idle one, or one that already rang, starts over.
        if (idle || rang) left = length;
        idle = rang = false;
        running = true;
        endsAt = Environment.TickCount64 + (long)left.TotalMilliseconds;
        // Start is called on the UI thread, so its context is where Done is raised. Without one
        // (the tests) the ring runs on the timer's thread.
        SynchronizationContext ui = SynchronizationContext.Current;
        int mine = ++run;
        timer?.Dispose();
        timer = new System.Threading.Timer(_ =>
        {
            if (ui != null) ui.Post(_ => Ring(mine), null);
            else Ring(mine);
        }, null, left, Timeout.InfiniteTimeSpan);
    }

    static void Ring(int mine)
    {
        if (mine != run) return;
        running = false;
        rang = true;
        left = TimeSpan.Zero;
        Done?.Invoke();
    }

    public static void Pause()
    {
        if (!running) return;
        left = Left;
        running = false;
        Stop();
    }

    public static void Reset()
    {
        running = rang = false;
        idle = true;
        left = TimeSpan.Zero;
        Stop();
    }

    static void Stop()
    {
        run++;
        timer?.Dispose();
        timer = null;
    }

    /// <summary>
    /// The panel shows two digits of minutes and seconds, so the length stays between one second
    /// and 99:59.
    /// </summary>
    public static int Step(int seconds, int delta) => Math.Clamp(seconds + delta, 1, 99 * 60 + 59);
}
