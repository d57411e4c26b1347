using System.Diagnostics;

namespace Selrilix.Services.Apps;

/// <summary>
/// Shared utilities for running CLI tools.
/// </summary>
public static class CliHelper
{
    /// <summary>
    /// Runs a CLI command and returns stdout. Kills the process tree on cancellation or timeout; a
    /// non-zero exit code throws with the tool's error output.
    /// </summary>
    public static async Task<string> RunAsync(string exe, string args, CancellationToken ct, int timeoutMs = 60000)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();
        // Linked to the caller's token so either caller cancellation or the timeout ends the wait.
        // The timeout starts counting only once the process has started.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        try
        {
            // Stderr is read at the same time as stdout. Reading them one after the other can
            // stall when the child fills the unread pipe and blocks.
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);
            var stdout = await process.StandardOutput.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token);
            var stderr = await stderrTask;
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{Path.GetFileName(exe)} exited with code {process.ExitCode}: {(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim()}");
            return stdout;
        }
        catch (OperationCanceledException)
        {
            // The process may already have exited, so kill failures are ignored. The rethrow means
            // a timeout surfaces as OperationCanceledException.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Launches a process without waiting for it to exit (fire-and-forget).
    /// Returns the PID of the launched process.
    /// </summary>
    public static int LaunchDetached(string exe, string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Disposing releases only the handle, and the child keeps running. -1 means no process was
        // started.
        using var process = Process.Start(psi);
        return process?.Id ?? -1;
    }

    /// <summary>
    /// Finds an executable on PATH or at a known install location.
    /// </summary>
    public static string? FindExecutable(string name, string? customPath = null)
    {
        // Check custom path first
        if (!string.IsNullOrEmpty(customPath) && File.Exists(customPath))
            return customPath;

        // Check PATH
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "where",
                    Arguments = name,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Only the first match from where is used. Any failure here falls through to the
            // install-location checks.
            var output = process.StandardOutput.ReadLine();
            process.WaitForExit(5000);
            if (!string.IsNullOrEmpty(output) && File.Exists(output))
                return output;
        }
        catch { }

        // Try common install locations
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var searchPaths = new[]
        {
            Path.Combine(programFiles, name),
            Path.Combine(programFilesX86, name)
        };

        foreach (var path in searchPaths)
        {
            if (File.Exists(path))
                return path;
        }

        return null;
    }
}
