/// <summary>Per-program internet blocks through Windows Firewall, and the elevated script runner.</summary>
static class NetBlock
{
    public static HashSet<string> Blocked() => new(StringComparer.OrdinalIgnoreCase);
    public static List<(string, string)> Apps(HashSet<string> blocked) => [];
    public static string Script(string path = null, bool block = false) => "";
    public static Task<bool> Run(string script) => Task.FromResult(false);
}
