/// <summary>The pointer speed, 1 to 20, as Windows' mouse settings set it.</summary>
static class MouseSpeed
{
    public static int Get()
    {
        Native.SystemParametersInfo(Native.SPI_GETMOUSESPEED, 0, out int speed, 0);
        return speed;
    }

    // The speed is saved to the user's profile and announced, so it lasts past a sign-out and the
    // mouse settings page shows it.
    public static void Set(int speed) =>
        Native.SystemParametersInfo(Native.SPI_SETMOUSESPEED, 0, speed, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
}
