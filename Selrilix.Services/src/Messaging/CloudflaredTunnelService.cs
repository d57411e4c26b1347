/*
 * Downloads a signed cloudflared executable when needed, then runs it as a child process that
 * opens a quick tunnel to a local HTTP port and reports the public URL it prints. StartTunnelAsync
 * first kills any process named in a PID file, then calls EnsureCloudflaredAsync, starts the
 * process and records its PID. It then races a stderr reader that matches the URL against a
 * timeout. The process handle and PublicUrl are shared with StopTunnel and the Exited handler,
 * which both clear the URL and delete the PID file. Signatures are checked by running PowerShell's
 * Get-AuthenticodeSignature, and only a "Valid" status is accepted.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Selrilix.Core;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging;

public class CloudflaredTunnelService
{
    private static readonly Regex s_tunnelUrlRegex = new(@"https://[-\w]+\.trycloudflare\.com", RegexOptions.Compiled);
    /// <summary>
    /// Lets a later run find and kill a cloudflared that was left running after a crash.
    /// </summary>
    private static readonly string PidFilePath = Path.Combine(Constants.ToolsFolder, "cloudflared.pid");

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CloudflaredTunnelService> _logger;
    /// <summary>
    /// Null before any start and after StopTunnel; also read by the background reader tasks.
    /// </summary>
    private Process? _tunnelProcess;
    public string? PublicUrl { get; private set; }
    public bool IsRunning => _tunnelProcess is not null && !_tunnelProcess.HasExited;

    public CloudflaredTunnelService(IHttpClientFactory httpClientFactory, ILogger<CloudflaredTunnelService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string> EnsureCloudflaredAsync(CancellationToken ct = default)
    {
        // A file that passes verification is reused without a network call; one that fails is
        // deleted and then downloaded again.
        if (File.Exists(Constants.CloudflaredPath))
        {
            // Verify signature even for existing file — catch corruption from previous interrupted download
            if (VerifySignature(Constants.CloudflaredPath))
            {
                _logger.LogDebug("Using existing cloudflared at {Path}", Constants.CloudflaredPath);
                return Constants.CloudflaredPath;
            }
            // File exists but is corrupt — delete and re-download
            _logger.LogWarning("Existing cloudflared signature verification failed — re-downloading");
            try { File.Delete(Constants.CloudflaredPath); } catch { }
        }

        var downloadUrl = Constants.CloudflaredDownloadUrl;
        var path = Constants.CloudflaredPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Download to a temp file first so we never leave a corrupt cloudflared.exe
        var tmpPath = path + ".tmp";

        _logger.LogInformation("Downloading cloudflared from {Url}", downloadUrl);
        var client = _httpClientFactory.CreateClient();
        // ResponseHeadersRead lets the body stream straight to disk instead of buffering the whole
        // executable in memory.
        using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            await using (var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await stream.CopyToAsync(fileStream, ct);
            }
        }

        // Atomic rename: tmp -> final. If this fails, we already have the tmp file.
        File.Move(tmpPath, path, overwrite: true);
        _logger.LogInformation("cloudflared downloaded to {Path}", path);

        // Verify Authenticode signature on the downloaded file
        if (!VerifySignature(path))
        {
            // Verification runs only after the move, so a file that fails is removed from the
            // final path and the next call downloads it again.
            File.Delete(path);
            throw new InvalidOperationException(
                "Downloaded cloudflared.exe failed signature verification. The file may be corrupted or tampered with.");
        }

        return path;
    }

    private bool VerifySignature(string exePath)
    {
        try
        {
            // Doubling single quotes escapes the path inside a PowerShell single-quoted literal,
            // so a path such as C:\a'b\c.exe is passed as 'C:\a''b\c.exe'.
            var quotedPath = exePath.Replace("'", "''");
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"(Get-AuthenticodeSignature -LiteralPath '{quotedPath}').Status\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using var proc = Process.Start(psi);
            if (proc is null)
                return false;

            // Standard output is read to its end before the wait, so the pipe is drained first;
            // the 10-second limit only applies after output has closed.
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(10000);

            // Any other status, such as NotSigned or HashMismatch, or empty output, counts as a
            // failed check.
            if (output.Equals("Valid", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("cloudflared signature valid at {Path}", exePath);
                return true;
            }

            _logger.LogWarning("cloudflared signature status: {Status} at {Path}", output, exePath);
            return false;
        }
        catch (Exception ex)
        {
            // A failure to run PowerShell is treated like an invalid signature, which leads the
            // caller to delete the file and download it again.
            _logger.LogWarning(ex, "Failed to verify cloudflared signature at {Path}", exePath);
            return false;
        }
    }

    public async Task<string> StartTunnelAsync(int localPort, CancellationToken ct = default)
    {
        // Kill any orphaned cloudflared left by a previous crash
        KillOrphanedProcess();

        var cloudflaredPath = await EnsureCloudflaredAsync(ct);

        var psi = new ProcessStartInfo
        {
            FileName = cloudflaredPath,
            Arguments = $"tunnel --url http://localhost:{localPort}",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        // RunContinuationsAsynchronously keeps the awaiting code below from running inline on the
        // stderr reader when it sets the result.
        var urlTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        _tunnelProcess = Process.Start(psi);
        if (_tunnelProcess is null)
            throw new InvalidOperationException("Failed to start cloudflared process.");

        // The PID is written as soon as the process starts, so a crash after this point still
        // leaves a record for KillOrphanedProcess.
        SavePidFile(_tunnelProcess.Id);

        _tunnelProcess.Exited += (_, _) =>
        {
            _logger.LogWarning("cloudflared process exited unexpectedly");
            PublicUrl = null;
            CleanupPidFile();
        };
        // The Exited event only fires once this is set; the handler is attached beforehand so no
        // exit is missed.
        _tunnelProcess.EnableRaisingEvents = true;

        _ = Task.Run(async () =>
        {
            try
            {
                while (!_tunnelProcess.HasExited)
                {
                    var line = await _tunnelProcess.StandardError.ReadLineAsync(ct);
                    if (line is null) break;

                    _logger.LogDebug("cloudflared: {Line}", line);

                    var match = s_tunnelUrlRegex.Match(line);
                    if (match.Success)
                    {
                        // TrySetResult ignores later matches. The loop keeps reading so that the
                        // stderr pipe stays drained and the child does not block on a full buffer.
                        urlTcs.TrySetResult(match.Value);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // expected during shutdown
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading cloudflared stderr");
            }
        }, ct);

        // Standard output is read and discarded for the same reason: to keep its pipe from
        // filling.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_tunnelProcess.HasExited)
                {
                    var line = await _tunnelProcess.StandardOutput.ReadLineAsync(ct);
                    if (line is null) break;
                }
            }
            catch
            {
                // ignore
            }
        }, ct);

        // The linked source ends the wait either when the caller cancels or when CancelAfter fires
        // at the configured start timeout.
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            timeoutCts.CancelAfter(Constants.CloudflaredStartTimeoutMs);
            try
            {
                var url = await urlTcs.Task.WaitAsync(timeoutCts.Token);
                PublicUrl = url;
                _logger.LogInformation("Cloudflare tunnel ready: {Url}", url);
                return url;
            }
            catch (OperationCanceledException)
            {
                // The started process is stopped whether the wait timed out or was cancelled.
                StopTunnel();
                // The caller's own cancellation is rethrown as OperationCanceledException;
                // otherwise the cancel came from the timer and is reported as a timeout.
                if (ct.IsCancellationRequested) throw;
                throw new TimeoutException(
                    $"cloudflared did not produce a tunnel URL within {30}s.");
            }
        }
        finally
        {
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// This also works when no process exists, and it still clears PublicUrl and the PID file.
    /// </summary>
    public void StopTunnel()
    {
        if (_tunnelProcess is not null)
        {
            try
            {
                if (!_tunnelProcess.HasExited)
                {
                    _tunnelProcess.Kill();
                    // Waits up to 5 seconds for the kill to finish before the handle is disposed.
                    _tunnelProcess.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error killing cloudflared process");
            }
            _tunnelProcess.Dispose();
            _tunnelProcess = null;
        }

        PublicUrl = null;
        CleanupPidFile();
        _logger.LogInformation("Cloudflare tunnel stopped");
    }

    #region PID File Management

    private void KillOrphanedProcess()
    {
        try
        {
            if (!File.Exists(PidFilePath))
                return;

            // Unparsable contents are skipped, but the finally block still deletes the file.
            if (!int.TryParse(File.ReadAllText(PidFilePath).Trim(), out var pid))
                return;

            // GetProcessById throws ArgumentException when no process has this id, which the catch
            // below treats as already exited.
            var process = Process.GetProcessById(pid);
            // The name check keeps a reused PID that now belongs to another program from being
            // killed.
            if (process.ProcessName.Contains("cloudflared", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Killing orphaned cloudflared process (PID {Pid})", pid);
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch (ArgumentException)
        {
            // Process already exited — expected
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error cleaning up orphaned cloudflared");
        }
        finally
        {
            CleanupPidFile();
        }
    }

    private static void SavePidFile(int pid)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PidFilePath)!);
            File.WriteAllText(PidFilePath, pid.ToString());
        }
        catch
        {
            // File IO failure is non-critical
        }
    }

    private static void CleanupPidFile()
    {
        try
        {
            File.Delete(PidFilePath);
        }
        catch
        {
            // Deletion failure is non-critical
        }
    }

    #endregion
}
