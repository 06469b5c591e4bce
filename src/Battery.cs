using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

static class Battery {
    public record Device(string Name, string Kind, int Percent);

    // every battery-powered device the PC can see right now, each read once per call:
    // classic Bluetooth via what Windows reports, LE peripherals via GATT, vendor dongles over HID
    private static Task<List<Device>>? reading;
    private const byte LogiSw = 0x0D;
    public static IReadOnlyList<Device> Last => last;
    private static IReadOnlyList<Device> last = Array.Empty<Device>();
    /// <summary>
    /// The first Get after start runs a refresh: the stamp sits 120 s back, so crossing the 180 s
    /// limit needs only one more minute of uptime.
    /// </summary>
    private static long readAt = -120000;
    public static bool Stale => reading is null && Environment.TickCount64 - readAt > 180000;

    // one reader at a time, no matter how many refreshes overlap: a second query over Bluetooth or HID
    // while the first is mid-connect just stretches every one of them under the timeout
    public static async Task<IReadOnlyList<Device>> Get() {
        // Fresh and idle: the cached list is returned with no device touched.
        if (!Stale && reading is null) return last;
        // A caller arriving during a refresh joins the running task rather than starting another.
        var t = reading ??= Task.Run(ReadAll);
        try {
            // On timeout the previous list is kept and the read goes on in the background with its
            // result dropped; a fault inside ReadAll surfaces here through await t.
            if (await Task.WhenAny(t, Task.Delay(15000)) == t) last = await t;
        } finally {
            // Cleared and stamped even on timeout or fault, so a failed refresh also holds off the
            // next one for three minutes.
            reading = null;
            readAt = Environment.TickCount64;
        }
        return last;
    }
    /// <summary>
    /// Only these are swallowed per device or per source; anything else escapes ReadAll and fails
    /// the refresh.
    /// </summary>
    private static bool Expected(Exception e) => e is COMException or UnauthorizedAccessException
        or InvalidOperationException or ArgumentException or System.IO.IOException;

    private static async Task<List<Device>> ReadAll() {
        var found = new List<Device>();
        var seen = new HashSet<ulong>();
        Dictionary<ulong, int> levels;
        // A failed property query only loses the classic Bluetooth results and the LE shortcut;
        // GATT and HID still run.
        try { levels = PropertyLevels(); } catch (Exception e) when (Expected(e)) { levels = new(); }

        try {
            // FindAllAsync since FromId would cost a round trip per device sitting in the pairing list
            foreach (var i in await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected)))
                try {
                    using var c = await BluetoothDevice.FromIdAsync(i.Id);
                    // Classic devices are listed only when Windows reports a level for their
                    // address; there is no other source for them here.
                    if (c != null && levels.TryGetValue(c.BluetoothAddress, out int v) && seen.Add(c.BluetoothAddress))
                        found.Add(new(c.Name, KindOf(c.ClassOfDevice.RawValue), v));
                } catch (Exception e) when (Expected(e)) { }
        } catch (Exception e) when (Expected(e)) { }

        // LE peripherals: what Windows already reports for the address wins, GATT otherwise
        try {
            foreach (var i in await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected)))
                try {
                    using var c = await BluetoothLEDevice.FromIdAsync(i.Id);
                    // An address already listed from the classic pass is not read again over GATT.
                    if (c is null || c.ConnectionStatus != BluetoothConnectionStatus.Connected || seen.Contains(c.BluetoothAddress)) continue;
                    // the property query above already carries the level for the same address, so asking
                    // GATT again would only ever lose to it when both answers are on hand
                    int level = levels.TryGetValue(c.BluetoothAddress, out int known) ? known : await GattLevel(c);
                    // A negative level means no battery service or a failed read; the device is
                    // left out.
                    if (level >= 0 && seen.Add(c.BluetoothAddress))
                        found.Add(new(c.Name, KindOfLe(c.Appearance.RawValue), level));
                } catch (Exception e) when (Expected(e)) { }
        } catch (Exception e) when (Expected(e)) { }

        var hid = new List<string>();
        try { hid = HidPaths("hid#vid_"); } catch (Exception e) when (Expected(e)) { }
        // The HID readers run one after another on the same path list, with HyperX first, so any
        // duplicates from it come earliest.
        await HyperX(found, hid);
        await Logitech(found, hid);
        Razer(found, hid);

        // the same device can turn up over more than one path
        return found.DistinctBy(d => (d.Name.ToLowerInvariant(), d.Percent)).ToList();
    }

    /// <summary>
    /// The major class sits in bits 8-12 of the class of device: 4 is audio, 5 is peripheral.
    /// Within a peripheral, the minor field (bits 2-7) has bit 0x10 for keyboard and 0x20 for
    /// pointing; a plain 1 or 2 is taken as a gamepad. Example: 0x2540 has major 5 and minor 0x10,
    /// giving "keyboard".
    /// </summary>
    internal static string KindOf(uint cod) =>
        (cod >> 8 & 0x1F) == 4 ? "headset" :
        (cod >> 8 & 0x1F) == 5
            ? (cod >> 2 & 0x3F & 0x10) != 0 ? "keyboard" : (cod >> 2 & 0x3F & 0x20) != 0 ? "mouse" : (cod >> 2 & 0x3F) is 1 or 2 ? "gamepad" : ""
            : "";
    /// <summary>
    /// The appearance carries the category in the top ten bits and the subcategory in the low six.
    /// Example: 0x03C2 gives category 0x0F and sub 2, "mouse".
    /// </summary>
    internal static string KindOfLe(ushort a) => (a >> 6) switch {
        0x0F => (a & 0x3F) switch { 1 => "keyboard", 2 => "mouse", 3 or 4 => "gamepad", _ => "" },
        0x25 => "headset", _ => "",
    };

    internal static ulong AddressOf(string instanceId) {
        // The last run of exactly twelve hex digits is taken, so longer hex runs elsewhere in the
        // id are not mistaken for an address. No match yields 0, which callers skip.
        var m = Regex.Matches(instanceId ?? "", @"(?<![0-9A-Fa-f])[0-9A-Fa-f]{12}(?![0-9A-Fa-f])");
        return m.Count > 0 ? Convert.ToUInt64(m[^1].Value, 16) : 0;
    }

    // what Windows itself reports as each Bluetooth device's battery, keyed by address
    static readonly Guid LevelKey = new("104EA319-6EE2-4701-BD47-8DDBF425BBE5");
    private static Dictionary<ulong, int> PropertyLevels() {
        var result = new Dictionary<ulong, int>();
        var enumerator = SetupDiGetClassDevsW(0, null, 0, 6);  // present devices of every class
        if (enumerator == new IntPtr(-1)) return result;
        try {
            var info = new SP_DEVINFO_DATA { Size = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            var key = new DEVPROPKEY { Fmtid = LevelKey, Pid = 2 };
            var value = new byte[4]; var id = new StringBuilder(400);
            for (uint i = 0; SetupDiEnumDeviceInfo(enumerator, i, ref info); i++) {
                // Only the first byte of the value is used as the percent; ids not starting with
                // "BTH" are skipped.
                if (!SetupDiGetDevicePropertyW(enumerator, ref info, ref key, out _, value, (uint)value.Length, out uint needed, 0)
                    || needed < 1 || !SetupDiGetDeviceInstanceIdW(enumerator, ref info, id, id.Capacity, out _)
                    || !id.ToString().StartsWith("BTH", StringComparison.OrdinalIgnoreCase)) continue;
                var address = AddressOf(id.ToString());
                // A level above 100 is dropped; a repeated address keeps the last value seen.
                if (address != 0 && value[0] <= 100) result[address] = value[0];
            }
        } finally { SetupDiDestroyDeviceInfoList(enumerator); }
        return result;
    }

    // reply to the register that was asked: the HID path is shared, so anything else coming through is someone else's
    internal static int HyperXLevel(byte[] ask, int at, int match, byte[] r)
        => r.Length > at && r.AsSpan(0, match).SequenceEqual(ask.AsSpan(0, match)) && r[at] <= 100 ? r[at] : -1;
    // name, product id, usage page (0: any vendor page), request, offset of the level, bytes of the request the reply repeats
    internal static readonly (string, string, ushort, byte[], int, int)[] HyperXModels = [
        // Cloud II Core and Cloud III Wireless: usage page FF13, the level at byte 4
        ("HyperX Cloud II Core Wireless", "pid_0995", 0xFF13, [0x66, 0x89], 4, 2),
        ("HyperX Cloud III Wireless", "pid_0c9d", 0xFF13, [0x66, 0x89], 4, 2),
        ("HyperX Cloud III Wireless", "pid_05b7", 0xFF13, [0x66, 0x89], 4, 2),
        // original Cloud II Wireless: any vendor usage page, the level at byte 7
        ("HyperX Cloud II Wireless", "pid_018b", 0, [0x06, 0xff, 0xbb, 0x02], 7, 1),
        ("HyperX Cloud II Wireless", "pid_0696", 0, [0x06, 0xff, 0xbb, 0x02], 7, 1),
        // Cloud Stinger 2 Wireless: same request as the original Cloud II Wireless
        ("HyperX Cloud Stinger 2 Wireless", "pid_0d93", 0, [0x06, 0xff, 0xbb, 0x02], 7, 1),
        // Cloud Alpha Wireless: any vendor usage page, the level at byte 3
        ("HyperX Cloud Alpha Wireless", "pid_098d", 0, [0x21, 0xbb, 0x0b], 3, 1),
        // Cloud III S Wireless: usage page 01C0, the level at byte 6
        ("HyperX Cloud III S Wireless", "pid_06be", 0x01C0, [0x0c, 0x02, 0x03, 0x01, 0x00, 0x06], 6, 1),
    ];
    private static async Task HyperX(List<Device> found, List<string> hid) {
        foreach (var (name, pid, usagePage, ask, at, match) in HyperXModels)
            foreach (var path in hid.Where(p => p.Contains("hid#vid_03f0&" + pid, StringComparison.OrdinalIgnoreCase))) {
                try {
                    using var h = Open(path, true);
                    if (h is null || Caps(h) is not { } caps || caps.OutLen < ask.Length
                        || (usagePage == 0 ? caps.UsagePage < 0xFF00 : caps.UsagePage != usagePage)) continue;
                    using var fs = new System.IO.FileStream(h, System.IO.FileAccess.ReadWrite, 0, true);
                    // The output report is sized to the device's OutLen, with the request at the
                    // start and the rest zeros.
                    var question = new byte[caps.OutLen]; ask.CopyTo(question, 0);
                    for (int tries = 0; tries < 2; tries++) {
                        // A second try waits twice as long, 1 s then 2 s.
                        var answer = await Ask(fs, question, caps.InLen, r => HyperXLevel(ask, at, match, r) >= 0, tries == 0 ? 1000 : 2000);
                        if (answer != null) { found.Add(new(Product(h) ?? name, "headset", HyperXLevel(ask, at, match, answer))); return; }
                    }
                } catch (Exception e) when (Expected(e)) { }
            }
    }

    // HID++ 2.0 long report: report id, device number, feature index, function and software id, arguments
    internal static byte[] LogiAsk(byte device, byte feature, int function, params byte[] args) {
        // The low nibble of byte 3 is the software id, so replies can be matched back to this
        // sender; the function goes in the high nibble.
        var q = new byte[20]; q[0] = 0x11; q[1] = device; q[2] = feature; q[3] = (byte)((function << 4) | LogiSw);
        args.CopyTo(q, 4); return q;
    }
    // the reply on the shared usage page counts as ours when it closes over ours: our device number, our feature,
    // our function - or an error report naming them
    internal static bool LogiMine(byte[] q, byte[] r) => r.Length >= 7 && r[0] == 0x11 && r[1] == q[1]
        && ((r[2] == q[2] && r[3] == q[3]) || (r[2] == 0xFF && r[3] == q[2] && r[4] == q[3]));
    internal static int UnifiedPercent(byte soc, byte flags) =>
        soc <= 0 || soc > 100 ? (flags & 8) != 0 ? 100 : (flags & 4) != 0 ? 60 : (flags & 2) != 0 ? 20 : (flags & 1) != 0 ? 5 : -1 : soc;

    // battery voltage in mV to percent, linear between the knees
    static readonly (int Mv, int Pct)[] Curve = [
        (4150, 100), (4050, 90), (3970, 80), (3900, 70), (3840, 60),
        (3790, 50), (3760, 40), (3730, 30), (3700, 20), (3650, 10), (3500, 0),
    ];
    internal static int VoltPercent(int mv) {
        if (mv >= Curve[0].Mv) return 100;
        for (int i = 1; i < Curve.Length; i++)
            if (mv >= Curve[i].Mv)
                return Curve[i].Pct + (mv - Curve[i].Mv) * (Curve[i - 1].Pct - Curve[i].Pct) / (Curve[i - 1].Mv - Curve[i].Mv);
        return 0;
    }
    internal static string LogiKind(byte type) => type switch {
        0 or 2 => "keyboard", 3 or 4 or 5 => "mouse", 8 => "headset", 11 or 12 => "gamepad", _ => "",
    };

    // receivers and devices telling on usage page FF00
    static async Task Logitech(List<Device> found, List<string> hid) {
        foreach (var path in hid.Where(p => p.Contains("hid#vid_046d&", StringComparison.OrdinalIgnoreCase))) {
            using var h = Open(path, true);
            // Only the long-report HID++ collection is used: vendor page FF00, usage 2, 20-byte
            // output.
            if (h is null || Caps(h) is not { UsagePage: 0xFF00, Usage: 2, OutLen: 20 } caps) continue;
            FileStream fs;
            try { fs = new FileStream(h, System.IO.FileAccess.ReadWrite, 0, true); } catch (Exception e) when (Expected(e)) { continue; }
            using (fs)
                // the device itself (0xFF) and each receiver slot
                foreach (byte n in new byte[] { 0xFF, 1, 2, 3, 4, 5, 6 })
                    try { if (await LogiDevice(fs, caps.InLen, n) is { } d) found.Add(d); } catch (Exception e) when (Expected(e)) { }
        }
    }

    // one device number's answers: null for a dead slot or no battery, else the Device with its name and kind
    // (-1 percent when only the name was asked for)
    internal static async Task<Device?> LogiDevice(FileStream fs, int inLen, byte dev, bool nameOnly = false) {
        async Task<byte[]?> Request(byte feature, int function, params byte[] args) {
            var q = LogiAsk(dev, feature, function, args);
            var r = await Ask(fs, q, inLen, a => LogiMine(q, a), 250);
            // No answer in time ends the whole device through the catch below, which returns null.
            if (r is null) throw new TimeoutException();
            return r[2] == 0xFF ? null : r;  // error report: asleep, not paired, feature missing
        }
        // Feature index 0 means the feature is absent, the same as an error reply.
        async Task<byte> FeatureIndex(ushort id) { var r = await Request(0, 0, (byte)(id >> 8), (byte)id); return r == null ? (byte)0 : r[4]; }
        try {
            int pct = -1;
            if (!nameOnly) {
                byte f;
                // UNIFIED_BATTERY first, then BATTERY_STATUS, then BATTERY_VOLTAGE
                if ((f = await FeatureIndex(0x1004)) != 0 && await Request(f, 1) is { } u) pct = UnifiedPercent(u[4], u[5]);
                else if ((f = await FeatureIndex(0x1000)) != 0 && await Request(f, 0) is { } b) pct = b[4] is > 0 and <= 100 ? b[4] : -1;
                else if ((f = await FeatureIndex(0x1001)) != 0 && await Request(f, 0) is { } v) pct = VoltPercent(v[4] << 8 | v[5]);
                // A device that answers with no battery feature or no usable level is left out.
                if (pct < 0) return null;
            }
            var name = "Logitech device"; var kind = "";
            byte g;
            if ((g = await FeatureIndex(0x0005)) != 0 && await Request(g, 0) is { } count) {
                var s = new System.Text.StringBuilder();
                byte[]? c = null; int n = 0;
                do {
                    // The name comes in chunks of up to 16 bytes, asked for by the offset reached
                    // so far, and stops at the length reported first, or when a chunk is short or
                    // ends in a zero.
                    if (s.Length >= count[4] || (c = await Request(g, 1, (byte)s.Length)) is null) break;
                    n = Math.Min(16, count[4] - s.Length);
                    s.Append(System.Text.Encoding.ASCII.GetString(c, 4, n).TrimEnd('\0'));
                } while (c[4 + n - 1] != 0);
                if (s.Length > 0) name = s.ToString().Trim();
                if (await Request(g, 2) is { } t) kind = LogiKind(t[4]);
            }
            return new(name, kind, pct);
        } catch (TimeoutException) { return null; }
    }

    internal static byte[] RazerAsk(byte txn) {
        var report = new byte[91]; report[2] = txn; report[6] = 0x02; report[7] = 0x07; report[8] = 0x80;
        // The checksum at byte 89 is the XOR of bytes 3 to 88, taken after every other field is
        // set.
        for (int i = 3; i < 89; i++) report[89] ^= report[i];
        return report;
    }
    // the level is a linear 0-255 scale
    internal static int RazerLevel(byte[] r) {
        if (r.Length < 11) return -1;
        if (r[1] == 0x01) return -2;  // BUSY: ask again
        // Example: a raw 128 gives (12800 + 127) / 255 = 50 percent, rounded to nearest.
        return r[1] == 0x02 && r[7] == 0x07 && r[8] == 0x80 ? (r[10] * 100 + 127) / 255 : -1;
    }
    // transaction id to ask the battery with, keyed by product id
    static readonly Dictionary<int, byte> RazerTxn = new() {
        [125] = 0x3F, [124] = 0x3F, [123] = 0xFF, [122] = 0xFF,
        [183] = 0x1F, [182] = 0x1F, [195] = 0x1F, [194] = 0x1F,
        [166] = 0x1F, [165] = 0x1F, [136] = 0x1F, [134] = 0x1F, [171] = 0x1F, [170] = 0x1F,
        [144] = 0x1F, [143] = 0x1F, [148] = 0x1F, [149] = 0x1F,
        [224] = 0x1F,
        [176] = 0x1F, [175] = 0x1F, [179] = 0x1F, [180] = 0x1F,
    };
    static void Razer(List<Device> found, List<string> hid) {
        // A product reached by several interfaces is reported once, after the first one that gives
        // a level.
        var done = new HashSet<int>();
        foreach (var path in hid.Where(p => p.Contains("hid#vid_1532&", StringComparison.OrdinalIgnoreCase))) {
            try {
                int p = path.IndexOf("pid_", StringComparison.OrdinalIgnoreCase);
                // The four characters after "pid_" are read as hex; products not in the table are
                // never opened.
                if (p < 0 || !int.TryParse(path.AsSpan(p + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out int dev)
                    || done.Contains(dev) || !RazerTxn.TryGetValue(dev, out var txn)) continue;
                using var h = Open(path, false);
                // Opened with no read or write access, enough for feature reports; only the
                // interface with a 91-byte feature report is asked.
                if (h is null || Caps(h) is not { FeatureLen: 91 } caps) continue;  // control interfaces carry the 90-byte report
                int level = RazerOnce(h, txn);
                if (level < 0) continue;
                done.Add(dev);
                found.Add(new(Product(h) ?? "Razer", caps.UsagePage == 1 && caps.Usage == 0x06 ? "keyboard" : "mouse", level));
            } catch (Exception e) when (Expected(e)) { }
        }
    }
    static int RazerOnce(SafeFileHandle h, byte txn) {
        // At most 8 polls at 60 ms apart, about half a second; still busy after that gives -1.
        if (!HidD_SetFeature(h, RazerAsk(txn), 91)) return -1;
        for (int i = 0; i < 8; i++) {  // asleep and just-docked mice answer BUSY until they have woken and transmitted
            Thread.Sleep(60);
            var r = new byte[91];
            if (!HidD_GetFeature(h, r, 91)) return -1;
            int v = RazerLevel(r);
            if (v != -2) return v;
        }
        return -1;
    }

    // start reading before the question goes out, so a quick reply is not missed; replies that aren't ours are skipped
    // until the time is up
    static async Task<byte[]?> Ask(System.IO.FileStream fs, byte[] question, int answerLen, Func<byte[], bool> mine, int ms) {
        using var wait = new CancellationTokenSource(ms);
        // The read starts under the cancellation token; the write itself does not use it.
        var answer = new byte[answerLen]; var read = fs.ReadAsync(answer, 0, answer.Length, wait.Token);
        await fs.WriteAsync(question, 0, question.Length);
        try {
            while (true) {
                await read;
                if (mine(answer)) return answer;
                // Each further read gets a fresh buffer, so the accepted one is never written by a
                // later read.
                read = fs.ReadAsync(answer = new byte[answerLen], 0, answer.Length, wait.Token);  // a stray read in flight must not scribble into an accepted answer
            }
        } catch (OperationCanceledException) { return null; }
    }

    // Win32 setupapi and hid surface
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SetupDiGetClassDevsW(IntPtr cls, string? enumerator, IntPtr hwnd, uint flags);
    [DllImport("setupapi.dll")] static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA d);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA d, StringBuilder id, int size, out int needed);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiGetDevicePropertyW(IntPtr set, ref SP_DEVINFO_DATA d, ref DEVPROPKEY key, out uint type, byte[] buffer, uint size, out uint needed, uint flags);
    [StructLayout(LayoutKind.Sequential)]
    struct DEVPROPKEY { public Guid Fmtid; public uint Pid; }

    [DllImport("hid.dll")] static extern bool HidD_SetFeature(SafeFileHandle h, byte[] b, int len);
    [DllImport("hid.dll")] static extern bool HidD_GetFeature(SafeFileHandle h, byte[] b, int len);
    [DllImport("hid.dll")] static extern void HidD_GetHidGuid(out Guid g);
    [DllImport("hid.dll")] static extern bool HidD_GetPreparsedData(SafeFileHandle h, out IntPtr data);
    [DllImport("hid.dll")] static extern bool HidD_FreePreparsedData(IntPtr data);
    [DllImport("hid.dll")] static extern int HidP_GetCaps(IntPtr data, out HIDP_CAPS caps);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)] static extern bool HidD_GetProductString(SafeFileHandle h, StringBuilder s, int bytes);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW")] static extern IntPtr SetupDiGetInterfaces(ref Guid cls, IntPtr enumerator, IntPtr hwnd, uint flags);
    [DllImport("setupapi.dll")] static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid cls, uint index, ref SP_DEVICE_INTERFACE_DATA d);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref SP_DEVICE_INTERFACE_DATA d, IntPtr detail, int size, out int needed, IntPtr info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr sa, uint create, uint flags, IntPtr template);
    internal static SafeFileHandle? Open(string path, bool readWrite) {
        // Shared read and write, open existing; overlapped only when read-write, as Ask needs
        // async I/O.
        var h = CreateFileW(path, readWrite ? 0xC0000000 : 0, 3, 0, 3, readWrite ? 0x40000000u : 0, 0);
        if (!h.IsInvalid) return h;
        h.Dispose(); return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVINFO_DATA { public uint Size; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVICE_INTERFACE_DATA { public uint Size; public Guid Class; public uint Flags; public IntPtr Reserved; }
    internal struct HIDP_CAPS {
        public ushort Usage, UsagePage, InLen, OutLen, FeatureLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)] public ushort[] Rest;
    }

    internal static List<string> HidPaths(string id) {
        var found = new List<string>();
        HidD_GetHidGuid(out var guid);
        // Present devices with a device interface only.
        var set = SetupDiGetInterfaces(ref guid, 0, 0, 0x12);
        if (set == new IntPtr(-1)) return found;
        var detail = Marshal.AllocHGlobal(1024);
        try {
            var data = new SP_DEVICE_INTERFACE_DATA { Size = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            for (uint i = 0; SetupDiEnumDeviceInterfaces(set, 0, ref guid, i, ref data); i++) {
                // cbSize of the detail struct: 8 on 64-bit, 6 on 32-bit for its packing; the path
                // starts 4 bytes in.
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, 1024, out _, 0)
                    && Marshal.PtrToStringUni(detail + 4) is { } path && path.Contains(id, StringComparison.OrdinalIgnoreCase))
                    found.Add(path);
            }
        } finally { Marshal.FreeHGlobal(detail); SetupDiDestroyDeviceInfoList(set); }
        return found;
    }

    internal static HIDP_CAPS? Caps(SafeFileHandle h) {
        if (!HidD_GetPreparsedData(h, out var data)) return null;
        // Only HIDP_STATUS_SUCCESS gives caps; the preparsed data is freed either way.
        try { return HidP_GetCaps(data, out var caps) == 0x0011_0000 ? caps : null; }
        finally { HidD_FreePreparsedData(data); }
    }
    static string? Product(SafeFileHandle h) {
        var s = new StringBuilder(127);
        return HidD_GetProductString(h, s, 254) && s.Length > 0 ? s.ToString() : null;
    }

    // GATT on the same radio - Battery Level (0x2A19) per service instance
    static async Task<int> GattLevel(BluetoothLEDevice d) {
        // Service and characteristic lookups may come from cache; the level itself is always read
        // fresh.
        var svc = await d.GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Cached);
        try {
            if (svc.Status != GattCommunicationStatus.Success) return -1;
            foreach (var s in svc.Services) {
                var chars = await s.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Cached);
                if (chars.Status != GattCommunicationStatus.Success || chars.Characteristics.Count == 0) continue;
                var read = await chars.Characteristics[0].ReadValueAsync(BluetoothCacheMode.Uncached);
                if (read.Status == GattCommunicationStatus.Success && read.Value.Length > 0)
                    return Math.Min(100, (int)DataReader.FromBuffer(read.Value).ReadByte());
            }
            return -1;
        } finally { foreach (var s in svc.Services) s.Dispose(); }
    }
}
