using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GlassNotifier.Symmetric;
using Xunit;

/// <summary>The tests play the phone: a client of their own on loopback, speaking the sealed link.</summary>
public class PhoneTests : IDisposable
{
    readonly Prefs saved = Prefs.Current;

    public PhoneTests()
    {
        // Prefs are marked read-only before each test swaps in fresh ones with the phone link on.
        Prefs.ReadOnly = true;
        Prefs.Current = new Prefs { PhoneOn = true };
        // UI callbacks run inline, so their effects are visible as soon as a reply arrives.
        Phone.Ui = a => a();
        Phone.Start();
    }

    /// <summary>
    /// One test sets CodeMs to 0, so it is restored here.
    /// </summary>
    public void Dispose() { Prefs.Current = saved; Phone.CodeMs = 120_000; }

    /// <summary>Passes writes through, flipping the last byte (the frame's tag) once armed.</summary>
    sealed class Flip(Stream inner) : Stream
    {
        public bool Armed;
        /// <summary>
        /// The write goes through a copy, so the caller's buffer stays unchanged.
        /// </summary>
        public override void Write(byte[] b, int at, int n) { var copy = b[at..(at + n)]; if (Armed) copy[^1] ^= 1; inner.Write(copy); }
        public override int Read(byte[] b, int at, int n) => inner.Read(b, at, n);
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    /// <summary>A new connection with a fresh key, as the app makes each time.</summary>
    static SealedLink Open(Func<Stream, Stream>? wrap = null)
    {
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, Phone.Port);
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Passing pc: false makes this end act as the phone side of the link.
        return new SealedLink(wrap?.Invoke(tcp.GetStream()) ?? tcp.GetStream(), key, pc: false);
    }

    static JsonNode Ask(SealedLink link, object request)
    {
        link.Send(JsonSerializer.SerializeToUtf8Bytes(request));
        return JsonNode.Parse(link.Receive())!;
    }

    static JsonNode Pair(SealedLink link, string code) => Ask(link, new { kind = "pair", code, name = "Pixel" });

    static byte[] Proof(byte[] token, string who, SealedLink link) =>
        HMACSHA256.HashData(SHA256.HashData(token), (byte[])[.. System.Text.Encoding.ASCII.GetBytes(who), .. link.Transcript]);

    /// <summary>Pairs a phone, then opens a later connection that proves its token.</summary>
    static SealedLink Paired(Func<Stream, Stream>? wrap = null)
    {
        var code = Phone.NewCode().code;
        // The token from pairing on one connection is proved on a separate, later one.
        var token = Convert.FromBase64String((string)Pair(Open(), code)["token"]!);
        var link = Open(wrap);
        var ok = Ask(link, new { kind = "auth", proof = Proof(token, "phone", link) });
        Assert.Equal("ok", (string)ok["kind"]!);
        // The PC proves the same token back.
        Assert.Equal(Proof(token, "pc", link), Convert.FromBase64String((string)ok["proof"]!));
        return link;
    }

    [Fact]
    public void Pairing_with_the_right_code_keeps_the_token_hash_and_the_code_works_once()
    {
        var (code, check) = Phone.NewCode();
        var link = Open();
        // The PC check the app computes from the key this PC sent is the one the PC shows.
        Assert.Equal(check, Phone.Check(code, link.Peer));
        var r = Pair(link, code);
        Assert.Equal("paired", (string)r["kind"]!);
        var device = Assert.Single(Prefs.Current.Phones);
        Assert.Equal("Pixel", device.Name);
        // Only the lowercase hex SHA-256 of the token is kept, never the token.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String((string)r["token"]!))), device.TokenHash);
        // The code is used up: it is cleared, a second pairing with it is refused, and no second
        // phone is added.
        Assert.Null(Phone.Code);
        Assert.Equal("refused", (string)Pair(Open(), code)["kind"]!);
        Assert.Single(Prefs.Current.Phones);
    }

    [Fact]
    public void A_wrong_code_is_refused_and_voids_the_code_and_an_expired_one_is_refused()
    {
        var (code, _) = Phone.NewCode();
        // The wrong code is always different from the real one.
        var wrong = code == "000000" ? "000001" : "000000";
        Assert.Equal("refused", (string)Pair(Open(), wrong)["kind"]!);
        // One wrong try voids the code, so the right code is refused afterwards.
        Assert.Equal("refused", (string)Pair(Open(), code)["kind"]!);
        // With CodeMs at 0, a new code has already expired.
        Phone.CodeMs = 0;
        code = Phone.NewCode().code;
        Assert.Equal("refused", (string)Pair(Open(), code)["kind"]!);
        Assert.Empty(Prefs.Current.Phones);
    }

    [Fact]
    public void An_unknown_token_is_refused_and_a_removed_phone_loses_access()
    {
        var stranger = Open();
        var r = Ask(stranger, new { kind = "auth", proof = Proof(RandomNumberGenerator.GetBytes(32), "phone", stranger) });
        Assert.Equal("refused", (string)r["kind"]!);
        // After a refusal the PC closes the link, so the next read fails.
        Assert.ThrowsAny<IOException>(() => stranger.Receive());

        Phone.Info = () => """{"kind":"info"}""";
        var link = Paired();
        Assert.Equal("info", (string)Ask(link, new { kind = "info" })["kind"]!);
        // Removing the phone from prefs cuts its open link on the next request.
        Prefs.Current.Phones = [];
        Assert.ThrowsAny<IOException>(() => Ask(link, new { kind = "info" }));
    }

    [Fact]
    public void A_command_reaches_Command_and_its_answer_comes_back()
    {
        var got = new List<(string, double, string)>();
        Phone.Command = (what, v, id) => { got.Add((what, v, id)); return what == "output"; };
        var link = Paired();
        Assert.True((bool)Ask(link, new { kind = "command", what = "output", value = 0.5, id = "dev1" })["ok"]!);
        Assert.False((bool)Ask(link, new { kind = "command", what = "nonsense" })["ok"]!);
        // A missing value and id arrive as 0 and "".
        Assert.Equal([("output", 0.5, "dev1"), ("nonsense", 0, "")], got);
    }

    [Fact]
    public void State_hands_back_the_song_key_the_phone_returns()
    {
        var asked = new List<string>();
        Phone.State = last => { asked.Add(last); return ("""{"kind":"state","cover":"art"}""", "song-1"); };
        var link = Paired();
        var first = Ask(link, new { kind = "state" });
        Assert.Equal("art", (string)first["cover"]!);
        Ask(link, new { kind = "state", song = (string)first["song"]! });
        // The first state request passes null; the next passes the song key from the previous
        // reply.
        Assert.Equal([null, "song-1"], asked);
    }

    [Fact]
    public void A_clip_arrives_whole_and_a_missing_one_says_so()
    {
        var path = Path.GetTempFileName();
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(path, bytes);
        try
        {
            Phone.ClipPath = name => name == "a.mp4" ? path : null;
            var link = Paired();
            var head = Ask(link, new { kind = "clip", name = "a.mp4" });
            Assert.Equal(bytes.Length, (long)head["size"]!);
            var got = new List<byte>();
            while (got.Count < bytes.Length) got.AddRange(link.Receive());
            Assert.Equal(bytes, got);
            // A name ClipPath does not know gives size -1.
            Assert.Equal(-1, (long)Ask(link, new { kind = "clip", name = "gone.mp4" })["size"]!);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void A_tampered_frame_ends_the_connection_and_runs_nothing()
    {
        var ran = false;
        Phone.Command = (_, _, _) => ran = true;
        Flip flip = null!;
        var link = Paired(wrap: s => flip = new Flip(s));
        // Arming only after pairing and auth means the command frame is the only one tampered
        // with.
        flip.Armed = true;
        Assert.ThrowsAny<IOException>(() => Ask(link, new { kind = "command", what = "play" }));
        Assert.False(ran);
    }
}
