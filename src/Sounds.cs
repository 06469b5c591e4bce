using System.IO;
using System.Media;

/// <summary>The little sounds the dock makes when it's opened and when it's closed.</summary>
internal static class Sounds
{
    // Built once, the first time it's needed, instead of at startup.
    private static readonly Lazy<SoundPlayer>
        click = new(() => Player(1500, 1000, .04, .22)),
        open = new(() => Player(520, 1040, .16, .16)),
        close = new(() => Player(980, 470, .13, .13)),
        alarm = new(() =>
        {
            var one = Wav(880, 880, .18, .30).ToArray();      // 16-bit mono, 44.1 kHz
            // The standard 44-byte header is dropped so that three copies of the samples can share
            // one header.
            var data = one.Length - 44;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(one, 0, 40);                              // header, up to the length of the data
            // 17640 is two pauses of 8820 bytes; 8820 bytes is 4410 samples of 16 bits, a tenth of
            // a second.
            w.Write(data * 3 + 17640);                        // plus two tenth-of-a-second pauses between them
            for (int i = 0; i < 3; i++)
            {
                w.Write(one, 44, data);
                if (i < 2) w.Write(new byte[8820]);
            }
            // The RIFF size at offset 4 is the whole file less its first 8 bytes.
            stream.Position = 4;
            w.Write((int)stream.Length - 8);                  // the file's own length, now it's known
            stream.Position = 0;
            var player = new SoundPlayer(stream);
            player.Load();
            return player;
        });

    public static void Click() => Play(click);
    public static void Open() => Play(open);
    public static void Close() => Play(close);
    public static void Alarm()
    {
        // The alarm skips the Sounds preference, so it plays even when the other sounds are turned
        // off.
        try { alarm.Value.Play(); }
        catch (InvalidOperationException) { }
    }

    private static void Play(Lazy<SoundPlayer> p)
    {
        // The preference is read on every call, so turning it off takes effect at once.
        if (!Prefs.Current.Sounds) return;
        try { p.Value.Play(); }
        catch (InvalidOperationException) { /* no device / sound off */ }
    }

    private static SoundPlayer Player(double f0, double f1, double seconds, double volume)
    {
        var p = new SoundPlayer(Wav(f0, f1, seconds, volume));
        p.Load();
        return p;
    }

    /// <summary>A tone gliding from one pitch to the other, fading out, as a whole 16-bit mono wave file at 44.1 kHz.</summary>
    public static MemoryStream Wav(double f0, double f1, double seconds, double volume)
    {
        // For example, 0.04 seconds gives 1764 samples, or 3528 bytes of data.
        int samples = (int)(44100 * seconds);
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("RIFF"u8);
        // 36 covers the rest of the header after the RIFF size field; the data chunk follows it.
        w.Write(36 + samples * 2);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);                                    // PCM
        w.Write((short)1);                                    // mono
        w.Write(44100);
        w.Write(88200);                                       // bytes a second
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(samples * 2);
        double phase = 0;
        for (int i = 0; i < samples; i++)
        {
            double t = (double)i / samples;
            // Phase is summed sample by sample, so the glide between pitches has no clicks from a
            // jumping phase.
            phase += 2 * Math.PI * (f0 + (f1 - f0) * t) / 44100;
            // 132.3 samples is 3 ms at 44.1 kHz; the squared fall ends at silence on the last
            // sample.
            double envelope = Math.Min(1, i / 132.3) * (1 - t) * (1 - t);   // a 3 ms rise, then a fall
            // The volume should be at most 1, or the sample overflows the 16-bit range.
            w.Write((short)(Math.Sin(phase) * envelope * volume * 32767));
        }
        stream.Position = 0;
        return stream;
    }
}
