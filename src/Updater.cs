using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Downloads new versions of GlassDock from its site. latest.json names the file
/// and its checksum and carries a signature, so only a verified download is installed.
/// </summary>
static class Updater
{
    public const string Site = "https://updates.example/glassdock/";

    // The public half of the key that signs latest.json. A new file is installed
    // only when its signature checks out against this, so the site alone cannot
    // push an update.
    const string Key = "7Qnp9/Fxaomyx8v6hfP8iZ13JjeZxDZFwMHrRo8/QiObGmqzqN1dY3LUmOF8jJq+Gd9kx9CTbEEVMb3ppatgzMkjJl63KXASEhyycRKoeMOAdSm4PpkfSRO1Dr6vp480Xnlc9jorAXtN0GjrXwo/uJ6b74VIt+XidcSJijzlMf4GDujCWut0+SlwVMNbDlutJo2+ZMzYMroAFIv3TwpQAuzoETd2QpXnR0Zou8e1ZK+tB7Roc8D8KN31xazTpOiB3Dw3ZhXVYa/WE8XIur0LV/bDS9xYmBohWCe2wEIhWQMeMxmPu3swFKk3QoWeDSDIIF7fkxmbBwPVwPuIuYzE6j74PTDSkoD9NfSJDLif2SwGyifXYiMDXOHcuVkVhlm/rOv15VhQOwJuS0cq6Fxojgk0ulKgzJls7lVXCvs0Mo0kCzjxY/mnVW9U1CrWr+eyVhPJph40YU5TbOvHI8nUZ6Fvixggboo3QjnK5ItDg6FfMDUG0OS5mXD0UWJUHqZp";

    public static Version Current => Assembly.GetExecutingAssembly().GetName().Version!;

    static HttpClient Http(bool download = false)
    {
        // Downloads have no overall timeout because a large file on a slow link may take a long
        // time; the read loop instead guards each read.
        var http = new HttpClient { Timeout = download ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GlassDock-updater");
        return http;
    }

    static bool IsHash(string? s) => s != null && Regex.IsMatch(s, "^[0-9A-Fa-f]{64}$");

    /// <summary>Asks the site for the newest version, or returns null when this is the newest.</summary>
    public static async Task<Release?> Check()
    {
        using var http = Http();
        // Parse throws on malformed or unsigned data, so Check surfaces that as an exception
        // rather than returning null.
        var r = Parse(await http.GetStringAsync(Site + "latest.json"));
        return r.Version > Current ? r : null;
    }

    public static Release Parse(string latestJson)
    {
        using var doc = JsonDocument.Parse(latestJson);
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetString();
        var file = root.GetProperty("file").GetString();
        var hash = root.GetProperty("sha256").GetString();
        // Optional, so a site that has not produced one still parses; an entry
        // whose signature does not check out is rejected just the same.
        string? sig = root.TryGetProperty("sig", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        // The file name pattern keeps the download URL inside Site, since no slashes or dots-only
        // paths can match. The signature is checked after shape checks.
        if (file is null || !Regex.IsMatch(file, @"^GlassDock-[0-9.]+\.exe$") || !IsHash(hash) || !Signed(version, file, hash!, sig))
            throw new InvalidDataException("latest.json is invalid.");
        // Version.Parse throws if version is missing or malformed, but only after the signature
        // already covered that text.
        return new Release(Version.Parse(version!), Site + file, hash!);
    }

    // Covers version, file name and checksum together, so none of the three can be
    // changed or mixed and matched without breaking the signature.
    static bool Signed(string? version, string file, string hash, string? sig)
    {
        using var rsa = RSA.Create();
        // Exponent 65537 is fixed and only the modulus comes from Key.
        rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Key), Exponent = new byte[] { 1, 0, 1 } });
        // The signed text is version, file and hash joined by newlines; a missing sig becomes an
        // empty signature, which fails to verify.
        try { return rsa.VerifyData(Encoding.ASCII.GetBytes($"{version}\n{file}\n{hash}"), Convert.FromBase64String(sig ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch (FormatException) { return false; }
    }

    /// <summary>Downloads and verifies the new version, then relaunches into it. Never returns.</summary>
    public static async Task Install(Release r, IProgress<int> percent)
    {
        if (Program.FakeUpdate)
            throw new InvalidOperationException(L.T("Test only: nothing was installed."));
        // Only ever fetched from GlassDock's own site, and only if the checksum matches.
        if (!r.ExeUrl.StartsWith(Site, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("The download isn't from GlassDock's site."));
        var exe = Environment.ProcessPath!;
        // A sibling GlassDock.dll means a framework-dependent build, where swapping only the exe
        // would leave the rest mismatched.
        if (File.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "GlassDock.dll")))
            throw new InvalidOperationException(L.T("This is a development build; updates replace the single-file version you share."));

        using var http = Http(download: true);
        var fresh = exe + ".new"; var old = exe + ".old";
        using (var response = await http.GetAsync(r.ExeUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1;
            long done = 0;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(fresh))
            {
                var buffer = new byte[81920];
                while (true)
                {
                    // A new 30-second token is created for each read, so only a stall ends the
                    // download, not its total length.
                    using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    int n; try { n = await input.ReadAsync(buffer, stall.Token); }
                    catch (OperationCanceledException) { throw new IOException(L.T("The download stopped. Please try again.")); }
                    if (n == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, n));
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    // Progress is reported only when the server sends a length; otherwise the bar
                    // gets no updates.
                    if (total > 0) percent?.Report((int)(done * 100 / total));
                }
            }
            // The hash is computed over the bytes as they are written, so the file is never reread
            // before the check.
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(r.Hash, StringComparison.OrdinalIgnoreCase))
            { File.Delete(fresh); throw new InvalidDataException(L.T("The download didn't match its checksum, so nothing was changed.")); }
        }

        // The running exe can be renamed but not overwritten, so it moves aside to .old and the
        // new file takes its name. If that second move fails, the old file goes back.
        File.Delete(old);
        File.Move(exe, old);
        try { File.Move(fresh, exe); }
        catch { File.Move(old, exe); throw; }

        // The new process starts before this one exits; its CleanUp removes .old once this process
        // releases it.
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        Environment.Exit(0);
    }

    /// <summary>Removes leftovers from a previous update in the background.</summary>
    public static void CleanUp() => Task.Run(async () =>
    {
        try { File.Delete(Environment.ProcessPath! + ".new"); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var old = Environment.ProcessPath! + ".old";
        // Deletion is retried for up to about 10 seconds, because the old process may still hold
        // the file.
        for (int i = 0; i < 20 && File.Exists(old); i++)
        {
            try { File.Delete(old); } catch (IOException) { await Task.Delay(500); } catch (UnauthorizedAccessException) { await Task.Delay(500); }
        }
    });

    public record Release(Version Version, string ExeUrl, string Hash);
}
