/// <summary>The NVIDIA overlay: its shortcuts and Instant Replay.</summary>
static class Nvidia
{
    public static bool Installed => false;
    public static bool OverlayRunning => false;
    public static void KeepReplayOn() { }
    public static TimeSpan NextCheck(bool alive) => TimeSpan.FromSeconds(5);
    public static bool Press(string key) => false;
    public static int ReplaySeconds => 0;
    public static readonly int[] Lengths = [];
    public static string Length(int seconds) => "";
    public static Task SetReplaySeconds(int seconds) => Task.CompletedTask;
}
