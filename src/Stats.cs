/*
 * Reports live system load as short text: used physical memory, CPU busy percent, network byte
 * counters and NVIDIA GPU use, temperature and memory. Cpu, Bytes and ReadGpu each keep their last
 * result in static fields and read again only once 500 ms have passed since their last read, so
 * callers can poll as often as they like. Speed turns two Bytes readings and the seconds between
 * them into a rate. Gb formats the used and total figures for both Ram and GpuLine.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

/// <summary>Reads live system numbers: RAM, CPU, GPU and network speed.</summary>
static class Stats
{
    /// <summary>
    /// bytesAt starts at -1000, so the first call is already past the 500 ms window and reads at
    /// once.
    /// </summary>
    static (long Down, long Up) lastBytes; static long bytesAt = -1000;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MEMORYSTATUSEX { public uint Length, Load; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended; }
    [DllImport("kernel32")]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    // How much of the physical memory is in use right now.
    public static string Ram()
    {
        // GlobalMemoryStatusEx expects Length to hold the struct size before the call.
        var m = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref m) ? Gb(m.TotalPhys - m.AvailPhys, m.TotalPhys) : "?";
    }
    /// <summary>
    /// Divides by 2^30, so 8589934592 used of 17179869184 prints "8.0 / 16 GB". The total is
    /// rounded to a whole number.
    /// </summary>
    public static string Gb(ulong used, ulong total) => $"{used / 1073741824.0:0.0} / {Math.Round(total / 1073741824.0):0} GB";

    // How many bytes are moving now, read at most twice a second.
    public static (long Down, long Up) Bytes()
    {
        if (Environment.TickCount64 - bytesAt < 500) return lastBytes;
        bytesAt = Environment.TickCount64;
        return lastBytes = ReadBytes();
    }
    // Only connections that reach a real gateway count; loopback and tunnels are excluded.
    static (long Down, long Up) ReadBytes()
    {
        long d = 0, u = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, loopback or tunnel are skipped. An interface whose query
            // throws NetworkInformationException is skipped too.
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            try
            {
                if (ni.GetIPProperties().GatewayAddresses.Count == 0) continue;
                var s = ni.GetIPStatistics();
                // These are running totals, not rates; Speed turns the difference between two
                // readings into a rate.
                d += s.BytesReceived; u += s.BytesSent;
            }
            catch (NetworkInformationException) { }
        }
        return (d, u);
    }

    [DllImport("kernel32")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    static long lastIdle, lastTotal, lastAt; static int lastCpu;

    // Percent of the CPU that is busy, worked out from CPU time.
    public static int Cpu()
    {
        if (Environment.TickCount64 - lastAt < 500) return lastCpu;
        lastAt = Environment.TickCount64;
        return lastCpu = Read();
    }
    static int Read()
    {
        // On failure, 0 is returned and the previous sample is kept.
        if (!GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
        // GetSystemTimes counts idle time inside kernel time, so the busy share is 100 minus the
        // idle share. For example, di 300 and dt 1000 give 70.
        var total = kernel + user;
        var di = idle - lastIdle;
        var dt = total - lastTotal;
        // The first sample has no earlier one to compare against, so it reports 0.
        bool first = lastTotal == 0;
        lastIdle = idle; lastTotal = total;
        return !first && dt > 0 ? (int)Math.Clamp(100 - di * 100 / dt, 0, 100) : 0;
    }

    /// <summary>How busy the GPU is, its temperature and its memory use.</summary>
    public record Gpu(int Use, int Temp, ulong MemUsed, ulong MemTotal);

    /// <summary>
    /// Set-up is tried once only. If it fails, nvGpu stays zero and every later read returns null.
    /// </summary>
    static nint nvGpu; static bool nvTried;

    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int NvInit();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int NvDevice(uint index, out nint device);
    [StructLayout(LayoutKind.Sequential)]
    struct NvUse { public uint Gpu, Mem; }
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int NvUtil(nint device, out NvUse use);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int NvTemp(nint device, int sensor, out uint celsius);
    [StructLayout(LayoutKind.Sequential)]
    struct NvMem { public ulong Total, Free, Used; }
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int NvMemory(nint device, out NvMem mem);

    /// <summary>
    /// lastGpu can hold null, and ReadGpu then returns that null during the 500 ms window.
    /// </summary>
    static long gpuAt = -1000; static Gpu lastGpu;
    public static Gpu ReadGpu()
    {
        if (Environment.TickCount64 - gpuAt < 500) return lastGpu;
        gpuAt = Environment.TickCount64;
        return lastGpu = ReadGpuNow();
    }
    // GPU activity and memory come from nvml.dll, the NVIDIA library the driver
    // itself ships, so no extra install is needed. This covers NVIDIA only; on
    // other GPUs it returns null.
    static Gpu? ReadGpuNow()
    {
        try
        {
            if (!nvTried)
            {
                nvTried = true;
                // Only device index 0, the first GPU, is read.
                if (NvInit() is 0 && NvDevice(0, out var d) is 0) nvGpu = d;
            }
            if (nvGpu == nint.Zero || NvUtil(nvGpu, out var use) != 0) return null;
            NvTemp(nvGpu, 0, out var c); NvMemory(nvGpu, out var m);
            return new Gpu((int)use.Gpu, (int)c, m.Used, m.Total);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }
    public static string GpuLine(Gpu g) => $"GPU {g.Use}%  ·  {g.Temp}°C  ·  {Gb(g.MemUsed, g.MemTotal)}";
    public static string Speed(long before, long after, double seconds)
    {
        // A negative difference counts as 0, and seconds are floored at 1 ms. For example, 3145728
        // bytes over 2 s prints "1.5 MB/s", while 512000 bytes over 1 s prints "500 KB/s".
        var bps = Math.Max(0, after - before) / Math.Max(seconds, .001);
        return bps >= 1_048_576 ? $"{bps / 1_048_576:0.0} MB/s" : $"{bps / 1024:0} KB/s";
    }
}
