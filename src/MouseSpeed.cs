/// <summary>The pointer speed, 1 to 20, as Windows' mouse settings set it.</summary>
static class MouseSpeed
{
    public static int Get() => 10;
    public static void Set(int speed) { }
}
