using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;

// Ad blocking via device-independent WAN DNS: every physical adapter gets the
// AdGuard DNS servers, so ads are filtered on LAN, WiFi and mobile tethering alike.
// GlassDock runs elevated, so it can set and restore the servers itself. Changes are
// applied immediately and cleared on quit, so blocking can never be left behind.
static class AdBlock {
    public static readonly string[] Servers = ["94.140.14.14", "94.140.15.15", "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"];

    public record Adapter(string Id, int Index, bool V6, string[] Dns, string[] Static);

    // Physical adapters only. `withAdGuard` also keeps ones still carrying our DNS --
    // a cleared Wintun adapter must stay reachable so the change can be undone.
    static List<Adapter> Adapters(bool withAdGuard = false) {
        List<Adapter> found = [];
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || !nic.Supports(NetworkInterfaceComponent.IPv4)) continue;
            try {
                var props = nic.GetIPProperties();
                var stat = StaticDns(nic.Id);
                var up = nic.OperationalStatus == OperationalStatus.Up && props.GatewayAddresses.Count > 0;
                // Adapters that are down or have no gateway are skipped unless we are switching
                // off and they still hold our servers in the registry.
                if (!up && !(withAdGuard && Ours(stat))) continue;
                found.Add(new(nic.Id, props.GetIPv4Properties().Index, nic.Supports(NetworkInterfaceComponent.IPv6),
                    up ? [.. props.DnsAddresses.Select(a => a.ToString())] : stat, stat));
            } catch (NetworkInformationException) { }
        }
        return found;
    }

    // Manually configured servers (DHCP adapters report none) -- the "normal"
    // DNS to go back to, for a connection with an existing manual setup.
    static string[] StaticDns(string id) =>
        [.. new[] { "Tcpip", "Tcpip6" }
            .SelectMany(k => {
                using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{k}\Parameters\Interfaces\{id}");
                return (key?.GetValue("NameServer") as string ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
            })];

    // Our servers may carry an interface suffix from a saved setup ("...%7"),
    // so compare only the address part.
    static bool Ours(IEnumerable<string> dns) => dns.Any(d => d.Split('%')[0] == Servers[0]);

    /// <summary>
    /// Only adapters that are up are checked, so a disconnected adapter that still holds our
    /// servers does not count as on.
    /// </summary>
    public static bool IsOn => Ours(Adapters().SelectMany(a => a.Dns));

    // One script for every adapter -- on ? AdGuard : restore. The cache is
    // flushed once afterwards.
    public static string Script(IEnumerable<(int Index, bool V6, string[]? Static)> adapters, bool on)
    {
        static string List(IEnumerable<string> ips) => string.Join(",",
            ips.Select(s => IPAddress.TryParse(s, out var ip) ? ip : null).Where(ip => ip != null).Select(ip => $"'{ip}'"));
        var sb = new StringBuilder("$ErrorActionPreference='Stop'\n");
        foreach (var (index, v6, staticDns) in adapters)
        {
            // When switching on, only the first two (IPv4) servers are used unless the adapter
            // supports IPv6. When switching off, an empty or missing saved list gives "" and so a
            // reset.
            var ips = !on ? List(staticDns ?? []) : List(v6 ? Servers : Servers.Take(2));
            sb.AppendLine(ips.Length > 0
                ? $"Set-DnsClientServerAddress -InterfaceIndex {index} -ServerAddresses {ips}"
                : $"Set-DnsClientServerAddress -InterfaceIndex {index} -ResetServerAddresses");
        }
        sb.AppendLine("Clear-DnsClientCache");
        return sb.ToString();
    }

    // Restores every adapter that still carries our servers, using the server list
    // saved when blocking was switched on ("back to normal" DNS). Used while quitting.
    public static string OffScript()
    {
        var mine = Adapters(withAdGuard: true).Where(a => Ours(a.Dns) || Ours(a.Static)).ToList();
        // An empty string means there is nothing to run on quit.
        return mine.Count > 0
            ? Script(mine.Select(a => (a.Index, a.V6, Prefs.Current.AdBlockSaved.GetValueOrDefault(a.Id))), false) : "";
    }

    public static async Task<bool> Toggle()
    {
        var on = !IsOn;
        // Switching off touches only the adapters that carry our servers, as OffScript does.
        var adapters = Adapters(withAdGuard: !on).Where(a => on || Ours(a.Dns) || Ours(a.Static)).ToList();
        if (adapters.Count == 0) throw new InvalidOperationException(L.T("No network connection found."));
        var saved = Prefs.Current.AdBlockSaved;
        // Only the first run of the script changes state; if it fails, nothing is saved and the
        // old state is returned, so the caller sees no change.
        if (!await NetBlock.Run(Script(adapters.Select(a => (a.Index, a.V6, saved.GetValueOrDefault(a.Id))), on))) return !on;
        foreach (var a in adapters)
            if (on && a.Static.Length > 0 && !Ours(a.Static)) saved[a.Id] = a.Static;
            else if (!on || a.Static.Length == 0) saved.Remove(a.Id);
        Prefs.Current.Save();
        return on;
    }

    public static Action<bool>? Changed;
}
