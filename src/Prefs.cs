/// <summary>
/// GlassDock's preferences. Every new field has a default, so adding one never
/// resets the user's file.
/// </summary>
class Prefs
{
    /// <summary>
    /// Lists start empty rather than null, so Parse can copy them in when a file lacks them.
    /// </summary>
    public List<AppEntry> Apps { get; set; } = [];

    public double Tint { get; set; } = 1.0;
    public string Color { get; set; } = "#3C3C4B";   // HTML/CSS hex
    public string Edge { get; set; } = "Bottom";     // Bottom | Left | Right | Top
    /// <summary>
    /// Only Left and Right count as side edges; any other string counts as horizontal.
    /// </summary>
    public bool Side => Edge is "Left" or "Right";   // the bar runs on the long axis
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? Top { get => null; set { if (value == true) Edge = "Top"; } }   // v1 spelling — reads, then migrates
    public string Align { get; set; } = "Center";
    public string Animation { get; set; } = "Slide";
    public double Speed { get; set; } = 1.0;
    /// <summary>
    /// The bytes are virtual-key codes read in order: 0x11 Ctrl, 0x10 Shift, 0x4D M.
    /// </summary>
    public byte[] Mute { get; set; } = [0x11, 0x10, 0x4D];    // Ctrl+Shift+M
    public byte[] Deafen { get; set; } = [0x11, 0x10, 0x44];  // Ctrl+Shift+D
    public bool ShareKnown { get; set; }             // set once Share's default has been applied
    public string SpaceStyle { get; set; } = "Stars";
    public bool Astronaut { get; set; }              // off by default
    public bool Sounds { get; set; } = true;
    public string QuickPlace { get; set; } = "Bar";
    public Dictionary<string, string[]> AdBlockSaved { get; set; } = [];
    public bool BigText { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public double Zoom => BigText ? 1.25 : 1;        // 25% larger
    public byte[] Hotkey { get; set; } = [0x7B];      // F12
    public bool PhoneOn { get; set; }   // off until someone pairs a phone
    /// <summary>
    /// Stats and Share start hidden on a new file.
    /// </summary>
    public List<string> HiddenModules { get; set; } = ["Stats", "Share"];
    public bool Shows(string module) => !HiddenModules.Contains(module);
    public List<Upload> Uploads { get; set; } = []; // what has been shared
    public bool ReplayAlwaysOn { get; set; } = true;
    /// <summary>UI language code.</summary>
    public string Language { get; set; } = "en";
    /// <summary>The newest release the user has already been told about ("": never).</summary>
    public string UpdateToldAbout { get; set; } = "";
    public int TimerSeconds { get; set; } = 300;   // the timer's last number, five minutes by default
    public bool TimerSound { get; set; } = true;   // on by default
    public List<PhoneDevice> Phones { get; set; } = [];   // who may drive the panel from another screen

    #region I/O
    // per user: %AppData%\GlassDock\apps.json
    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GlassDock", "apps.json");
    public static Prefs Current = new();
    public static bool ReadOnly;  // when set, Save never overwrites the user's file

    /// <summary>Reads the preferences file (apps.json), seeding defaults
    /// once. Returns whether an existing file was read; parse failures back the
    /// file up (*.bad.json) and re-seed rather than crash the shell.</summary>
    public static bool Load()
    {
        // A literal null document parses to null and is handled like a damaged file.
        try { Current = Parse(File.ReadAllText(FilePath)) ?? throw new System.Text.Json.JsonException("empty"); return true; }
        catch (FileNotFoundException) { }                 // first run: seed defaults below
        catch (DirectoryNotFoundException) { }
        catch (System.Text.Json.JsonException)
        {
            // Keep the user's file recoverable instead of silently discarding it.
            File.Move(FilePath, Path.ChangeExtension(FilePath, ".bad.json"), true);
        }
        // ShareKnown is set here because the default HiddenModules already hides Share.
        Current = new() { Apps = { new("Explorer", @"C:\Windows\explorer.exe") }, ShareKnown = true };
        // Spotify: the win32 installer's known location first, else the first store app
        // whose name mentions it.
        var classic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Spotify\Spotify.exe");
        if (File.Exists(classic)) Current.Apps.Add(new("Spotify", classic));
        else
        {
            var store = Catalog.StoreApps().FirstOrDefault(a => a.Name.Contains("Spotify", StringComparison.OrdinalIgnoreCase));
            if (store != null) Current.Apps.Add(store);
        }
        // Seeded defaults stay in memory only; nothing is written until Save is called.
        return false;
    }

    public void Save()
    {
        if (ReadOnly)
            return;
        // Creating the folder is needed on first run, when apps.json's directory may not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // If writing the .tmp fails, apps.json is left unchanged.
        File.Move(tmp, FilePath, true);   // atomic replace: a half-written file re-seeds on next boot
    }
    #endregion

    #region Derived
    public System.Windows.Media.Brush GlassBrush(double opacity)
    {
        // A calm vertical wash: the user's color darkening to a quarter of it
        // near the bottom.
        var c = GlassColor();
        var brush = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromArgb(110, c.R, c.G, c.B),
            System.Windows.Media.Color.FromArgb(150, (byte)(c.R / 4), (byte)(c.G / 4), (byte)(c.B / 4)), 90);
        brush.Opacity = opacity;
        return brush;
    }
    public System.Windows.Media.Color GlassColor()
    {
        // ColorConverter also accepts named colors as well as hex.
        try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Color); }
        catch (Exception) { return System.Windows.Media.Color.FromRgb(60, 60, 75); }   // bad string: the default's neutral dark
    }

    /// <summary>
    /// Deserializes a preferences document, tolerating the two shapes it has had:
    /// the bare app array (v2-early) and the current object. Returns null when the
    /// JSON is not a preferences document at all.
    /// </summary>
    public static Prefs? Parse(string json)
    {
        // A document starting with '[' is the old shape and gets default values for every other
        // field.
        var prefs = json.TrimStart().StartsWith('[')
            ? new Prefs { Apps = System.Text.Json.JsonSerializer.Deserialize<List<AppEntry>>(json)! }
            : System.Text.Json.JsonSerializer.Deserialize<Prefs>(json);
        if (prefs is null) return null;

        var fresh = new Prefs();
        // Every field takes its default when the file lacks it — reflection rather
        // than a hand-kept list that forgot a field (and froze it on null forever).
        foreach (var p in typeof(Prefs).GetProperties().Where(x => x.CanRead && x.CanWrite && x.GetValue(prefs) == null))
            p.SetValue(prefs, p.GetValue(fresh));
        // Nulls inside the lists (an entry like {"Name": null}) fail later
        // as NullReference on the UI thread; drop them here instead.
        prefs.Apps.RemoveAll(a => a == null || a.Path == null || a.Name == null);
        // Uploads whose link Share.Link rejects are also dropped.
        prefs.Uploads.RemoveAll(u => u == null || u.Name == null || Share.Link(u.Url) == null);
        prefs.Phones.RemoveAll(d => d == null || d.Name == null || d.TokenHash == null);
        // Files from before Share existed get it hidden once, and the flag keeps a user who later
        // shows it from having it hidden again.
        if (!prefs.ShareKnown)
        {
            if (!prefs.HiddenModules.Contains("Share")) prefs.HiddenModules.Add("Share");
            prefs.ShareKnown = true;
        }
        return prefs;
    }
    #endregion
}
