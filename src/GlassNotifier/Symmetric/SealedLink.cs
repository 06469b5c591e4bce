using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GlassNotifier.Symmetric;

/// <summary>
/// One end of a sealed connection between the PC and a phone: an ECDH P-256 handshake, then
/// AES-GCM frames, with a key for each direction and a counter as the nonce.
/// </summary>
sealed class SealedLink
{
    /// <summary>No frame of this protocol comes near this; a larger length is garbage or an attack.</summary>
    const int Max = 16 << 20;

    readonly Stream stream;
    readonly AesGcm send, receive;
    long sent, received;

    /// <summary>The other end's public key (SubjectPublicKeyInfo), which the phone turns into the PC check.</summary>
    public byte[] Peer { get; }
    /// <summary>A hash of both hellos; a proof made over it cannot be reused on another connection.</summary>
    public byte[] Transcript { get; }

    /// <summary>Sends this end's hello, reads the other's and derives the keys. The PC passes its pairing
    /// key while a code is shown, else a fresh one; the phone's key is fresh for each connection.</summary>
    public SealedLink(Stream stream, ECDiffieHellman mine, bool pc)
    {
        this.stream = stream;
        // The random part makes the keys new even when the PC reuses its pairing key, so a recorded
        // connection cannot be replayed to it.
        byte[] hello = [.. RandomNumberGenerator.GetBytes(16), .. mine.ExportSubjectPublicKeyInfo()];
        Write(hello);
        var theirs = Read(256);
        Peer = theirs[16..];
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(Peer, out _);
        Transcript = SHA256.HashData(pc ? [.. hello, .. theirs] : [.. theirs, .. hello]);
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, mine.DeriveRawSecretAgreement(peer.PublicKey), 64, Transcript, "GlassDock phone link"u8.ToArray());
        // The first half seals what the phone sends, the second what the PC sends.
        var (phone, computer) = (new AesGcm(keys[..32], 16), new AesGcm(keys[32..], 16));
        (send, receive) = pc ? (computer, phone) : (phone, computer);
    }

    public void Send(ReadOnlySpan<byte> data)
    {
        var frame = new byte[data.Length + 16];
        send.Encrypt(Nonce(sent++), data, frame.AsSpan(0, data.Length), frame.AsSpan(data.Length));
        Write(frame);
    }

    /// <summary>The next frame, opened. A frame that was altered, replayed, dropped or reordered fails
    /// its tag against the expected counter and throws CryptographicException.</summary>
    public byte[] Receive()
    {
        var frame = Read(Max);
        if (frame.Length < 16) throw new InvalidDataException("short frame");
        var data = new byte[frame.Length - 16];
        receive.Decrypt(Nonce(received++), frame.AsSpan(0, data.Length), frame.AsSpan(data.Length), data);
        return data;
    }

    static byte[] Nonce(long counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    void Write(byte[] body)
    {
        // The length and the body go out in one write, so a frame is not split into two TCP sends.
        var bytes = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, body.Length);
        body.CopyTo(bytes, 4);
        stream.Write(bytes);
    }

    byte[] Read(int max)
    {
        Span<byte> head = stackalloc byte[4];
        stream.ReadExactly(head);
        var length = BinaryPrimitives.ReadInt32BigEndian(head);
        if (length < 0 || length > max) throw new InvalidDataException("frame too long");
        var body = new byte[length];
        stream.ReadExactly(body);
        return body;
    }
}
