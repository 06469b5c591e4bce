using System.Windows.Media.Imaging;
using Microsoft.Win32;

/// <summary>The PC's parts and its saved NVIDIA clips, for the phone.</summary>
static class PcInfo
{
    public record Clip(string Name, long Size, DateTime Time);

    public static List<(string, string)> Specs() =>
    [
        (L.T("Processor"), string.Join(", ", Wmi("Win32_Processor", "Name").Distinct())),
        (L.T("Graphics card"), string.Join(", ", Wmi("Win32_VideoController", "Name").Distinct())),
        // WMI hands 64-bit numbers over as text.
        (L.T("Memory"), $"{Math.Round(Convert.ToDouble(Wmi("Win32_ComputerSystem", "TotalPhysicalMemory").First()) / 1073741824.0)} GB"),
        // The caption names the edition ("Microsoft Windows 11 Pro"); the release ("23H2") is only
        // in the registry.
        ("Windows", $"{Wmi("Win32_OperatingSystem", "Caption").First()}".Replace("Microsoft ", "")
            + $" {Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "")}".TrimEnd()),
    ];

    static IEnumerable<object> Wmi(string type, string property)
    {
        dynamic wmi = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
        foreach (dynamic o in wmi.ConnectServer(".", @"root\cimv2").ExecQuery($"SELECT {property} FROM {type}"))
            yield return o.Properties_.Item(property).Value;
    }

    /// <summary>When set, the folder read in place of NVIDIA's recordings folder (the tests' own).</summary>
    internal static string Folder;
    static List<(Clip Clip, string Path)> found;

    public static List<Clip> Clips() => Found().Select(f => f.Clip).ToList();

    static List<(Clip Clip, string Path)> Found()
    {
        // A local copy, so a ForgetClips on another thread cannot empty it halfway.
        List<(Clip Clip, string Path)> now = found;
        if (now != null) return now;
        string folder = Folder ?? Recordings();
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        now = !Directory.Exists(folder) ? [] : Directory.EnumerateFiles(folder, "*.mp4", options)
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.CreationTime)
            .Select(f => (new Clip(f.Name, f.Length, f.CreationTime), f.FullName)).ToList();
        return found = now;
    }

    public static void ForgetClips() => found = null;

    // NVIDIA's own setting, else its default. The setting is UTF-16 text ending in a zero, stored
    // as binary.
    static string Recordings()
    {
        using RegistryKey k = Registry.CurrentUser.OpenSubKey(Nvidia.Settings);
        return k?.GetValue("DefaultPathW") is byte[] b && System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0') is { Length: > 0 } path
            ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "NVIDIA");
    }

    /// <summary>Only names from the list come back as paths, so the phone can fetch nothing else.</summary>
    public static string ClipPath(string name) => Found().FirstOrDefault(f => f.Clip.Name == name).Path;

    /// <summary>Windows' own thumbnail of the video, as the Explorer shows it.</summary>
    public static string Thumb(string name)
    {
        if (ClipPath(name) is not string path) return null;
        try
        {
            var file = global::Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            using var thumb = file.GetThumbnailAsync(global::Windows.Storage.FileProperties.ThumbnailMode.VideosView, 256).AsTask().GetAwaiter().GetResult();
            using Stream stream = thumb.AsStreamForRead();
            return PhoneCommands.Jpeg(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
        }
        // The clip may have been deleted or be still being written since the list was read.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { return null; }
    }
}
