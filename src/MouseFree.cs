/// <summary>Frees the mouse from a game in front while the bar is open, and gives it back after.</summary>
static class MouseFree
{
    public static void Grab(Bar bar) { }
    public static void Release() { }
    public static void Forget() { }
    public static bool GameInFront() => false;
}
