/// <summary>Windows' per-program flag "Disable fullscreen optimizations".</summary>
static class Fso
{
    public static bool OffFor(string exe) => false;
    public static bool OffForAllUsers(string exe) => false;
    public static void TurnOn(string exe) { }
}
