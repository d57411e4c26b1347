using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.CliAgents;

/// <summary>
/// The coding agents of CliAgentInfo.KnownAgents: command-line programs installed globally from
/// npm (so they need Node.js), each run non-interactively in a working folder with its print and
/// skip-permissions flags and the user's API key in its environment variable.
/// </summary>
public class CliAgentService : ICliAgentService
{
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private readonly ConcurrentDictionary<int, Process> _running = new();
    private string? _npmBin;

    public CliAgentService(ISettingsService settingsService, DpapiProtector protector)
    {
        _settingsService = settingsService;
        _protector = protector;
    }

    public bool IsNodeJsAvailable() => FindOnPath("node") is not null;

    /// <summary>Installs Node.js LTS with winget on Windows when it is missing.</summary>
    public async Task EnsureNodeJsAsync(CancellationToken ct)
    {
        if (IsNodeJsAvailable())
            return;
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Node.js is not installed; the CLI agents need it.");
        var (exitCode, output) = await RunAsync("winget", ["install", "--id", "OpenJS.NodeJS.LTS", "-e", "--silent", "--accept-package-agreements", "--accept-source-agreements"], null, null, null, ct);
        if (exitCode != 0)
            throw new InvalidOperationException($"Node.js could not be installed: {output}");
        // winget changes the PATH of new processes only; the usual install folder is added here.
        var nodeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs");
        Environment.SetEnvironmentVariable("PATH", $"{nodeFolder}{Path.PathSeparator}{Environment.GetEnvironmentVariable("PATH")}");
    }

    /// <summary>
    /// Marks each known agent installed when npm's global folder holds its command, and keyed when
    /// the setting that RequiredApiKeyField names holds a key.
    /// </summary>
    public async Task<IReadOnlyList<CliAgentInfo>> DetectAgentsAsync(CancellationToken ct)
    {
        var bin = await NpmBinAsync(ct);
        foreach (var agent in CliAgentInfo.KnownAgents)
        {
            agent.IsInstalled = bin is not null && CommandIn(bin, agent.Name) is not null;
            agent.HasRequiredKey = !string.IsNullOrEmpty(KeyOf(agent));
        }
        return CliAgentInfo.KnownAgents;
    }

    public async Task InstallAgentAsync(string agentName, CancellationToken ct)
    {
        var agent = Known(agentName);
        var npm = FindOnPath("npm") ?? throw new InvalidOperationException("npm is not installed; it comes with Node.js.");
        var (exitCode, output) = await RunAsync(npm, ["install", "-g", agent.NpmPackage], null, null, null, ct);
        if (exitCode != 0)
            throw new InvalidOperationException($"npm could not install {agent.NpmPackage}: {Tail(output)}");
        agent.IsInstalled = true;
    }

    /// <summary>
    /// Runs the agent on the prompt and returns what it printed; each line also goes to onOutput as
    /// it comes. A visible run gets a console window of its own.
    /// </summary>
    public async Task<string> RunAgentAsync(string agentName, string prompt, string workingDirectory, CancellationToken ct,
        Action<string>? onOutput = null, bool visible = false)
    {
        var agent = Known(agentName);
        var command = await NpmBinAsync(ct) is { } bin ? CommandIn(bin, agent.Name) : null;
        if (command is null)
            throw new InvalidOperationException($"The {agent.Name} agent is not installed.");
        var key = KeyOf(agent);
        if (string.IsNullOrEmpty(key))
            throw new InvalidOperationException($"The {agent.Name} agent needs its API key in Settings.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        var (exitCode, output) = await RunAsync(command, [agent.PrintFlag, prompt, agent.SkipPermissionsFlag], workingDirectory,
            new Dictionary<string, string> { [agent.EnvVarName] = key }, onOutput, timeout.Token, visible);
        if (exitCode != 0)
            throw new InvalidOperationException($"The {agent.Name} agent ended with code {exitCode}: {Tail(output)}");
        return output.TrimEnd();
    }

    public void KillAllAgents()
    {
        foreach (var process in _running.Values)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        _running.Clear();
    }

    private static CliAgentInfo Known(string agentName) =>
        CliAgentInfo.KnownAgents.FirstOrDefault(a => a.Name.Equals(agentName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown CLI agent '{agentName}'.");

    private string KeyOf(CliAgentInfo agent) =>
        typeof(AppSettings).GetProperty(agent.RequiredApiKeyField)?.GetValue(_settingsService.Current) is string stored
            ? _protector.Unprotect(stored)
            : string.Empty;

    /// <summary>The folder of npm's global commands: the global prefix on Windows, its bin elsewhere.</summary>
    private async Task<string?> NpmBinAsync(CancellationToken ct)
    {
        if (_npmBin is not null || FindOnPath("npm") is not { } npm)
            return _npmBin;
        var (exitCode, prefix) = await RunAsync(npm, ["prefix", "-g"], null, null, null, ct);
        if (exitCode == 0)
            _npmBin = OperatingSystem.IsWindows() ? prefix.Trim() : Path.Combine(prefix.Trim(), "bin");
        return _npmBin;
    }

    private static string? CommandIn(string folder, string name) =>
        (OperatingSystem.IsWindows() ? new[] { name + ".cmd", name + ".exe" } : [name])
            .Select(file => Path.Combine(folder, file))
            .FirstOrDefault(File.Exists);

    private static string? FindOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => CommandIn(dir, name))
            .FirstOrDefault(path => path is not null);

    /// <summary>Runs a program to its end; stdout and stderr together, line by line, as the output.</summary>
    private async Task<(int ExitCode, string Output)> RunAsync(string program, string[] arguments, string? workingDirectory,
        Dictionary<string, string>? environment, Action<string>? onOutput, CancellationToken ct, bool visible = false)
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = !visible,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
        };
        foreach (var (name, value) in environment ?? [])
            start.Environment[name] = value;

        using var process = new Process { StartInfo = start };
        var output = new StringBuilder();
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            onOutput?.Invoke(e.Data);
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        _running[process.Id] = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        finally
        {
            _running.TryRemove(process.Id, out _);
        }
        lock (output) return (process.ExitCode, output.ToString());
    }

    private static string Tail(string text) => text.Length <= 2000 ? text.Trim() : "..." + text[^2000..].Trim();
}
