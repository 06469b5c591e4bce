using Microsoft.Win32;

/// <summary>Windows' per-program flag "Disable fullscreen optimizations".</summary>
static class Fso
{
    // The compatibility tab keeps its settings here, one value per exe path, its data the flags.
    const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    const string Flag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    public static bool OffFor(string exe) => Has(Registry.CurrentUser, exe);
    public static bool OffForAllUsers(string exe) => Has(Registry.LocalMachine, exe);

    public static void TurnOn(string exe)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(Layers, true);
        if (key?.GetValue(exe) is not string data) return;
        string rest = Without(data);
        if (rest == null) key.DeleteValue(exe, false);
        else key.SetValue(exe, rest);
    }

    static bool Has(RegistryKey root, string exe)
    {
        using RegistryKey key = root.OpenSubKey(Layers);
        return key?.GetValue(exe) is string data && data.Split(' ').Contains(Flag, StringComparer.OrdinalIgnoreCase);
    }

    // The flags are separated by spaces and led by markers such as "~", which mean nothing alone,
    // so when only markers are left the value goes (null).
    internal static string Without(string data)
    {
        string[] rest = data.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(f => !f.Equals(Flag, StringComparison.OrdinalIgnoreCase)).ToArray();
        return rest.Any(f => f.Any(char.IsLetter)) ? string.Join(' ', rest) : null;
    }
}
