using System;
using System.Collections.Generic;
using System.Linq;

namespace GlassDock;

internal record QuickAction(string Label, Action Run, bool On = false, System.Windows.Media.ImageSource Icon = null);

internal static class QuickActions
{
    /// <summary>
    /// Every preset and site button is built just to test for one, so this runs the same matching
    /// as For.
    /// </summary>
    public static bool HasOwnControls(AppEntry a) => For(a).Any();

    public static IEnumerable<QuickAction> For(AppEntry a) => Presets(a)
        .Concat((a.Sites ?? new()).Select(s => new QuickAction(s.Name, () => Program.Open(a.Path, "\"" + s.Url.Replace("\"", "%22") + "\"", s.Name))));

    static IEnumerable<QuickAction> Presets(AppEntry a)
    {
        // The match uses both the display name and the executable's file name, lowercased, so a
        // renamed entry still finds its preset. The first matching branch wins.
        var key = (a.Name + " " + System.IO.Path.GetFileNameWithoutExtension(a.Path)).ToLowerInvariant();

        if (key.Contains("spotify")) return SpotifyActions();
        if (key.Contains("discord")) return new[]
        {
            new QuickAction(L.T("Mute"), () => Press(Prefs.Current.Mute)),
            new QuickAction(L.T("Deafen"), () => Press(Prefs.Current.Deafen)),
        };

        if (key.Contains("firefox")) return Shell(("New tab", "firefox.exe", "-new-tab about:newtab"),
                                                  ("New window", "firefox.exe", "-new-window"),
                                                  ("Private", "firefox.exe", "-private-window"));
        if (key.Contains("chrome")) return Shell(("New window", "chrome.exe", "--new-window"),
                                                 ("Incognito", "chrome.exe", "--incognito"));
        if (key.Contains("edge")) return Shell(("New window", "msedge.exe", "--new-window"),
                                               ("InPrivate", "msedge.exe", "--inprivate"));
        if (key.Contains("steam")) return Shell(("Library", "steam://open/games", ""),
                                                ("Friends", "steam://open/friends", ""),
                                                ("Downloads", "steam://open/downloads", ""));

        return Array.Empty<QuickAction>();
    }

    static QuickAction[] Shell(params (string label, string exe, string args)[] list) => list
        .Select(x => new QuickAction(L.T(x.label), () => Program.Open(x.exe, x.args, x.label))).ToArray();

    static IEnumerable<QuickAction> SpotifyActions() => new[]
        {
            new QuickAction(L.T("Liked Songs"), () => Program.PlaySpotify(null, false)),
            new QuickAction(L.T("Shuffle Liked"), () => Program.PlaySpotify(null, true)),
        }
        .Concat(Spotify.Playlists.Select(p => new QuickAction(p, () => Program.PlaySpotify(p, false))));

    public static void Press(byte[] vks)
    {
        // Each key goes down in array order, so modifiers belong first in the array. An empty
        // array sends nothing.
        foreach (var v in vks) Native.keybd_event(v, ScanCode(v), 0, UIntPtr.Zero);
        // Keys are released in reverse order of pressing, so modifiers such as Ctrl stay down
        // until the main key is up, as a real chord would.
        foreach (var v in vks.Reverse()) Native.keybd_event(v, ScanCode(v), Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    /// <summary>
    /// Map type 0 turns a virtual-key code into a scan code, which is then sent with the key event.
    /// </summary>
    public static byte ScanCode(byte vk) => (byte)Native.MapVirtualKey(vk, 0);

    public static string KeyName(byte[] vks) => string.Join(" + ", vks.Select(v => v switch
    {
        Native.VK_CONTROL => "Ctrl", Native.VK_SHIFT => "Shift", Native.VK_MENU => "Alt", 5 => L.T("Mouse back button"), 6 => L.T("Mouse forward button"),
        _ => System.Windows.Input.KeyInterop.KeyFromVirtualKey(v).ToString(),
    }));
}
