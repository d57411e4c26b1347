using System.Diagnostics;
using System.Runtime.InteropServices;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Ai;

/// <summary>
/// This machine's memory, GPU and free disk, as far as it tells them: memory from Windows
/// (GlobalMemoryStatusEx) or /proc/meminfo, an NVIDIA GPU from nvidia-smi (CUDA), otherwise an AMD
/// GPU from Linux's /sys/class/drm (ROCm); without either, no GPU (CPU).
/// </summary>
public class HardwareAnalyzer : IHardwareAnalyzer
{
    public async Task<HardwareInfo> AnalyzeAsync(CancellationToken ct = default)
    {
        var (totalRamMb, availableRamMb) = Memory();
        // NVIDIA is tried first and AMD only when that gives nothing. With neither, the result is
        // a CPU entry with 0 MB of video memory.
        var (gpuName, gpuVramMb, backend) = await NvidiaGpuAsync(ct) ?? AmdGpu() ?? ("No GPU", 0, "CPU");
        // Free space is measured on the drive that holds the user profile, or on "/" when no root
        // can be taken.
        var disk = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "/");
        // Bytes to MB: 53,687,091,200 bytes gives 51,200 MB.
        return new HardwareInfo(gpuName, gpuVramMb, backend, totalRamMb, availableRamMb, disk.AvailableFreeSpace / (1024 * 1024));
    }

    private static (int Total, int Available) Memory()
    {
        if (OperatingSystem.IsWindows())
        {
            // Length must hold the structure's size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            // If the call fails, control falls through to the GC-based figure below.
            if (GlobalMemoryStatusEx(ref status))
                return ((int)(status.TotalPhys / (1024 * 1024)), (int)(status.AvailPhys / (1024 * 1024)));
        }
        else if (File.Exists("/proc/meminfo"))
        {
            // Lines look like "MemTotal:  16318480 kB". An unparsable value becomes 0, and a key
            // name seen twice makes ToDictionary throw.
            var info = File.ReadAllLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => long.TryParse(parts[1].Replace("kB", "").Trim(), out var kb) ? kb : 0);
            // kB to MB: 16,318,480 / 1024 gives 15,936. A missing key gives 0.
            return ((int)(info.GetValueOrDefault("MemTotal") / 1024), (int)(info.GetValueOrDefault("MemAvailable") / 1024));
        }
        // Last resort: the GC's available memory is reported as both the total and the available
        // amount.
        var total = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        return (total, total);
    }

    private static async Task<(string, int, string)?> NvidiaGpuAsync(CancellationToken ct)
    {
        try
        {
            // With noheader and nounits, each GPU gives one line such as "name, 24576" with the
            // memory in MB. Only the first line is used.
            using var smi = Process.Start(new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (smi is null)
                return null;
            // The output is read before waiting, so a full output pipe cannot keep the process
            // from exiting.
            var first = (await smi.StandardOutput.ReadToEndAsync(ct)).Split('\n')[0].Split(',');
            await smi.WaitForExitAsync(ct);
            // A nonzero exit or an unexpected line shape returns null, which lets the AMD check
            // run.
            return smi.ExitCode == 0 && first.Length == 2 && int.TryParse(first[1].Trim(), out var vram)
                ? (first[0].Trim(), vram, "CUDA")
                : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No NVIDIA driver on this machine.
            return null;
        }
    }

    /// <summary>Linux only: an AMD card (vendor 0x1002) with the video memory its driver reports.</summary>
    private static (string, int, string)? AmdGpu()
    {
        if (!Directory.Exists("/sys/class/drm"))
            return null;
        // The first matching card wins.
        foreach (var device in Directory.GetDirectories("/sys/class/drm", "card*").Select(card => Path.Combine(card, "device")))
        {
            var vendor = Path.Combine(device, "vendor");
            var vram = Path.Combine(device, "mem_info_vram_total");
            // The driver reports video memory in bytes, which is converted to MB on return.
            if (File.Exists(vendor) && File.ReadAllText(vendor).Trim() == "0x1002" && File.Exists(vram) &&
                long.TryParse(File.ReadAllText(vram).Trim(), out var bytes))
                return ("AMD Radeon", (int)(bytes / (1024 * 1024)), "ROCm");
        }
        return null;
    }

    /// <summary>
    /// The field order and types must match the Win32 MEMORYSTATUSEX layout, and Sequential keeps
    /// that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
