using System.Windows.Media.Imaging;

/// <summary>The remote panel: GlassDock's own view of commands + state. A paired
/// phone reads the state and sends the commands through here.</summary>
static class PhoneCommands
{
    /// <summary>
    /// Nulls are left out of the JSON, so an unchanged cover or a missing GPU is simply absent and
    /// the phone keeps what it had.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    // --- commands: the verbs a phone may send ---

    public static void Hook(System.Windows.Threading.Dispatcher ui)
    {
        // Phone traffic arrives off the UI thread, and Invoke blocks until the action has run on
        // the dispatcher.
        Phone.Ui = a => ui.Invoke(a);
        Phone.Command = Do;
        Phone.State = State;
        Phone.Info = Info;
        Phone.ClipPath = PcInfo.ClipPath;
        Phone.Thumb = PcInfo.Thumb;
        // The handler only raises a flag; the next State call does the read, so a burst of change
        // events costs a single read.
        Media.Changed += () => songChanged = true;
    }

    /// <summary>
    /// Returns false for an unknown verb or a target that is missing now, such as a device, an app,
    /// or a timeline with no length.
    /// </summary>
    static bool Do(string what, double v, string id)
    {
        switch (what)
        {
            case "play":    Media.PlayPause(); return true;
            case "next":    Media.Next(); return true;
            case "prev":    Media.Previous(); return true;
            case "shuffle": Media.ToggleShuffle(); return true;
            case "repeat":  Media.CycleRepeat(); return true;
            case "seek":
                // An empty or zero timeline means nothing is seekable, so the seek is refused.
                var (_, total) = Media.Timeline();
                if (total <= TimeSpan.Zero) return false;
                // The position is clamped to the song's length, so seeking 500 s into a 240 s song
                // lands at 240 s.
                Media.Seek(TimeSpan.FromSeconds(Math.Min(v, total.TotalSeconds)));
                return true;
            case "volume":  Audio.Volume = (float)v; return true;
            case "mute":    Audio.SpeakersMuted = !Audio.SpeakersMuted; return true;
            case "mic":
                // A null means there is no microphone to toggle.
                if (Audio.MicMuted is not { } micMuted) return false;
                Audio.MicMuted = !micMuted;
                return true;
            case "deafen":
                // A null means no Discord session was found, or it dropped out while being read.
                if (Deafened() is not { } deaf) return false;
                // WASAPI objects can vanish between calls: Discord restarting while the phone
                // drives it. Drop the grip so the next read asks again.
                try { discord!.Muted = !deaf; }
                catch (System.Runtime.InteropServices.COMException) { discordAt = 0; return false; }
                return true;
            case "clip":
                // At most one press per second: a second tap 400 ms after the first is refused and
                // does not restart the window.
                if (Environment.TickCount64 - clipAt < 1000) return false;
                clipAt = Environment.TickCount64;
                // The clip list is forgotten before the press so the next Info lists the new
                // replay.
                PcInfo.ForgetClips();
                return Nvidia.Press("DVRHKey");
            case "output":
            case "input":
                // The id must match a device of the requested kind, so an output id sent as
                // "input" is refused.
                var device = Audio.List(what == "input").FirstOrDefault(d => d.Id == id);
                if (device is null) return false;
                Audio.SetDefault(device.Id);
                return true;
            case "app":
                // Apps are matched by exact name; a name that has vanished returns false.
                var app = Audio.Apps().FirstOrDefault(a => a.Name == id);
                if (app is null) return false;
                app.Set((float)v);
                return true;
            case "mouse":   MouseSpeed.Set((int)v); return true;
            default:        return false;
        }
    }

    /// <summary>Whether Discord is deafened — it is not an endpoint, so only by
    /// its app session's name.</summary>
    static bool? Deafened()
    {
        // The session search runs at most every five seconds; between searches the cached session
        // is reused, and a zero stamp forces a search.
        if (Environment.TickCount64 - discordAt > 5000)
        {
            // Only the first session whose name contains "Discord" is used, ignoring case.
            discord = Audio.Apps().FirstOrDefault(a => a.Name.Contains("Discord", StringComparison.OrdinalIgnoreCase));
            discordAt = Environment.TickCount64;
        }
        try { return discord?.Muted; }
        catch (System.Runtime.InteropServices.COMException) { discord = null; return null; }
    }

    // --- state: whatever GlassDock knows ---

    static long            clipAt = -1000;           // rate-limits the clip press (1/sec)
    /// <summary>
    /// These are written by ReadSong and read by State; both run on whichever thread calls them.
    /// </summary>
    static string          title = "", artist = "";
    /// <summary>
    /// Starting with songChanged true makes the first State call read the song.
    /// </summary>
    static bool            songChanged = true, playing, shuffle, reading;
    static string          repeat = "none";
    static long            netAt; static (long down, long up) net;
    static string          down = "0 KB/s", up = "0 KB/s";
    static Audio.AppVolume? discord; static long discordAt;
    static string?         cover;

    /// <summary>
    /// This is async void, so a failed read is caught here: State would never see it, and it
    /// would end the program.
    /// </summary>
    static async void ReadSong()
    {
        // The flag is cleared before the await, so a change during the read sets it again and
        // triggers another read.
        reading = true; songChanged = false;
        try
        {
            var song = await Media.Get();
            (title, artist)  = (song != Media.Nothing ? song.Title ?? "" : "", song.Artist ?? "");
            (playing, shuffle, repeat) = (song.Playing, song.Shuffle, song.Repeat.ToString().ToLowerInvariant());
            // A cover that is not a BitmapSource becomes null, and the phone is then sent "" to
            // clear its art.
            cover = Jpeg(song.Cover as BitmapSource);
        }
        catch (Exception) { }          // the last song read stays until the next change
        finally { reading = false; }   // a failed read must not freeze the song forever
    }

    /// <summary>The cover as base64 JPEG, or null. Covers are mostly JPEG already, so
    /// re-encoding is near lossless.</summary>
    internal static string? Jpeg(BitmapSource? picture)
    {
        if (picture is null) return null;
        // Quality 80 keeps the base64 small enough to send with each state.
        var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(BitmapFrame.Create(picture));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>A state reading as JSON, with the song's key. The cover is sent only
    /// when the key differs from the one the caller passes back.</summary>
    internal static (string json, string song) State(string? lastSong)
    {
        if (songChanged && !reading) ReadSong();          // never racing a read still in flight
        // The cover length stands in for its content: a new cover of a different size changes the
        // key without comparing bytes.
        var song = title + "\n" + artist + "\n" + cover?.Length;   // title+artist+art size
        var (bytesDown, bytesUp) = Stats.Bytes();
        // The first call only takes a baseline; speeds stay "0 KB/s" until a later call.
        var t = Environment.TickCount64;  // steady: NTP/DST steps must not spike the speed
        // Speeds are recomputed only when at least 900 ms have passed, so two calls 100 ms apart
        // keep the previous figures instead of dividing by a tiny span.
        if (netAt == 0) { net = (bytesDown, bytesUp); netAt = t; }
        else if (t - netAt >= 900) { down = Stats.Speed(net.down, bytesDown, (t - netAt) / 1000.0); up = Stats.Speed(net.up, bytesUp, (t - netAt) / 1000.0); (net, netAt) = ((bytesDown, bytesUp), t); }

        var prefs = Prefs.Current;
        var gpu = Stats.ReadGpu();
        var (at, of) = Media.Timeline();
        return (System.Text.Json.JsonSerializer.Serialize(new
        {
            kind = "state",
            media = new
            {
                title, artist, playing, shuffle, repeat,
                position = (int)at.TotalSeconds,
                duration = (int)of.TotalSeconds
            },
            cover = song != lastSong ? cover ?? "" : null,   // null: keep the cached art
            volume = Math.Round(Audio.Volume, 2),
            muted = Audio.Muted,
            mic = Audio.MicMuted,
            deafened = Deafened(),
            nvidia = Nvidia.Installed,
            machine = new
            {
                cpu = Stats.Cpu(),
                ram = Stats.Ram(),
                gpu = gpu is null ? null : (object)new { use = gpu.Use, temp = gpu.Temp, mem = Stats.Gb(gpu.MemUsed, gpu.MemTotal) },
                down, up            // already formatted speeds
            },
            color = prefs.Color,
        }, Json), song);
    }

    /// <summary>
    /// Each app's volume is read inside a try, so a session that closes mid-listing is dropped
    /// rather than failing the whole document.
    /// </summary>
    internal static string Info() => System.Text.Json.JsonSerializer.Serialize(new
    {
        kind = "info",
        specs  = PcInfo.Specs().Select(r => new { label = r.Item1, value = r.Item2 }),
        out_   = Audio.List(false).Select(d => new { id = d.Id, name = d.Name, active = d.IsDefault }),
        in_    = Audio.List(true).Select(d => new { id = d.Id, name = d.Name, active = d.IsDefault }),
        apps   = Audio.Apps().Select(a => { try { return new { name = a.Name, volume = Math.Round(a.Volume, 2) }; }
                                            catch (System.Runtime.InteropServices.COMException) { return null; } })
                      .Where(a => a is not null),
        mouse  = MouseSpeed.Get(),
        clips  = PcInfo.Clips().Select(c => new { name = c.Name, size = c.Size, created = new DateTimeOffset(c.Time).ToUnixTimeSeconds() }),
    }, Json);
}

/// <summary>An app on the bar: its name and the program it starts.</summary>
internal record AppEntry(string Name, string Path)
{
    /// <summary>Web sites kept with the app.</summary>
    public List<Site>? Sites { get; set; }
}

/// <summary>A web site kept with an app.</summary>
internal record Site(string Name, string Url)
{
    /// <summary>The address as stored: http or https and a dotted host.
    /// Null for anything that is not a web address.</summary>
    public static string? Normalize(string? input)
    {
        // Blank or null input yields null.
        var text = input?.Trim() ?? "";
        if (text.Length == 0) return null;
        if (!text.Contains("://")) text = "https://" + text;
        // A host with no dot, such as "localhost", is rejected, as is any scheme other than http
        // or https.
        return System.Uri.TryCreate(text, System.UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http") && uri.Host.Contains('.')
            ? uri.AbsoluteUri : null;
    }
}
