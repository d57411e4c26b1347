/*
 * Carries out the system tools for the AI and returns plain text for each: launching, closing,
 * listing and killing processes, searching and installing winget packages, and reporting machine,
 * disk and network details. Close and kill both use FindProcesses to turn a name or id into
 * Process objects, and IsProtected to skip the listed system names and the app's own process. Each
 * found Process is disposed inside its loop. Package calls go through CliHelper.RunAsync with
 * double quotes removed from the user's text. The drive and network readers skip entries that are
 * inactive or cannot be read rather than failing the whole report.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Selrilix.Core.Services;
using Selrilix.Services.Apps;

namespace Selrilix.Services.SystemManagement;

/// <summary>
/// The sys_* tools: apps and processes, winget packages, and system, disk and network
/// information. Results are text for the AI.
/// </summary>
public class SystemService : ISystemService
{
    /// <summary>
    /// Cap on the rows in the process list; any further processes are only counted in a trailing
    /// line.
    /// </summary>
    private const int ListedProcessCount = 50;
    /// <summary>
    /// Grace period for a close, 5,000 ms, applied through a linked token so the caller's token can
    /// still end the wait sooner.
    /// </summary>
    private const int CloseWaitMs = 5000;

    /// <summary>
    /// Processes the tools never close or kill, by name, whatever their case.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "dwm", "fontdrvhost", "explorer", "MsMpEng", "init", "systemd",
    };

    /// <summary>Returns the id of the started process, or -1 when the shell gave none.</summary>
    public Task<int> LaunchAppAsync(string appNameOrPath, string? arguments = null, CancellationToken ct = default)
    {
        // UseShellExecute lets the shell resolve app names, documents and URLs through their
        // registered associations. Process.Start can return null when the shell hands the request
        // to a process that is already running, and that case becomes -1 below.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = appNameOrPath,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true,
        });
        return Task.FromResult(process?.Id ?? -1);
    }

    /// <summary>
    /// Asks each matching process to close its main window and waits up to five seconds.
    /// </summary>
    public async Task<string> CloseAppAsync(string processNameOrId, CancellationToken ct = default)
    {
        var processes = FindProcesses(processNameOrId);
        if (processes.Count == 0)
            return $"No running process matches '{processNameOrId}'.";

        var report = new StringBuilder();
        foreach (var process in processes)
        {
            using (process)
            {
                if (IsProtected(process))
                {
                    report.AppendLine($"{process.ProcessName} ({process.Id}) is protected and was not closed.");
                    continue;
                }
                // CloseMainWindow only posts a close request to the main window; false means there
                // is no main window to ask, so nothing is waited on.
                if (!process.CloseMainWindow())
                {
                    report.AppendLine($"{process.ProcessName} ({process.Id}) has no window to close; use sys_kill_process to end it.");
                    continue;
                }
                // The linked source ends the wait after the timeout or when the caller cancels,
                // whichever comes first.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(CloseWaitMs);
                try
                {
                    await process.WaitForExitAsync(wait.Token);
                    report.AppendLine($"{process.ProcessName} ({process.Id}) closed.");
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Reached only on the timeout, because the when filter lets a cancellation by
                    // the caller propagate instead of being reported as a process that is still
                    // running.
                    report.AppendLine($"{process.ProcessName} ({process.Id}) was asked to close but is still running (it may be waiting for the user).");
                }
            }
        }
        return report.ToString().TrimEnd();
    }

    /// <summary>
    /// The 50 processes using the most memory, optionally only those whose name or window title
    /// contains the filter.
    /// </summary>
    public Task<string> ListProcessesAsync(string? filter = null, CancellationToken ct = default)
    {
        // All matching processes are gathered first so they can be sorted by memory before the cap
        // is applied.
        var rows = new List<(int Id, string Name, long Memory, string Title)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The title is read once and reused for both the filter and the row; it is
                    // empty when the process has no main window.
                    var title = process.MainWindowTitle;
                    // With a filter, a process is kept when its name or its title contains the
                    // filter, ignoring case; a null or empty filter keeps every process.
                    if (!string.IsNullOrEmpty(filter) &&
                        !process.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                        !title.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    rows.Add((process.Id, process.ProcessName, process.WorkingSet64, title));
                }
                catch (InvalidOperationException)
                {
                    // The process exited while it was being read.
                }
            }
        }

        if (rows.Count == 0)
            return Task.FromResult(string.IsNullOrEmpty(filter) ? "No processes found." : $"No process matches '{filter}'.");

        var sb = new StringBuilder();
        sb.AppendLine($"{"PID",7}  {"Memory",9}  Name  [Window title]");
        foreach (var row in rows.OrderByDescending(r => r.Memory).Take(ListedProcessCount))
        {
            // Memory is the working set in whole megabytes, truncated: 157,286,400 bytes gives 150
            // MB.
            sb.Append($"{row.Id,7}  {row.Memory / (1024 * 1024),6} MB  {row.Name}");
            if (!string.IsNullOrEmpty(row.Title))
                sb.Append($"  [{row.Title}]");
            sb.AppendLine();
        }
        // With 73 rows, 50 are printed and this line says 23 more.
        if (rows.Count > ListedProcessCount)
            sb.AppendLine($"... {rows.Count - ListedProcessCount} more not shown.");
        return Task.FromResult(sb.ToString().TrimEnd());
    }

    public Task<string> KillProcessAsync(string processNameOrId, CancellationToken ct = default)
    {
        var processes = FindProcesses(processNameOrId);
        if (processes.Count == 0)
            return Task.FromResult($"No running process matches '{processNameOrId}'.");

        var report = new StringBuilder();
        foreach (var process in processes)
        {
            using (process)
            {
                if (IsProtected(process))
                {
                    report.AppendLine($"{process.ProcessName} ({process.Id}) is a protected process and cannot be killed.");
                    continue;
                }
                try
                {
                    // entireProcessTree also ends the child processes of the target.
                    process.Kill(entireProcessTree: true);
                    report.AppendLine($"{process.ProcessName} ({process.Id}) killed.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Only an exited process or a failed kill is reported per process here; any
                    // other exception leaves the method.
                    report.AppendLine($"{process.ProcessName} ({process.Id}) could not be killed: {ex.Message}");
                }
            }
        }
        return Task.FromResult(report.ToString().TrimEnd());
    }

    public async Task<string> SearchPackageAsync(string query, CancellationToken ct = default)
    {
        // Quotes are stripped so the query stays one quoted winget argument, and the agreement and
        // interactivity flags keep winget from waiting for input.
        var output = await CliHelper.RunAsync("winget",
            $"search --query \"{StripQuotes(query)}\" --accept-source-agreements --disable-interactivity", ct);
        // Blank output becomes a not-found message; otherwise winget's own text is passed on
        // trimmed.
        return string.IsNullOrWhiteSpace(output) ? $"No package found for '{query}'." : output.Trim();
    }

    public async Task<string> InstallPackageAsync(string packageId, CancellationToken ct = default)
    {
        // --exact with --id matches the package id exactly, and --silent asks for no installer UI;
        // the timeout is 15 minutes, 900,000 ms, because installs can run long.
        var output = await CliHelper.RunAsync("winget",
            $"install --id \"{StripQuotes(packageId)}\" --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
            ct, timeoutMs: (int)TimeSpan.FromMinutes(15).TotalMilliseconds);
        return string.IsNullOrWhiteSpace(output) ? $"winget gave no output for '{packageId}'." : output.Trim();
    }

    public Task<string> GetSystemInfoAsync(CancellationToken ct = default)
    {
        // The RAM figures come from the GC's memory info: the total memory available to the
        // runtime and the memory load recorded at the last collection.
        var memory = GC.GetGCMemoryInfo();
        using var self = Process.GetCurrentProcess();
        // TickCount64 counts milliseconds since boot: 90,061,000 ms prints 1 d 1 h 1 min, and the
        // seconds are dropped.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var sb = new StringBuilder();
        sb.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"Computer: {Environment.MachineName}, user {Environment.UserName}");
        sb.AppendLine($"CPU: {Environment.ProcessorCount} logical processors ({RuntimeInformation.ProcessArchitecture})");
        sb.AppendLine($"RAM: {memory.TotalAvailableMemoryBytes / (1024 * 1024)} MB total, {memory.MemoryLoadBytes / (1024 * 1024)} MB in use");
        sb.AppendLine($"Uptime: {(int)uptime.TotalDays} d {uptime.Hours} h {uptime.Minutes} min");
        sb.Append($".NET: {RuntimeInformation.FrameworkDescription}");
        return Task.FromResult(sb.ToString());
    }

    public Task<string> GetDiskInfoAsync(CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready or report zero size are skipped; the size check also
                // keeps the percentage below from dividing by zero.
                if (!drive.IsReady || drive.TotalSize == 0)
                    continue;
                // The used share is a whole percent: a total of 1,000 bytes with 333 free gives
                // 667 used, shown as 66%. The volume label is appended only when it is set and
                // differs from the drive name.
                var used = drive.TotalSize - drive.TotalFreeSpace;
                sb.AppendLine($"{drive.Name} [{drive.DriveType}, {drive.DriveFormat}] {Gb(drive.TotalFreeSpace)} GB free of {Gb(drive.TotalSize)} GB ({used * 100 / drive.TotalSize}% used)"
                    + (string.IsNullOrEmpty(drive.VolumeLabel) || drive.VolumeLabel == drive.Name ? "" : $" \"{drive.VolumeLabel}\""));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive that cannot be read is left out.
            }
        }
        // An empty builder means no drive was both ready and readable.
        return Task.FromResult(sb.Length == 0 ? "No drives found." : sb.ToString().TrimEnd());
    }

    public Task<string> GetNetworkInfoAsync(CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up and are not loopback are reported.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var props = nic.GetIPProperties();
            sb.AppendLine($"{nic.Name} ({nic.NetworkInterfaceType}, {nic.Description})");
            // Only IPv4 and IPv6 addresses are listed.
            var addresses = props.UnicastAddresses
                .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .Select(a => a.Address.ToString()).ToList();
            if (addresses.Count > 0)
                sb.AppendLine($"  IP: {string.Join(", ", addresses)}");
            var gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).ToList();
            if (gateways.Count > 0)
                sb.AppendLine($"  Gateway: {string.Join(", ", gateways)}");
            var dns = SafeDns(props);
            if (dns.Count > 0)
                sb.AppendLine($"  DNS: {string.Join(", ", dns)}");
        }
        return Task.FromResult(sb.Length == 0 ? "No active network interface." : sb.ToString().TrimEnd());
    }

    /// <summary>
    /// A number is taken as a process id, anything else as a process name with or without ".exe".
    /// </summary>
    private static List<Process> FindProcesses(string processNameOrId)
    {
        // A purely numeric key is always taken as an id, so a process whose name is only digits
        // cannot be found by name.
        var key = processNameOrId.Trim();
        if (int.TryParse(key, out var pid))
        {
            // GetProcessById throws ArgumentException when no process has that id, and that case
            // becomes an empty list.
            try { return [Process.GetProcessById(pid)]; }
            catch (ArgumentException) { return []; }
        }
        // GetProcessesByName expects the name without its extension, so "notepad.exe" is cut to
        // "notepad". The caller owns the returned Process objects and must dispose them.
        if (key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            key = key[..^4];
        return [.. Process.GetProcessesByName(key)];
    }

    /// <summary>
    /// The app's own process counts as protected too, so these tools cannot end the app itself.
    /// </summary>
    private static bool IsProtected(Process process) =>
        ProtectedProcesses.Contains(process.ProcessName) || process.Id == Environment.ProcessId;

    private static List<string> SafeDns(IPInterfaceProperties props)
    {
        // Reading DNS addresses can throw PlatformNotSupportedException; the empty list returned
        // then simply drops the DNS line.
        try { return props.DnsAddresses.Select(d => d.ToString()).ToList(); }
        catch (PlatformNotSupportedException) { return []; }
    }

    /// <summary>
    /// Whole gigabytes, truncated: 1,610,612,736 bytes gives 1.
    /// </summary>
    private static long Gb(long bytes) => bytes / (1024L * 1024 * 1024);

    /// <summary>
    /// Removes every double quote so the value cannot close the quoted winget argument it is placed
    /// in.
    /// </summary>
    private static string StripQuotes(string value) => value.Replace("\"", "");
}
