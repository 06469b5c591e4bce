/// <summary>The PC's parts and its saved NVIDIA clips, for the phone.</summary>
static class PcInfo
{
    public record Clip(string Name, long Size, DateTime Time);

    public static List<(string, string)> Specs() => [];
    public static List<Clip> Clips() => [];
    public static void ForgetClips() { }
    public static string ClipPath(string name) => null;
    public static string Thumb(string name) => null;
}
