using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GlassNotifier.Symmetric;

/// <summary>Listens for paired phones on the home Wi-Fi and hands their requests to PhoneCommands.</summary>
static class Phone
{
    public static Action<Action> Ui;
    public static Func<string, double, string, bool> Command;
    public static Func<string, (string json, string song)> State;
    public static Func<string> Info;
    public static Func<string, string> ClipPath;
    public static Func<string, string> Thumb;

    /// <summary>The one port the app connects to; the firewall rule opens it and nothing else.</summary>
    public const int Port = 47390;
    /// <summary>Part of the PC check, so an app that speaks another version shows another number.</summary>
    const byte Version = 1;
    const string RuleName = "GlassDock phone remote";

    /// <summary>How long a pairing code holds.</summary>
    internal static int CodeMs = 120_000;

    /// <summary>A pairing code with the key the PC sends while it is shown, so the PC check is known
    /// before the phone connects.</summary>
    record Pairing(string Code, ECDiffieHellman Key, long Until);

    static Pairing? pairing;
    static TcpListener? listener;
    static readonly object gate = new();

    /// <summary>Whether the last Start failed because the port could not be had, as when another program holds it.</summary>
    public static bool PortTaken { get; private set; }

    /// <summary>The code being shown, or null once it has expired, been used or been voided.</summary>
    public static string? Code => pairing is { } p && Environment.TickCount64 < p.Until ? p.Code : null;

    /// <summary>A new six-digit code, replacing any other, and the PC check that the app will show for it.</summary>
    public static (string code, string check) NewCode()
    {
        var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        pairing = new(code, key, Environment.TickCount64 + CodeMs);
        return (code, Check(code, key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The PC check: what the app computes from the typed code and the key this PC sent it.</summary>
    internal static string Check(string code, byte[] pcKey) =>
        (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData([Version, .. pcKey, .. Encoding.ASCII.GetBytes(code)])) % 10_000).ToString("D4");

    /// <summary>Whether Windows Firewall lets phones reach the port. Adding the missing rule asks Windows'
    /// Yes/No once; declining it or a failed script gives false.</summary>
    public static bool RuleOk()
    {
        // Reading the rules needs no elevation; only adding one does.
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;
        // A missing rule comes back as ERROR_FILE_NOT_FOUND, which .NET raises as FileNotFoundException.
        try { policy.Rules.Item(RuleName); return true; }
        catch (Exception e) when (e is FileNotFoundException or COMException) { }
        // Private networks only: a phone on a public network is not on the home Wi-Fi.
        return NetBlock.Run($"New-NetFirewallRule -DisplayName '{RuleName}' -Direction Inbound -Protocol TCP -LocalPort {Port} -Program {NetBlock.Quote(Environment.ProcessPath!)} -Profile Private -Action Allow | Out-Null").GetAwaiter().GetResult();
    }

    /// <summary>Starts listening; throws SocketException when the port cannot be had. Calling it again
    /// while listening does nothing.</summary>
    public static void Start()
    {
        lock (gate)
        {
            if (listener != null) return;
            var l = new TcpListener(IPAddress.Any, Port);
            try { l.Start(); PortTaken = false; }
            catch (SocketException) { PortTaken = true; throw; }
            listener = l;
            new Thread(() => Accept(l)) { IsBackground = true }.Start();
        }
    }

    /// <summary>Stops listening. Open connections end at their next request.</summary>
    public static void Stop()
    {
        lock (gate) { listener?.Stop(); listener = null; }
    }

    static void Accept(TcpListener l)
    {
        try
        {
            while (true)
            {
                var client = l.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }        // Stop closed the listener
        catch (ObjectDisposedException) { }
    }

    static T OnUi<T>(Func<T> f)
    {
        T result = default!;
        Ui(() => result = f());
        return result;
    }

    static void Reply(SealedLink link, object o) => link.Send(JsonSerializer.SerializeToUtf8Bytes(o));

    /// <summary>The HMAC that proves a paired token over this connection's handshake, keyed by the
    /// token's SHA-256, which is all the PC keeps.</summary>
    static byte[] Proof(string tokenHash, string who, SealedLink link) =>
        HMACSHA256.HashData(Convert.FromHexString(tokenHash), (byte[])[.. Encoding.ASCII.GetBytes(who), .. link.Transcript]);

    static bool Paired(string hash) => Prefs.Current.Phones.Any(d => d.TokenHash == hash);

    /// <summary>One phone's connection: pair or prove a token, then requests until it closes.</summary>
    static void Serve(TcpClient client)
    {
        using var _ = client;
        // Anything that goes wrong (a broken frame, a wrong key, a phone gone) ends this connection
        // only; an exception on this thread would otherwise take the program down.
        try
        {
            // A phone that vanished from the Wi-Fi without closing would hold this thread forever.
            client.ReceiveTimeout = 60_000;
            var p = pairing;
            bool shown = p != null && Environment.TickCount64 < p.Until;
            using var fresh = shown ? null : ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var link = new SealedLink(client.GetStream(), shown ? p!.Key : fresh!, pc: true);
            var hello = JsonNode.Parse(link.Receive())!;
            string? hash;
            if ((string?)hello["kind"] == "pair")
            {
                // The code works once, on a connection that got its key, and any try voids it, so nobody
                // can try codes until one fits ("New code" makes another). Its time is checked again
                // here, as the person may take a while to compare the numbers.
                bool taken = p != null && Interlocked.CompareExchange(ref pairing, null, p) == p;
                if (!taken || !shown || (string?)hello["code"] != p!.Code || Environment.TickCount64 >= p.Until) { Reply(link, new { kind = "refused" }); return; }
                var token = RandomNumberGenerator.GetBytes(32);
                hash = Convert.ToHexStringLower(SHA256.HashData(token));
                var device = new PhoneDevice((string?)hello["name"] ?? L.T("Phone"), hash, DateTime.Now);
                // A new list rather than Add, so connections reading the old one are never disturbed.
                Ui(() => { Prefs.Current.Phones = [.. Prefs.Current.Phones, device]; Prefs.Current.Save(); });
                Reply(link, new { kind = "paired", token = Convert.ToBase64String(token) });
            }
            else
            {
                var proof = Convert.FromBase64String((string?)hello["proof"] ?? "");
                hash = Prefs.Current.Phones.FirstOrDefault(d => CryptographicOperations.FixedTimeEquals(Proof(d.TokenHash, "phone", link), proof))?.TokenHash;
                if (hash == null) { Reply(link, new { kind = "refused" }); return; }
                // The PC proves the same token back, so the phone knows it reached this PC.
                Reply(link, new { kind = "ok", proof = Proof(hash, "pc", link) });
            }
            while (true)
            {
                var r = JsonNode.Parse(link.Receive())!;
                // Turning the remote off or removing the phone ends its access at its next request.
                if (listener == null || !Paired(hash)) return;
                var name = (string?)r["name"] ?? "";
                switch ((string?)r["kind"])
                {
                    case "state":
                        var (json, song) = OnUi(() => State((string?)r["song"]));
                        var state = JsonNode.Parse(json)!;
                        state["song"] = song;
                        link.Send(Encoding.UTF8.GetBytes(state.ToJsonString()));
                        break;
                    case "info":
                        link.Send(Encoding.UTF8.GetBytes(OnUi(Info)));
                        break;
                    case "command":
                        var what = (string?)r["what"] ?? "";
                        var value = (double?)r["value"] ?? 0;
                        var id = (string?)r["id"] ?? "";
                        Reply(link, new { kind = "command", what, ok = OnUi(() => Command(what, value, id)) });
                        break;
                    case "clip":
                        SendClip(link, name);
                        break;
                    case "thumb":
                        Reply(link, new { kind = "thumb", name, thumb = Thumb(name) });
                        break;
                    default:
                        return;
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>A header with the size (-1: no such clip), then the bytes in frames of 64 KB.</summary>
    static void SendClip(SealedLink link, string name)
    {
        var path = ClipPath(name);
        if (path == null || !File.Exists(path)) { Reply(link, new { kind = "clip", name, size = -1L }); return; }
        // NVIDIA may still be writing or tidying its folder, so the file is shared for both.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var size = file.Length;
        Reply(link, new { kind = "clip", name, size });
        var buffer = new byte[64 * 1024];
        for (long sent = 0; sent < size;)
        {
            var n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, size - sent));
            if (n == 0) return;   // the file shrank; the phone sees the clip is short
            link.Send(buffer.AsSpan(0, n));
            sent += n;
        }
    }
}
