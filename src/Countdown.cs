/// <summary>The bar's countdown timer.</summary>
static class Countdown
{
    public static event Action Done;
    public static bool Running => false;
    public static bool Idle => true;
    public static bool Rang => false;
    public static TimeSpan Left => TimeSpan.Zero;
    public static void Start(TimeSpan length) { }
    public static void Pause() { }
    public static void Reset() { }
    public static int Step(int seconds, int delta) => seconds;
}
