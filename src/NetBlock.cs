using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Per-program internet blocks through Windows Firewall, and the elevated script runner.</summary>
static class NetBlock
{
    // Every rule the program adds carries this group, so its own rules can be told from all others.
    const string Group = "GlassDock";

    /// <summary>
    /// The firewall's COM policy can be read without elevation, so this asks no Yes/No.
    /// </summary>
    public static HashSet<string> Blocked()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;
            // Direction 2 is outbound and action 0 is block.
            foreach (dynamic rule in policy.Rules)
            {
                string path = rule.ApplicationName;
                if (path != null && rule.Grouping == Group && rule.Direction == 2 && rule.Action == 0 && rule.Enabled) found.Add(path);
            }
        }
        // With the firewall service stopped the rules cannot be read, and no rule blocks anything.
        catch (System.Runtime.InteropServices.COMException) { }
        return found;
    }

    public static List<(string, string)> Apps(HashSet<string> blocked)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Environment.ProcessPath ?? "" };
        // A window whose program could not be read has no path and cannot be blocked.
        return OpenWindows.List().Select(w => w.Path).Concat(blocked)
            .Where(p => p != null && seen.Add(p))
            .Select(p => (Path.GetFileNameWithoutExtension(p), p)).ToList();
    }

    /// <summary>
    /// Blocks or unblocks one program; with no path it removes every rule of the program's own,
    /// which is also the teardown on exit. Removing reads the rules back by group, so it finds
    /// nothing to do rather than failing when there is none.
    /// </summary>
    public static string Script(string path = null, bool block = false)
    {
        string ours = $"Get-NetFirewallRule -Group '{Group}' -ErrorAction SilentlyContinue";
        if (block)
            return $"New-NetFirewallRule -DisplayName {Quote(Group + ": " + (path ?? throw new ArgumentNullException(nameof(path))))}"
                + $" -Group '{Group}' -Direction Outbound -Action Block -Program {Quote(path)}";
        return path == null
            ? $"{ours} | Remove-NetFirewallRule"
            // PowerShell's -eq ignores case, as Windows does for paths.
            : $"{ours} | Where-Object {{ ($_ | Get-NetFirewallApplicationFilter).Program -eq {Quote(path)} }} | Remove-NetFirewallRule";
    }

    /// <summary>
    /// A single-quoted PowerShell string takes everything literally except its quotes. PowerShell
    /// also reads the typographic single quotes as quotes, so each of them is doubled as well.
    /// </summary>
    internal static string Quote(string text) => "'" + Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    /// <summary>
    /// True when the script ran to its end without an error. Windows asks Yes/No first; a No
    /// comes back as the Win32Exception callers show, and any other failure to start as
    /// InvalidOperationException.
    /// </summary>
    public static async Task<bool> Run(string script)
    {
        // The script goes in encoded, so no quote or line in it can break the command line.
        var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand "
            + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process p;
        try
        {
            p = Process.Start(start);
        }
        // 1223 is ERROR_CANCELLED: the person answered No.
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode != 1223)
        {
            throw new InvalidOperationException(e.Message, e);
        }
        using (p ?? throw new InvalidOperationException(L.T("Windows didn't accept the change.")))
        {
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
    }
}
