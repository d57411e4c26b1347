/*
 * Installs and runs signal-cli so the app can link to Signal as a secondary device and send
 * messages through it. EnsureSignalCliAsync looks for signal-cli and a Java 25+ runtime under
 * Constants.SignalCliFolder and the usual install locations, and downloads whichever is missing
 * from Adoptium or GitHub. The linking flow takes three calls in order: StartLinkingAsync returns
 * the link URI and the live process, GenerateQrCodePng turns that URI into an image, and
 * WaitForLinkingCompleteAsync waits for the scan and then reads the phone number. Every signal-cli
 * call is built by CreateSignalCliProcessInfo with the same --config folder, so all runs share one
 * account store.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Selrilix.Core;
using Microsoft.Extensions.Logging;
using QRCoder;
namespace Selrilix.Services.Messaging.Setup;
/// <summary>
/// Downloads signal-cli + portable JDK automatically, then drives the device-linking flow.
/// </summary>
public class SignalSetupService(IHttpClientFactory httpClientFactory, ILogger<SignalSetupService> logger)
{
    /// <summary>Ensures signal-cli and a suitable JDK are available, downloading whatever is missing.</summary>
    public async Task<(bool Success, string Error)> EnsureSignalCliAsync(
        Action<string>? onProgress = null,
        CancellationToken ct = default)
    {
        try
        {
            string? cliBat  = FindSignalCli();
            string? javaExe = FindJava();
            // Only the first Java that FindJava returns is version-checked, so an old system JDK
            // ranked first triggers a portable download.
            bool    javaOk  = javaExe is not null && await IsJavaVersionOkAsync(javaExe, ct);

            if (cliBat is not null && javaOk)
            {
                onProgress?.Invoke("signal-cli is ready.");
                return (true, string.Empty);
            }

            // Java is handled before signal-cli because the later signal-cli runs need a working
            // runtime, and a failed JDK download ends setup before any signal-cli download starts.
            if (!javaOk)
            {
                onProgress?.Invoke("Downloading Java...");
                var (jdkOk, jdkErr) = await DownloadPortableJdkAsync(onProgress, ct);
                if (!jdkOk)
                    return (false, jdkErr);

                // FindJava is re-run after the download because the new JDK lives in a jdk-*
                // folder under the portable java directory, which FindJava ranks ahead of system
                // installs.
                javaExe = FindJava();
                if (javaExe is null || !await IsJavaVersionOkAsync(javaExe, ct))
                    return (false, "Java download completed but binary not found.");
            }

            if (cliBat is null)
            {
                onProgress?.Invoke("Downloading signal-cli...");
                var (cliOk, cliErr) = await DownloadSignalCliAsync(onProgress, ct);
                if (!cliOk)
                    return (false, cliErr);
            }

            // Both the "already present" and the "just downloaded" paths end here, so the returned
            // success always means FindSignalCli found the .bat file.
            cliBat = FindSignalCli();
            if (cliBat is null)
                return (false, "signal-cli download completed but binary not found.");

            onProgress?.Invoke("signal-cli is ready.");
            return (true, string.Empty);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown above; any other failure is logged and returned as its
            // message, so callers only inspect the tuple.
            logger.LogWarning(ex, "Signal CLI setup failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Starts the linking process. Returns the tsdevice:// URI and a running Process to wait on.
    /// </summary>
    public async Task<(bool Success, string LinkUri, Process? Process, string Error)> StartLinkingAsync(
        string deviceName = "Selrilix",
        CancellationToken ct = default)
    {
        string? cliBat = FindSignalCli();
        if (cliBat is null)
            return (false, string.Empty, null, "signal-cli not found.");

        string? java = FindJava();
        if (java is null)
            return (false, string.Empty, null, "Java not found.");

        try
        {
            // With the default name this builds the arguments link -n "Selrilix", placed after the
            // shared --config option.
            var psi  = CreateSignalCliProcessInfo(cliBat, java, $"link -n {QuoteCliArg(deviceName)}");
            var proc = Process.Start(psi);

            if (proc is null)
                return (false, string.Empty, null, "Failed to start signal-cli.");

            // Only the first stdout line is read, because signal-cli prints the link URI first and
            // then keeps running until the device is scanned.
            string uri = await proc.StandardOutput.ReadLineAsync(ct) ?? string.Empty;

            // Both URI schemes are accepted, compared without regard to case; anything else means
            // signal-cli failed, so stderr is returned as the reason.
            if (string.IsNullOrEmpty(uri) ||
                (!uri.StartsWith("tsdevice://", StringComparison.OrdinalIgnoreCase) &&
                 !uri.StartsWith("sgnl://",    StringComparison.OrdinalIgnoreCase)))
            {
                string stderr = await proc.StandardError.ReadToEndAsync(ct);
                // The process is killed and disposed here because on failure no caller receives
                // it.
                try { proc.Kill(); } catch { }
                proc.Dispose();
                return (false, string.Empty, null, $"Unexpected output: {stderr}");
            }

            // On success the caller owns the process and must pass it to
            // WaitForLinkingCompleteAsync, which disposes it.
            return (true, uri.Trim(), proc, string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Signal linking start failed");
            return (false, string.Empty, null, ex.Message);
        }
    }

    /// <summary>
    /// Waits for the link process started by StartLinkingAsync, then runs listAccounts to find the
    /// number that was linked; the process is always disposed on return.
    /// </summary>
    public async Task<(bool Success, string PhoneNumber, string Error)> WaitForLinkingCompleteAsync(
        Process linkProcess,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // One linked token carries both the caller's cancellation and the timeout, so either one
        // ends the wait in the same catch block.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            await linkProcess.WaitForExitAsync(cts.Token);

            // A non-zero exit means linking was refused or failed, and stderr carries signal-cli's
            // reason.
            if (linkProcess.ExitCode != 0)
            {
                string err = await linkProcess.StandardError.ReadToEndAsync(cts.Token);
                return (false, string.Empty, $"Linking failed: {err}");
            }

            // GetLinkedAccountAsync throws OperationCanceledException on timeout, which lands in
            // the catch below and is reported as the QR timeout message.
            string? phone = await GetLinkedAccountAsync(cts.Token);
            return !string.IsNullOrEmpty(phone)
                ? (true, phone, string.Empty)
                : (false, string.Empty, "Linked but couldn't determine phone number.");
        }
        catch (OperationCanceledException)
        {
            // Timeout and the caller's cancellation both end the link process.
            try { linkProcess.Kill(entireProcessTree: true); } catch { }
            return (false, string.Empty, "Timeout — QR code was not scanned.");
        }
        finally
        {
            linkProcess.Dispose();
        }
    }

    /// <summary>
    /// Sends one message through the linked account to check that signal-cli can deliver it.
    /// </summary>
    public async Task<(bool Success, string Error)> TestConnectionAsync(
        string senderNumber,
        string recipientNumber,
        string testMessage,
        CancellationToken ct = default)
    {
        try
        {
            // With sender +1, message Hi and recipient +2 this builds: -u "+1" send -m "Hi" "+2";
            // the message is escaped and wrapped in quotes here rather than through QuoteCliArg.
            var (ok, _, err) = await RunSignalCliAsync(
                $"-u {QuoteCliArg(senderNumber)} send -m \"{EscapeCliArg(testMessage)}\" {QuoteCliArg(recipientNumber)}",
                ct, timeoutSeconds: 30);

            return ok ? (true, string.Empty) : (false, err);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Signal test failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Encodes the link URI as a PNG QR image with medium error correction at 8 pixels per module,
    /// for the user to scan from the Signal app.
    /// </summary>
    public byte[] GenerateQrCodePng(string uri)
    {
        using var gen  = new QRCodeGenerator();
        using var data = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule: 8);
    }

    // ─── Private helpers ─────────────────────────────────────────────────────

    internal async Task<(bool Success, string Output, string Error)> RunSignalCliAsync(
        string args,
        CancellationToken ct,
        int timeoutSeconds = 60,
        string? input = null)
    {
        // Both binaries are located on every call, so a missing install gives a false result
        // instead of an exception.
        string? cliBat = FindSignalCli();
        if (cliBat is null)
            return (false, string.Empty, "signal-cli not found.");

        string? java = FindJava();
        if (java is null)
            return (false, string.Empty, "Java not found.");

        try
        {
            var    psi  = CreateSignalCliProcessInfo(cliBat, java, args);
            // Standard input is redirected only when there is input to send; UTF-8 without a BOM
            // keeps stray marker bytes out of that input.
            psi.RedirectStandardInput = input is not null;
            psi.StandardInputEncoding = input is not null ? new UTF8Encoding(false) : null;
            using var proc = Process.Start(psi);

            if (proc is null)
                return (false, string.Empty, "Failed to start signal-cli.");

            if (input is not null)
            {
                await proc.StandardInput.WriteAsync(input.AsMemory(), ct);
                // Closing stdin after writing signals end of input, so a command reading stdin can
                // finish instead of waiting forever.
                proc.StandardInput.Close();
            }

            // The timeout starts after the input is written, so a slow write is not counted
            // against timeoutSeconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                // Both pipes are read at once, so a full stderr cannot block signal-cli while
                // stdout is awaited.
                var stderrTask = proc.StandardError.ReadToEndAsync(cts.Token);
                // The stdout read runs while the stderr task is already pending.
                string stdout = await proc.StandardOutput.ReadToEndAsync(cts.Token);
                string stderr = await stderrTask;
                // The exit code is read only after WaitForExitAsync, since it is not available
                // while the process runs.
                await proc.WaitForExitAsync(cts.Token);

                return proc.ExitCode == 0
                    ? (true,  stdout, string.Empty)
                    : (false, stdout, stderr);
            }
            catch (OperationCanceledException)
            {
                // On timeout or cancellation the whole process tree is killed and the exception
                // rethrown, so callers see OperationCanceledException rather than a false tuple.
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, string.Empty, ex.Message); }
    }

    private ProcessStartInfo CreateSignalCliProcessInfo(string cliBat, string javaPath, string args)
    {
        string dataFolder = Constants.SignalCliDataFolder;
        // The config folder is created before each run so --config always names an existing
        // directory.
        Directory.CreateDirectory(dataFolder);

        // Every command gets --config first, which is how listAccounts finds the account that an
        // earlier link run stored.
        var psi = new ProcessStartInfo(cliBat, $"--config \"{dataFolder}\" {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };

        // Two levels up from the java binary gives the JDK root: C:\x\jdk-25\bin\java.exe becomes
        // C:\x\jdk-25, which signal-cli.bat reads as JAVA_HOME.
        string? javaHome = Path.GetDirectoryName(Path.GetDirectoryName(javaPath));
        if (!string.IsNullOrEmpty(javaHome))
            psi.EnvironmentVariables["JAVA_HOME"] = javaHome;

        return psi;
    }

    internal static string? FindSignalCli()
    {
        // The expected layout is bin\signal-cli-*\bin\signal-cli.bat under the signal-cli folder,
        // which is the folder DownloadSignalCliAsync extracts into.
        string binDir = Path.Combine(Constants.SignalCliFolder, "bin");
        if (!Directory.Exists(binDir)) return null;

        try
        {
            // The first matching folder in enumeration order wins; the folders are not sorted by
            // version here.
            foreach (var dir in Directory.EnumerateDirectories(binDir, "signal-cli-*"))
            {
                string candidate = Path.Combine(dir, "bin", "signal-cli.bat");
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }

        return null;
    }

    internal static string? FindJava()
    {
        // Candidates are collected in priority order: portable JDK, Program Files vendor folders,
        // JAVA_HOME, then PATH.
        var candidates = new List<string>();

        // Portable JDK in our folder
        string javaDir = Path.Combine(Constants.SignalCliFolder, "java");
        if (Directory.Exists(javaDir))
        {
            try
            {
                // Descending string order puts a folder such as jdk-25... ahead of jdk-21..., so
                // the higher-numbered JDK is tried first.
                foreach (var dir in Directory.EnumerateDirectories(javaDir, "jdk-*")
                                              .OrderByDescending(d => d))
                {
                    string candidate = Path.Combine(dir, "bin", "java.exe");
                    if (File.Exists(candidate)) candidates.Add(candidate);
                }
            }
            catch { }
        }

        // System JDK install locations
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Each vendor root is searched the same way; a missing root is skipped and a folder error
        // only drops that root.
        foreach (string root in new[] {
            Path.Combine(pf, "Microsoft"),
            Path.Combine(pf, "Eclipse Adoptium"),
            Path.Combine(pf, "Java"),
            Path.Combine(pf, "OpenJDK") })
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root, "jdk-*")
                                              .OrderByDescending(d => d))
                {
                    string candidate = Path.Combine(dir, "bin", "java.exe");
                    if (File.Exists(candidate)) candidates.Add(candidate);
                }
            }
            catch { }
        }

        // JAVA_HOME
        string? javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(javaHome))
        {
            string candidate = Path.Combine(javaHome, "bin", "java.exe");
            if (File.Exists(candidate)) candidates.Add(candidate);
        }

        // PATH
        foreach (var dir in Environment.GetEnvironmentVariable("PATH")?.Split(';') ?? [])
        {
            try
            {
                // Each PATH entry is checked for java.exe directly, without a bin subfolder, and
                // an entry that throws is skipped without stopping the loop.
                string candidate = Path.Combine(dir, "java.exe");
                if (File.Exists(candidate)) candidates.Add(candidate);
            }
            catch { }
        }

        // Returns the first existing java.exe, or null; the version is not checked here, so
        // callers run IsJavaVersionOkAsync themselves.
        return candidates.FirstOrDefault();
    }

    /// <summary>Returns true if the java binary is a recent enough version (25+) to run signal-cli.</summary>
    private static async Task<bool> IsJavaVersionOkAsync(string javaPath, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo(javaPath, "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            };
            using var p = Process.Start(psi);
            if (p is null) return false;

            // "java -version" writes to stderr in the form: java version "8.0.x" or openjdk version "21"
            string stderr = await p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);

            // For openjdk version "25.0.1" the group is 25 and the check passes; for java version
            // "1.8.0_x" it is 1 and fails.
            var m = System.Text.RegularExpressions.Regex.Match(stderr, @"version ""(\d+)");
            // A start failure, missing version text or any exception all count as "not usable",
            // which makes EnsureSignalCliAsync download a JDK.
            return m.Success && int.TryParse(m.Groups[1].Value, out int major) && major >= 25;
        }
        catch { return false; }
    }

    private async Task<(bool Success, string Error)> DownloadPortableJdkAsync(
        Action<string>? onProgress, CancellationToken ct)
    {
        try
        {
            // Each download builds a fresh client from the factory and adds a User-Agent header
            // before the API calls.
            var client = httpClientFactory.CreateClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Selrilix/1.0");

            // Adoptium API — get JDK 25 Windows x64 zip
            string apiUrl = "https://api.adoptium.net/v3/assets/latest/25/hotspot?architecture=x64&image_type=jdk&os=windows&vendor=eclipse";
            // Adoptium answers with an array of assets; each one's binary.package holds the file
            // name and download link.
            var assets = await client.GetFromJsonAsync<JsonElement[]>(apiUrl, ct);

            string? downloadUrl = null;
            string? fileName    = null;

            if (assets is not null)
            {
                foreach (var asset in assets)
                {
                    if (!asset.TryGetProperty("binary",    out var binary))    continue;
                    if (!binary.TryGetProperty("package", out var pkg))       continue;
                    string name = pkg.GetProperty("name").GetString() ?? string.Empty;
                    // Only a .zip package is taken because extraction below uses ZipFile.
                    if (!name.EndsWith(".zip")) continue;
                    downloadUrl = pkg.GetProperty("link").GetString();
                    fileName    = name;
                    break;
                }
            }

            if (downloadUrl is null || fileName is null)
                return (false, "Could not find JDK 21 download from Adoptium.");

            onProgress?.Invoke($"Downloading {fileName}...");

            string javaDir  = Path.Combine(Constants.SignalCliFolder, "java");
            Directory.CreateDirectory(javaDir);
            string archivePath = Path.Combine(javaDir, fileName);

            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // whole in memory.
            using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // The file stream is disposed before extraction so the archive is fully written and
            // closed when ZipFile opens it.
            await using (var fs = File.Create(archivePath))
                await response.Content.CopyToAsync(fs, ct);

            onProgress?.Invoke("Extracting Java...");
            // Overwriting lets a repeated setup extract over a JDK folder left by an earlier run.
            System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, javaDir, overwriteFiles: true);
            // Deleting the archive is best-effort; a leftover file does not affect FindJava, which
            // looks only at jdk-* folders.
            try { File.Delete(archivePath); } catch { }

            return (true, string.Empty);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "JDK download failed");
            return (false, ex.Message);
        }
    }

    private async Task<(bool Success, string Error)> DownloadSignalCliAsync(
        Action<string>? onProgress, CancellationToken ct)
    {
        try
        {
            var client = httpClientFactory.CreateClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Selrilix/1.0");

            string apiUrl = "https://api.github.com/repos/AsamK/signal-cli/releases/latest";
            // The latest-release JSON holds an assets array with a name and a browser_download_url
            // for each file.
            var release = await client.GetFromJsonAsync<JsonElement>(apiUrl, ct);

            string? downloadUrl = null;
            string? fileName    = null;

            if (release.TryGetProperty("assets", out var assets))
                foreach (var asset in assets.EnumerateArray())
                {
                    string name = asset.GetProperty("name").GetString() ?? string.Empty;
                    if (!name.EndsWith(".tar.gz")) continue;
                    // Names containing "native" or "Linux" are skipped, so the first remaining
                    // .tar.gz is the one used.
                    if (name.Contains("native") || name.Contains("Linux")) continue;
                    downloadUrl = asset.GetProperty("browser_download_url").GetString();
                    fileName    = name;
                    break;
                }

            if (downloadUrl is null || fileName is null)
                return (false, "Could not find signal-cli release on GitHub.");

            onProgress?.Invoke($"Downloading {fileName}...");

            string binDir = Path.Combine(Constants.SignalCliFolder, "bin");
            Directory.CreateDirectory(binDir);
            string archivePath = Path.Combine(binDir, fileName);

            using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            await using (var fs = File.Create(archivePath))
                await response.Content.CopyToAsync(fs, ct);

            onProgress?.Invoke("Extracting signal-cli...");
            // The system tar tool unpacks the .tar.gz into the bin folder, where FindSignalCli
            // then looks for a signal-cli-* folder.
            var (extractOk, extractErr) = await RunProcessAsync(
                "tar", $"-xzf \"{archivePath}\" -C \"{binDir}\"", ct, timeoutSeconds: 60);

            if (!extractOk)
                return (false, $"Extraction failed: {extractErr}");

            // The archive is removed only after a successful extraction; a failed extraction
            // returns above and leaves it in place.
            try { File.Delete(archivePath); } catch { }

            return (true, string.Empty);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "signal-cli download failed");
            return (false, ex.Message);
        }
    }

    private async Task<string?> GetLinkedAccountAsync(CancellationToken ct)
    {
        // listAccounts runs against the same --config folder as the link process, so it sees the
        // newly linked account.
        var (ok, output, _) = await RunSignalCliAsync("listAccounts", ct, timeoutSeconds: 15);
        if (!ok || string.IsNullOrWhiteSpace(output))
            return null;

        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = line.Trim();
            // A line such as "Number: +15551234" yields "+15551234"; the first such line wins, and
            // output with none gives null.
            if (trimmed.StartsWith("Number:", StringComparison.Ordinal))
                return trimmed["Number:".Length..].Trim();
        }

        return null;
    }

    /// <summary>
    /// Runs any external tool with a timeout and reports success by exit code, returning stderr
    /// text on failure.
    /// </summary>
    private static async Task<(bool Success, string Error)> RunProcessAsync(
        string fileName, string args, CancellationToken ct, int timeoutSeconds = 120)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            };
            using var proc = Process.Start(psi);
            if (proc is null)
                return (false, $"Failed to start {fileName}.");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            // Only stderr is collected, since callers need just the error text.
            string error = await proc.StandardError.ReadToEndAsync(cts.Token);
            await proc.WaitForExitAsync(cts.Token);

            return proc.ExitCode == 0
                ? (true, string.Empty)
                : (false, error);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so C:\a"b becomes C:\\a\"b and the added
    /// backslash is not escaped again.
    /// </summary>
    private static string EscapeCliArg(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Wraps the escaped value in quotes; null becomes an empty quoted argument "".
    /// </summary>
    private static string QuoteCliArg(string? value) =>
        $"\"{EscapeCliArg(value ?? string.Empty)}\"";
}
