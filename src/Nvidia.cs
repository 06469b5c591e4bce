using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

/// <summary>
/// The NVIDIA overlay: its shortcuts and Instant Replay. NVIDIA documents neither place read here.
/// The overlay keeps its settings under the key below as 4-byte little-endian binary values (a
/// shortcut as NameCount plus Name0, Name1... each a virtual-key code, modifiers first; the
/// Instant Replay length as DVRBufferLen in seconds), as public tools that read them show. Its
/// running state is reached through the local web server the overlay runs for its own pages.
/// </summary>
static class Nvidia
{
    internal const string Settings = @"Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS";

    /// <summary>The overlay writes its settings key when it is installed, and every member below reads it.</summary>
    public static bool Installed
    {
        get
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings);
            return key != null;
        }
    }

    // "NVIDIA Overlay" is the NVIDIA app's overlay, "NVIDIA Share" the older GeForce Experience's.
    public static bool OverlayRunning => new[] { "NVIDIA Overlay", "NVIDIA Share" }.Any(name =>
    {
        Process[] found = Process.GetProcessesByName(name);
        foreach (Process p in found) p.Dispose();
        return found.Length > 0;
    });

    /// <summary>
    /// Runs in the background, as the replay watch calls it on the UI thread. A failure, or no
    /// server to ask, is let go: the watch asks again at its next check.
    /// </summary>
    public static void KeepReplayOn() => Task.Run(async () =>
    {
        try
        {
            if ((await Call(HttpMethod.Get, "InstantReplay/Enable"))?["status"] is JsonValue v && v.TryGetValue(out bool on) && on) return;
            await Call(HttpMethod.Post, "InstantReplay/Enable", new JsonObject { ["status"] = true });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException
                                      or UnauthorizedAccessException or InvalidOperationException) { }
    });

    // A start of the overlay is noticed within seconds; while it runs, Instant Replay is checked
    // twice a minute.
    public static TimeSpan NextCheck(bool alive) => TimeSpan.FromSeconds(alive ? 30 : 5);

    public static bool Press(string key)
    {
        using RegistryKey k = Registry.CurrentUser.OpenSubKey(Settings);
        if (k == null || Number(k, key + "Count") is not int count || count <= 0) return false;
        var vks = new byte[count];
        for (int i = 0; i < count; i++)
        {
            if (Number(k, key + i) is not int vk || vk is <= 0 or > 255) return false;
            vks[i] = (byte)vk;
        }
        QuickActions.Press(vks);
        return true;
    }

    public static int ReplaySeconds
    {
        get
        {
            using RegistryKey k = Registry.CurrentUser.OpenSubKey(Settings);
            return k == null ? 0 : Number(k, "DVRBufferLen") ?? 0;
        }
    }

    // The choices the Guide names, from 30 seconds to 10 minutes.
    public static readonly int[] Lengths = [30, 60, 120, 180, 300, 600];

    public static string Length(int seconds)
    {
        if (seconds < 60) return L.F("{0} sec", seconds);
        string minutes = (seconds / 60.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return minutes == "1" ? L.T("1 min") : L.F("{0} min", minutes);
    }

    /// <summary>
    /// The stored length is what the overlay starts with. A running overlay holds its own copy, so
    /// the new length is also handed to its local server; with no server running the overlay takes
    /// the stored one when it next starts.
    /// </summary>
    public static async Task SetReplaySeconds(int seconds)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Settings, true)
                ?? throw new InvalidOperationException(L.T("NVIDIA's overlay settings weren't found.")))
                k.SetValue("DVRBufferLen", BitConverter.GetBytes(seconds), RegistryValueKind.Binary);
            if (Server() == null) return;
            // The settings go back whole with only the length changed, so quality and the rest stay.
            JsonNode now = await Call(HttpMethod.Get, "InstantReplay/Settings") ?? throw new JsonException();
            now["replayLengthSeconds"] = seconds;
            await Call(HttpMethod.Post, "InstantReplay/Settings", now);
        }
        // Bar.Pick shows these as the message of an error it catches.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(e.Message, e);
        }
    }

    // A DWORD written as binary by the overlay, or as a DWORD by hand.
    static int? Number(RegistryKey k, string name) => k.GetValue(name) switch
    {
        byte[] b when b.Length >= 4 => BitConverter.ToInt32(b),
        int i => i,
        _ => null
    };

    record Local(int Port, string Secret);

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// While the overlay's server runs it publishes its port and a secret as JSON in this named
    /// shared memory, padded with zeros; null when there is none.
    /// </summary>
    static Local Server()
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting("{8BA1E16C-FC54-4595-9782-E370A5FBE8DA}", MemoryMappedFileRights.Read);
            using var view = map.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            string text = new StreamReader(view, Encoding.UTF8).ReadToEnd().Split('\0')[0];
            return JsonSerializer.Deserialize<Local>(text, JsonSerializerOptions.Web);
        }
        catch (FileNotFoundException) { return null; }
    }

    static async Task<JsonNode> Call(HttpMethod method, string path, JsonNode body = null)
    {
        Local server = Server() ?? throw new InvalidOperationException(L.T("NVIDIA's overlay settings weren't found."));
        using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{server.Port}/ShadowPlay/v.1.0/{path}");
        request.Headers.TryAddWithoutValidation("X_LOCAL_SECURITY_COOKIE", server.Secret);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        string text = await response.Content.ReadAsStringAsync();
        return text.Length > 0 ? JsonNode.Parse(text) : null;
    }
}
