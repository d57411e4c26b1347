/*
 * Finds plugin folders, writes and builds new ones, publishes their tools as
 * plugin_{plugin}_{tool} definitions, and runs a tool by starting the plugin's run command through
 * the shell. A run writes one JSON line with the tool and its parameters, then loops: each line
 * the plugin writes back is either a final answer (it has success) or a batch of requests, which
 * HandleRequestAsync answers in order before the replies go back as one line. Requests are gated
 * by declared capabilities, per-execution counters and user confirmations through the callback
 * properties, which ScopePluginCallbacks swaps per chat. DiscoverPluginsAsync refreshes the cached
 * list that the tool-definition getters read under _lock, and FindAsync rediscovers on every
 * lookup. A call_tool request re-enters RunAsync one level deeper.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Plugins;

/// <summary>
/// The plugins in Constants.PluginsFolder, one folder each with its plugin.json; the folder name
/// is the plugin's name. A tool runs as the plugin's own process, spoken to over stdin/stdout as
/// PluginSdkTemplate documents it, within the Constants.Plugin* limits. A plugin's state and the
/// mark of its last good build are kept outside its folder, in AppData's plugin_state.
/// </summary>
public partial class PluginService : IPluginService
{
    /// <summary>
    /// Every plugin folder must hold this file; a folder without it is skipped by discovery.
    /// </summary>
    private const string ManifestFileName = "plugin.json";
    /// <summary>
    /// Holds &lt;name&gt;.json for state and &lt;name&gt;.built as the build mark, both keyed by
    /// folder name; RemovePluginAsync deletes both.
    /// </summary>
    internal static readonly string StateFolder = Path.Combine(Constants.AppDataFolder, "plugin_state");
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    /// <summary>
    /// UTF-8 without a byte-order mark, so nothing comes before the first JSON line a plugin reads
    /// on stdin; also used to count state size in bytes and to decode HTTP bodies.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly ISettingsService _settingsService;
    private readonly ICredentialService _credentialService;
    private readonly INotificationService _notificationService;
    private readonly ISchedulerService _schedulerService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PluginAiHandler _aiHandler;

    /// <summary>
    /// Guards swapping and reading _plugins; the list is only ever replaced as a whole, never
    /// changed in place.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// One lock for the state read-modify-write of all plugins, so two concurrent requests cannot
    /// overwrite each other's change to a state file.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private List<PluginInfo> _plugins = [];
    /// <summary>
    /// Last failed build output per plugin name, held in memory only; Load shows it while the built
    /// marker is missing, and a successful build removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _buildErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Plugins the user let use the AI, for this run of the app.</summary>
    private readonly ConcurrentDictionary<string, bool> _aiApproved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When null, ask_user requests fail with "The user cannot be asked here."
    /// </summary>
    public Func<string, string[], Task<string?>>? AskUserCallback { get; set; }
    /// <summary>
    /// Receives the progress text and optional percent; when null, progress requests are dropped
    /// but still answered with ok.
    /// </summary>
    public Action<string, int?>? PluginProgressCallback { get; set; }
    /// <summary>(plugin) → may it use the AI; asked before its first ai_prompt.</summary>
    public Func<string, Task<bool>>? ConfirmAiUsageCallback { get; set; }
    /// <summary>(plugin, credential) → may it read the credential; asked once, then remembered.</summary>
    public Func<string, string, Task<bool>>? ConfirmSecretAccessCallback { get; set; }
    /// <summary>(credential) → the credential the user picks for a key that has none.</summary>
    public Func<string, Task<Credential?>>? CreateCredentialCallback { get; set; }
    /// <summary>(plugin, tool) → may a call_tool run it; the trust check of a direct call.</summary>
    public Func<string, string, Task<bool>>? ConfirmCallToolCallback { get; set; }

    public PluginService(
        ISettingsService settingsService,
        ICredentialService credentialService,
        INotificationService notificationService,
        ISchedulerService schedulerService,
        IAiProviderFactory aiProviderFactory,
        IHttpClientFactory httpClientFactory)
    {
        _settingsService = settingsService;
        _credentialService = credentialService;
        _notificationService = notificationService;
        _schedulerService = schedulerService;
        _httpClientFactory = httpClientFactory;
        // ai_prompt requests are passed to this handler along with the call's number within the
        // execution.
        _aiHandler = new PluginAiHandler(aiProviderFactory);
    }

    /// <summary>
    /// Lowercase words joined by single hyphens: "my-tool" matches, while "-x", "a--b" and "My" do
    /// not. With no underscores allowed, the first "_" after "plugin_" in a call_tool name ends the
    /// name of a plugin created here.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex PluginNameRule();

    /// <summary>
    /// Allowed characters for state keys; the length limit is checked separately in StateAsync.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]+$")]
    private static partial Regex StateKeyRule();

    // ── Discover, create, build, remove ─────────────────────────────────

    public Task<IReadOnlyList<PluginInfo>> DiscoverPluginsAsync(CancellationToken ct = default)
    {
        // Created on first use so GetDirectories does not throw on a fresh install.
        Directory.CreateDirectory(Constants.PluginsFolder);
        // Every call rereads each manifest from disk; the result is sorted case-insensitively by
        // folder name.
        var plugins = Directory.GetDirectories(Constants.PluginsFolder)
            .Where(dir => File.Exists(Path.Combine(dir, ManifestFileName)))
            .Select(Load)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Publishes the new list in one assignment, so readers under the same lock see either the
        // old list or the new one.
        lock (_lock)
            _plugins = plugins;
        return Task.FromResult<IReadOnlyList<PluginInfo>>(plugins);
    }

    private PluginInfo Load(string directory)
    {
        // The name always comes from the folder, not from the manifest.
        var info = new PluginInfo { Name = Path.GetFileName(directory), DirectoryPath = directory };
        try
        {
            // A file holding the JSON literal null deserializes to a null manifest, which the Run
            // check below reports as having no run command.
            info.Manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(Path.Combine(directory, ManifestFileName)));
        }
        catch (JsonException ex)
        {
            info.LastError = $"plugin.json is not valid: {ex.Message}";
            return info;
        }

        // The missing run command is reported first; a plugin with a build step is ready only
        // while its .built marker exists, otherwise it shows the stored build error or the
        // not-built message.
        if (string.IsNullOrWhiteSpace(info.Manifest?.Run))
            info.LastError = "plugin.json has no run command.";
        else if (info.HasBuildStep && !File.Exists(BuiltMarkerPath(info.Name)))
            info.LastError = _buildErrors.GetValueOrDefault(info.Name) ?? "The plugin has not been built yet.";
        // Ready means no error was recorded; only ready plugins run or are offered as tools.
        info.IsReady = info.LastError is null;
        return info;
    }

    private async Task<PluginInfo> FindAsync(string name, CancellationToken ct)
    {
        var plugins = await DiscoverPluginsAsync(ct);
        // Matched case-insensitively against the folder name; the throw is turned into a failed
        // result by RunAsync.
        return plugins.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Plugin '{name}' is not installed.");
    }

    /// <summary>
    /// Writes the files and the manifest into a new folder, then builds the plugin when its
    /// manifest has a build step.
    /// </summary>
    public async Task<PluginInfo> CreatePluginAsync(string name, PluginManifest manifest, Dictionary<string, string> files, CancellationToken ct = default)
    {
        // Checked before any path is built, so the name can hold no separators or dots that would
        // lead outside PluginsFolder.
        if (!PluginNameRule().IsMatch(name))
            throw new ArgumentException($"'{name}' is not a valid plugin name: use lowercase letters, digits and hyphens.");
        var directory = Path.Combine(Constants.PluginsFolder, name);
        if (Directory.Exists(directory))
            throw new InvalidOperationException($"Plugin '{name}' already exists; remove it first or choose another name.");

        // The trailing separator makes the prefix test exact: a file in a sibling folder such as
        // "foo-bar" does not pass as inside "foo".
        var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        // Each key is resolved to a full path, so ".." segments and absolute keys are collapsed
        // before the check.
        var targets = files.Select(f => (Path: Path.GetFullPath(Path.Combine(directory, f.Key)), Content: f.Value)).ToList();
        // Every path is checked before anything is written, so a rejected set leaves no folder
        // behind. The Path: not null pattern tells a real match from the default tuple that
        // FirstOrDefault returns.
        if (targets.FirstOrDefault(t => !t.Path.StartsWith(root, StringComparison.Ordinal)) is { Path: not null } outside)
            throw new ArgumentException($"The file '{outside.Path}' would lie outside the plugin's folder.");

        foreach (var (path, content) in targets)
        {
            // Creates subfolders for nested keys such as "src/main.py".
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, content, ct);
        }
        // The manifest's name is overwritten with the folder name so the two agree.
        manifest.Name = name;
        // Needed when files is empty, since no file write has created the folder.
        Directory.CreateDirectory(directory);
        // Written after the files; if a file write fails first, the folder has no plugin.json and
        // discovery skips it.
        await File.WriteAllTextAsync(Path.Combine(directory, ManifestFileName), JsonSerializer.Serialize(manifest, IndentedJson), ct);

        // An empty or missing build command skips the build and goes straight to lookup.
        return manifest.Build is { Length: > 0 } ? await BuildPluginAsync(name, ct) : await FindAsync(name, ct);
    }

    /// <summary>
    /// Runs the manifest's build command in the plugin's folder; a failed build leaves the plugin
    /// not ready, with the end of the build's output as its error.
    /// </summary>
    public async Task<PluginInfo> BuildPluginAsync(string name, CancellationToken ct = default)
    {
        var plugin = await FindAsync(name, ct);
        // Without a build step there is nothing to do, and the plugin is returned as discovered.
        if (!plugin.HasBuildStep)
            return plugin;

        var marker = BuiltMarkerPath(plugin.Name);
        Directory.CreateDirectory(StateFolder);
        // Removing the marker first means the plugin counts as not built during the build and
        // after a timeout or cancellation.
        File.Delete(marker);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The build shares the tool-call time limit; the source is linked, so cancellation by the
        // caller also stops it.
        timeout.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        var start = ShellCommand(plugin.Manifest!.Build!, plugin.DirectoryPath);
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        var output = new StringBuilder();
        // stderr is drained while stdout is read; reading one after the other could stall if the
        // build filled the stderr pipe first.
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            // The combined output puts all of stdout before all of stderr rather than interleaving
            // them.
            output.Append(await process.StandardOutput.ReadToEndAsync(timeout.Token)).Append(await stderr);
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole tree so children started by the shell stop too; an error from a
            // process that has already exited is ignored, and the cancellation is rethrown.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        if (process.ExitCode == 0)
        {
            _buildErrors.TryRemove(plugin.Name, out _);
            // The marker holds the build time in round-trip format; Load only checks that it
            // exists.
            await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("O"), ct);
        }
        else
        {
            // Tail keeps at most the last 2000 characters of the combined output.
            _buildErrors[plugin.Name] = $"The build failed (exit code {process.ExitCode}): {Tail(output.ToString())}";
        }
        // Rediscovers so both the returned info and the cached list show the new marker or error.
        return await FindAsync(name, ct);
    }

    public async Task RemovePluginAsync(string name, CancellationToken ct = default)
    {
        var plugin = await FindAsync(name, ct);
        Directory.Delete(plugin.DirectoryPath, recursive: true);
        // File.Delete throws when the folder is missing but not when the file is, so the state
        // folder is made sure of first.
        Directory.CreateDirectory(StateFolder);
        File.Delete(StatePath(plugin.Name));
        File.Delete(BuiltMarkerPath(plugin.Name));
        // Refreshes the cached list so the removed plugin's tools stop being offered.
        await DiscoverPluginsAsync(ct);
    }

    // ── Tool definitions ────────────────────────────────────────────────

    public IReadOnlyList<ToolDefinition> GetAllPluginToolDefinitions()
    {
        // Reads the list cached by the last discovery, so a new plugin appears only after
        // DiscoverPluginsAsync has run.
        lock (_lock)
            return _plugins.Where(p => p.IsReady).SelectMany(ToolDefinitionsOf).ToList();
    }

    public IReadOnlyList<ToolDefinition> GetPluginToolDefinitions(IEnumerable<string> pluginNames)
    {
        // Names are matched case-insensitively; names of unknown plugins are ignored.
        var wanted = pluginNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_lock)
            return _plugins.Where(p => p.IsReady && wanted.Contains(p.Name)).SelectMany(ToolDefinitionsOf).ToList();
    }

    /// <summary>
    /// Each tool is published as plugin_{plugin}_{tool}, the form that call_tool parses back apart,
    /// with the plugin's name in brackets before its description.
    /// </summary>
    private static IEnumerable<ToolDefinition> ToolDefinitionsOf(PluginInfo plugin) =>
        plugin.Manifest!.Tools.Select(tool => new ToolDefinition
        {
            Name = $"plugin_{plugin.Name}_{tool.Name}",
            Description = $"[{plugin.Name}] {tool.GetDescription()}",
            Parameters = tool.Parameters.Select(p => new ToolParameter { Name = p.Name, Type = p.Type, Description = p.Description }).ToList(),
            Required = tool.Required,
        });

    // ── Callbacks ───────────────────────────────────────────────────────

    /// <summary>
    /// Sets the callbacks of one chat until the returned scope is disposed, then restores the ones
    /// that were set before; a null confirmAiUsage keeps the current one.
    /// </summary>
    public IDisposable ScopePluginCallbacks(
        Func<string, string[], Task<string>> askUser,
        Func<string, string, Task<bool>> confirmSecretAccess,
        Func<string, Task<Credential?>> createCredential,
        Func<string, Task<bool>>? confirmAiUsage = null)
    {
        // The four current callbacks are kept as one tuple so the scope can put them all back;
        // ConfirmCallToolCallback and PluginProgressCallback are not swapped.
        var previous = (AskUserCallback, ConfirmSecretAccessCallback, CreateCredentialCallback, ConfirmAiUsageCallback);
        // Wrapped because askUser returns Task<string> while the property expects Task<string?>,
        // and Task is not covariant.
        AskUserCallback = async (question, options) => await askUser(question, options);
        ConfirmSecretAccessCallback = confirmSecretAccess;
        CreateCredentialCallback = createCredential;
        ConfirmAiUsageCallback = confirmAiUsage ?? ConfirmAiUsageCallback;
        // Disposing sets back the callbacks this scope captured, whatever later scopes set, so
        // scopes should be disposed in the reverse order of their creation.
        return new Scope(() => (AskUserCallback, ConfirmSecretAccessCallback, CreateCredentialCallback, ConfirmAiUsageCallback) = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        /// <summary>
        /// Only the first Dispose call, even from concurrent threads, gets the action; later calls
        /// see null and do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }

    // ── Running a tool ──────────────────────────────────────────────────

    public async Task<ToolResult> ExecuteToolAsync(string pluginName, string localToolName, string argumentsJson, string toolCallId, CancellationToken ct = default)
    {
        // Depth 0 marks a top-level call, and the first answer may take up to PluginToolTimeoutMs.
        // A failed run becomes an error tool result, not an exception.
        var run = await RunAsync(pluginName, localToolName, argumentsJson, 0, Constants.PluginToolTimeoutMs, ct);
        return new ToolResult(toolCallId, run.Text, !run.Success);
    }

    /// <summary>
    /// Sends the plugin a tool it does not have: a plugin that answers at all speaks the protocol.
    /// </summary>
    public async Task<(bool ok, string? error)> PingPluginAsync(string name, CancellationToken ct = default)
    {
        // "__ping__" starts with "__", so RunAsync skips the tool-existence check; a plugin counts
        // as reachable when it sends a final answer, success or not, and its text is returned
        // either way.
        var run = await RunAsync(name, "__ping__", "{}", 0, Constants.PluginPingTimeoutMs, ct);
        return (run.Answered, run.Text);
    }

    /// <summary>What one run gave: whether the plugin sent its final answer, and its text.</summary>
    private sealed record RunResult(bool Answered, bool Success, string Text);

    /// <summary>The counts one execution is limited by.</summary>
    private sealed class Execution(PluginInfo plugin, int depth)
    {
        public PluginInfo Plugin { get; } = plugin;
        public int Depth { get; } = depth;
        /// <summary>
        /// Each counter is raised before its limit check, so the request that crosses the limit is
        /// the first one refused. A nested call_tool gets its own Execution with fresh counters.
        /// </summary>
        public int HttpRequests, AiCalls, Questions, ToolCalls;
        /// <summary>
        /// A manifest without capabilities declares none.
        /// </summary>
        public bool Declares(string capability) => Plugin.Manifest!.Capabilities?.Contains(capability) == true;
    }

    private async Task<RunResult> RunAsync(string pluginName, string tool, string argumentsJson, int depth, int firstAnswerTimeoutMs, CancellationToken ct)
    {
        PluginInfo plugin;
        try
        {
            // FindAsync rediscovers, so the plugin's current manifest and build state are used for
            // every run.
            plugin = await FindAsync(pluginName, ct);
        }
        catch (InvalidOperationException ex)
        {
            return new RunResult(false, false, ex.Message);
        }
        if (!plugin.IsReady)
            return new RunResult(false, false, $"Plugin {plugin.Name} is not ready: {plugin.LastError}");
        // Names starting with "__" skip the check, which is how the ping reaches a plugin without
        // a matching tool.
        if (!tool.StartsWith("__", StringComparison.Ordinal) && plugin.Manifest!.Tools.All(t => t.Name != tool))
            return new RunResult(false, false, $"Plugin {plugin.Name} has no tool '{tool}'.");

        var start = ShellCommand(plugin.Manifest!.Run, plugin.DirectoryPath);
        // All three streams are redirected: requests and replies go over stdin and stdout, and
        // stderr feeds error messages.
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.StandardInputEncoding = start.StandardOutputEncoding = Utf8;
        using var process = Process.Start(start)!;
        var stderr = new StringBuilder();
        // stderr is collected by events into a buffer, so a plugin that writes much to it does not
        // block on a full pipe while the host reads stdout; the lock is needed because the events
        // arrive on another thread.
        process.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        // Lines end with "\n" on every system, since each protocol message is one line.
        process.StandardInput.NewLine = "\n";
        // The last 2000 characters of stderr, added to failure messages.
        string Stderr() { lock (stderr) return Tail(stderr.ToString()); }

        var execution = new Execution(plugin, depth);
        // Elapsed time less waiting is the time spent waiting on the plugin itself.
        var readBudget = Stopwatch.StartNew();
        var waiting = TimeSpan.Zero;
        try
        {
            // Empty arguments become {}; invalid JSON throws here, out of RunAsync, after the
            // finally block has killed the process.
            using var arguments = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            // The first message: {"tool":...,"parameters":...}.
            await WriteLineAsync(process, new { tool, parameters = arguments.RootElement }, ct);

            for (var turns = 0; ; )
            {
                // The first answer gets the caller's timeout (tool or ping); each later read gets
                // PluginTurnTimeoutMs.
                var turnTimeout = turns == 0 ? firstAnswerTimeoutMs : Constants.PluginTurnTimeoutMs;
                // The overall budget counts only time spent on the plugin. With a budget of 60000
                // ms, 50000 ms elapsed and 20000 ms spent handling requests, 60000 − (50000 −
                // 20000) leaves 30000 ms.
                var left = TimeSpan.FromMilliseconds(Constants.PluginMultiTurnTimeoutMs) - (readBudget.Elapsed - waiting);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each read waits the smaller of the turn timeout and what is left; a negative
                // remainder becomes 0, which cancels at once.
                timeout.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(0, Math.Min(turnTimeout, left.TotalMilliseconds))));
                string? line;
                try
                {
                    line = await process.StandardOutput.ReadLineAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the linked timeout counts as too slow; cancellation by the caller is
                    // not caught and propagates.
                    return new RunResult(false, false, $"Plugin {plugin.Name} did not answer in time. {Stderr()}".TrimEnd());
                }
                // A null line means stdout was closed, usually because the plugin exited.
                if (line is null)
                    return new RunResult(false, false, $"Plugin {plugin.Name} ended without an answer. {Stderr()}".TrimEnd());
                // Blank lines are skipped without counting as a turn, though the time still counts
                // against the budget.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                JsonObject? message;
                try
                {
                    // JSON that is not an object, such as an array or a number, becomes null
                    // through the cast, the same as invalid JSON.
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    message = null;
                }
                // Any message with a success property is final, whatever else it holds; only JSON
                // true counts as success, so "true" as a string or 1 is a failure.
                if (message?["success"] is { } success)
                    return await FinishAsync(plugin, message, success.GetValueKind() == JsonValueKind.True, ct);
                // Anything else must carry a requests array, so a single stray print to stdout
                // ends the run.
                if (message?["requests"] is not JsonArray requests)
                    return new RunResult(false, false, $"Plugin {plugin.Name} wrote something other than protocol JSON: {Tail(line)}");
                // Turns count request batches: with a limit of N, N batches are handled and batch
                // N + 1 ends the run.
                if (++turns > Constants.PluginMaxTurns)
                    return new RunResult(false, false, $"Plugin {plugin.Name} went past {Constants.PluginMaxTurns} turns.");

                // The time the host spends on the requests (a question to the user may take
                // minutes) does not count against the plugin.
                var handling = Stopwatch.StartNew();
                var responses = new List<PluginResponse>();
                // Requests are handled one at a time in their order, and the replies keep that
                // order.
                foreach (var request in requests.Deserialize<List<PluginRequest>>() ?? [])
                    responses.Add(await HandleRequestAsync(execution, request, ct));
                // The handling time, including any nested call_tool run, is added to waiting so
                // that it is not counted against this plugin.
                waiting += handling.Elapsed;
                // All replies of a batch go back together as one {"responses":[...]} line.
                await WriteLineAsync(process, new { responses }, ct);
            }
        }
        catch (IOException ex)
        {
            // Writing to a plugin that has exited or closed its stdin throws IOException.
            return new RunResult(false, false, $"Plugin {plugin.Name} stopped reading its input: {ex.Message} {Stderr()}".TrimEnd());
        }
        finally
        {
            // Runs after every outcome, a final answer included, so a plugin still running after
            // it answers does not linger.
            try { process.Kill(entireProcessTree: true); } catch { }
        }
    }

    private static async Task WriteLineAsync(Process process, object message, CancellationToken ct)
    {
        // The default serializer output has no line breaks, so each message stays one line;
        // flushing makes it reach the plugin at once.
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), ct);
        await process.StandardInput.FlushAsync(ct);
    }

    /// <summary>The final answer: its result or error, after the actions it asks for.</summary>
    private async Task<RunResult> FinishAsync(PluginInfo plugin, JsonObject answer, bool success, CancellationToken ct)
    {
        // Actions run before the text is built; a missing actions array gives none, and unknown
        // action types are skipped.
        foreach (var action in answer["actions"] as JsonArray ?? [])
        {
            switch ((string?)action?["type"])
            {
                case "notify":
                    // The title defaults to the plugin's name and the type to Info.
                    await _notificationService.SendAsync(new NotificationRequest(
                        (string?)action["title"] ?? plugin.Name, (string?)action["message"] ?? "", NotificationTypeOf((string?)action["notification_type"])), ct);
                    break;
                case "scheduler_add":
                    await AddScheduledTaskAsync(plugin, action!.AsObject(), ct);
                    break;
            }
        }

        // A string result is passed on as it is, and any other JSON value as its JSON text. A
        // missing result on success gives empty text; a missing error on failure gives a generic
        // message.
        var text = answer[success ? "result" : "error"] is { } value
            ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString()
            : success ? "" : "The plugin reported an error.";
        return new RunResult(true, success, text);
    }

    /// <summary>Plugins may only schedule notifications, at most Constants.SchedulerMaxTasksPerPlugin.</summary>
    private async Task AddScheduledTaskAsync(PluginInfo plugin, JsonObject action, CancellationToken ct)
    {
        // Tasks are tagged with this string, which is also what the per-plugin count matches.
        var createdBy = $"plugin:{plugin.Name}";
        var existing = await _schedulerService.ListAsync(ct);
        // At the limit the action is dropped, with no report to the plugin or the user.
        if (existing.Count(t => t.CreatedBy == createdBy) >= Constants.SchedulerMaxTasksPerPlugin)
            return;
        // A cron makes a recurring task; without one the task fires once after delay_ms, which
        // defaults to 0.
        var cron = (string?)action["cron"];
        var payload = action["payload"];
        // The action type is always Notify, whatever the payload holds.
        await _schedulerService.AddAsync(new ScheduledTask
        {
            Name = (string?)action["name"] ?? plugin.Name,
            TriggerType = cron is null ? TriggerType.OneShot : TriggerType.Recurring,
            CronExpression = cron,
            DelayMs = cron is null ? (long?)action["delay_ms"] ?? 0 : null,
            ActionType = ScheduledActionType.Notify,
            ActionPayload = payload is null ? "" : payload.GetValueKind() == JsonValueKind.String ? payload.GetValue<string>() : payload.ToJsonString(),
            CreatedBy = createdBy,
        }, ct);
    }

    // ── Host requests ───────────────────────────────────────────────────

    private async Task<PluginResponse> HandleRequestAsync(Execution execution, PluginRequest request, CancellationToken ct)
    {
        var id = request.Id;
        var name = execution.Plugin.Name;
        try
        {
            switch (request.Type)
            {
                case "state_get":
                case "state_set":
                case "state_delete":
                case "state_list":
                    // State requests need no declared capability.
                    return await StateAsync(name, request, ct);

                case "http_request":
                    if (!execution.Declares("http"))
                        return MissingCapability(request, "http");
                    // With a limit of 10, the 11th request in one execution fails, and so does
                    // every later one, since the counter keeps rising.
                    if (++execution.HttpRequests > Constants.PluginHttpMaxRequestsPerExecution)
                        return PluginResponse.Fail(id, $"HTTP request limit exceeded ({Constants.PluginHttpMaxRequestsPerExecution} per execution).");
                    return await HttpAsync(request, ct);

                case "ai_prompt":
                    if (!execution.Declares("ai"))
                        return MissingCapability(request, "ai");
                    // Approval is asked once per plugin per run of the app; a refusal is not
                    // remembered, so the next ai_prompt asks again.
                    if (!_aiApproved.ContainsKey(name))
                    {
                        if (ConfirmAiUsageCallback is not { } confirmAi || !await confirmAi(name))
                            return PluginResponse.Fail(id, "The user did not allow this plugin to use the AI.");
                        _aiApproved[name] = true;
                    }
                    return await _aiHandler.ExecuteAsync(id, request, ++execution.AiCalls, ct);

                case "ask_user":
                    if (!execution.Declares("ask_user"))
                        return MissingCapability(request, "ask_user");
                    if (++execution.Questions > Constants.PluginMaxUserQuestions)
                        return PluginResponse.Fail(id, $"Question limit exceeded ({Constants.PluginMaxUserQuestions} per execution).");
                    if (AskUserCallback is not { } ask)
                        return PluginResponse.Fail(id, "The user cannot be asked here.");
                    // WaitAsync bounds the question by PluginAskUserTimeoutMs; its
                    // TimeoutException is turned by the catch below into "The request timed out."
                    // A null answer means the user gave none.
                    var answer = await ask(request.Question ?? "", request.Options ?? []).WaitAsync(TimeSpan.FromMilliseconds(Constants.PluginAskUserTimeoutMs), ct);
                    return answer is null ? PluginResponse.Fail(id, "The user did not answer.") : PluginResponse.Ok(id, answer);

                case "notify":
                    if (string.IsNullOrEmpty(request.Title))
                        return PluginResponse.Fail(id, "notify needs a title.");
                    var notification = new NotificationRequest(request.Title, request.Message ?? "", NotificationTypeOf(request.NotificationType),
                        Actions: request.Actions?.Take(3).ToList());
                    // Waits for a choice only when the plugin asks for one and there is at least
                    // one action; otherwise it sends the notification and answers "sent".
                    if (!request.WaitForAction || notification.Actions is not { Count: > 0 })
                    {
                        await _notificationService.SendAsync(notification, ct);
                        return PluginResponse.Ok(id, "sent");
                    }
                    var chosen = await _notificationService.SendWithActionsAsync(notification, TimeSpan.FromMilliseconds(Constants.PluginAskUserTimeoutMs), ct);
                    return chosen is null ? PluginResponse.Fail(id, "No action was chosen.") : PluginResponse.Ok(id, chosen);

                case "progress":
                    PluginProgressCallback?.Invoke(request.Message ?? "", request.Percent);
                    return PluginResponse.Ok(id, "ok");

                case "secret_get":
                    return await GetSecretAsync(name, request);

                case "secret_invalidate":
                    _credentialService.Delete(request.Key ?? "");
                    _settingsService.Current.ApprovedPluginCredentials.Remove($"{name}:{request.Key}");
                    // Saved so the removed approval stays removed after a restart.
                    await _settingsService.SaveAsync();
                    return PluginResponse.Ok(id, "Credential invalidated. Use secret_get to request new credentials.");

                case "call_tool":
                    if (!execution.Declares("call_tool"))
                        return MissingCapability(request, "call_tool");
                    if (++execution.ToolCalls > Constants.PluginMaxCrossPluginCalls)
                        return PluginResponse.Fail(id, $"Cross-plugin call limit exceeded ({Constants.PluginMaxCrossPluginCalls} per execution).");
                    // Depth starts at 0 for the top-level call. With a limit of 3, depths 0, 1 and
                    // 2 are allowed, and a call from depth 2 is refused, because 2 + 1 >= 3.
                    if (execution.Depth + 1 >= Constants.PluginMaxCallDepth)
                        return PluginResponse.Fail(id, $"Plugins may call each other at most {Constants.PluginMaxCallDepth} levels deep.");
                    // "plugin_weather_get_forecast" becomes "weather_get_forecast", which is split
                    // at the first underscore into plugin "weather" and tool "get_forecast". A
                    // missing prefix gives an empty target and separator −1, and a leading
                    // underscore gives 0; both are refused.
                    var target = (request.Tool ?? "").StartsWith("plugin_", StringComparison.Ordinal) ? request.Tool!["plugin_".Length..] : "";
                    var separator = target.IndexOf('_');
                    if (separator <= 0)
                        return PluginResponse.Fail(id, $"'{request.Tool}' is not a plugin tool (plugin_{{name}}_{{tool}}).");
                    // With no callback set, the call goes ahead without asking.
                    if (ConfirmCallToolCallback is { } confirmCall && !await confirmCall(target[..separator], target[(separator + 1)..]))
                        return PluginResponse.Fail(id, $"The user denied {request.Tool}. The action was not performed.");
                    // The nested run gets fresh counters and the full tool timeout, and its
                    // parameters default to {}.
                    var nested = await RunAsync(target[..separator], target[(separator + 1)..], request.Parameters?.GetRawText() ?? "{}",
                        execution.Depth + 1, Constants.PluginToolTimeoutMs, ct);
                    // The nested run's text is passed on for both success and failure.
                    return nested.Success ? PluginResponse.Ok(id, nested.Text) : PluginResponse.Fail(id, nested.Text);

                default:
                    return PluginResponse.Fail(id, $"Unknown request type '{request.Type}'.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return PluginResponse.Fail(id, ex is OperationCanceledException or TimeoutException ? "The request timed out." : ex.Message);
        }
    }

    private static PluginResponse MissingCapability(PluginRequest request, string capability) =>
        PluginResponse.Fail(request.Id, $"{request.Type} needs the \"{capability}\" capability in plugin.json.");

    /// <summary>
    /// Case-insensitive; a null or unknown type falls back to Info.
    /// </summary>
    private static NotificationType NotificationTypeOf(string? type) =>
        Enum.TryParse<NotificationType>(type, ignoreCase: true, out var parsed) ? parsed : NotificationType.Info;

    /// <summary>Keys up to Constants.PluginStateKeyMaxLength; the file up to Constants.PluginStateMaxSizeBytes.</summary>
    private async Task<PluginResponse> StateAsync(string plugin, PluginRequest request, CancellationToken ct)
    {
        // state_list needs no key; every other state request needs a key of 1 to
        // PluginStateKeyMaxLength characters that matches StateKeyRule.
        if (request.Type != "state_list" &&
            (request.Key is not { Length: > 0 } key || key.Length > Constants.PluginStateKeyMaxLength || !StateKeyRule().IsMatch(key)))
            return PluginResponse.Fail(request.Id, $"State keys are 1 to {Constants.PluginStateKeyMaxLength} letters, digits, dots, hyphens or underscores.");

        // The file is reread under the lock on every request, so each request sees the latest map.
        await _stateLock.WaitAsync(ct);
        try
        {
            var path = StatePath(plugin);
            // A missing file, or one holding the JSON literal null, gives an empty map.
            var state = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(path, ct)) ?? []
                : [];
            switch (request.Type)
            {
                case "state_get":
                    // Built directly rather than with Ok because Result may be null for an unknown
                    // key; the null is then left out, and the plugin sees success with no result.
                    return new PluginResponse { Id = request.Id, Success = true, Result = state.GetValueOrDefault(request.Key!) };
                case "state_list":
                    // The keys, as a JSON array of strings.
                    return PluginResponse.Ok(request.Id, JsonSerializer.Serialize(state.Keys));
                case "state_delete":
                    state.Remove(request.Key!);
                    break;
                default:
                    // state_set; a missing value is stored as an empty string.
                    state[request.Key!] = request.Value ?? "";
                    break;
            }

            var json = JsonSerializer.Serialize(state);
            // Size is measured on the UTF-8 bytes of the changed map; over the limit nothing is
            // written and the file keeps its earlier content.
            if (Utf8.GetByteCount(json) > Constants.PluginStateMaxSizeBytes)
                return PluginResponse.Fail(request.Id, $"State size limit exceeded ({Constants.PluginStateMaxSizeBytes / (1024 * 1024)} MB per plugin).");
            Directory.CreateDirectory(StateFolder);
            await File.WriteAllTextAsync(path, json, ct);
            return PluginResponse.Ok(request.Id, "ok");
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>HTTPS, or HTTP to this machine; the body up to Constants.PluginHttpMaxResponseBytes.</summary>
    private async Task<PluginResponse> HttpAsync(PluginRequest request, CancellationToken ct)
    {
        // Relative or malformed URLs fail TryCreate; plain HTTP passes only when the host is
        // loopback.
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var url) ||
            !(url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
            return PluginResponse.Fail(request.Id, "Only HTTPS URLs (or HTTP to localhost) are allowed.");

        // The method defaults to GET; an invalid method name throws, and HandleRequestAsync sends
        // back its message as the error.
        using var message = new HttpRequestMessage(new HttpMethod(request.Method ?? "GET"), url);
        if (request.Body is not null)
            message.Content = new StringContent(request.Body, Utf8);
        foreach (var (header, value) in request.Headers ?? [])
        {
            // Content headers such as Content-Type belong to the body, replacing its default.
            if (!message.Headers.TryAddWithoutValidation(header, value) && message.Content is not null)
            {
                message.Content.Headers.Remove(header);
                message.Content.Headers.TryAddWithoutValidation(header, value);
            }
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The plugin's timeout is clamped to between 1 ms and the default, so a plugin can shorten
        // it but not lengthen it: with a default of 30000, a request of 60000 gives 30000 and 0
        // gives 1.
        timeout.CancelAfter(Math.Clamp(request.TimeoutMs ?? Constants.PluginHttpDefaultTimeoutMs, 1, Constants.PluginHttpDefaultTimeoutMs));
        // Headers are read first so the body can be streamed and cut off at the size cap rather
        // than buffered whole.
        using var response = await _httpClientFactory.CreateClient().SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var body = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = await stream.ReadAsync(buffer, timeout.Token)) > 0;)
        {
            // Checked before each chunk is written; going over fails the whole request rather than
            // cutting the body short.
            if (body.Length + read > Constants.PluginHttpMaxResponseBytes)
                return PluginResponse.Fail(request.Id, $"The response is larger than {Constants.PluginHttpMaxResponseBytes / (1024 * 1024)} MB.");
            body.Write(buffer, 0, read);
        }

        // Response and content headers are merged, and a header with several values is joined with
        // ", ".
        var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
        // The result is a JSON string with status_code, headers and body. A non-2xx status still
        // counts as success, and the body is decoded as UTF-8 whatever charset it declares.
        return PluginResponse.Ok(request.Id, JsonSerializer.Serialize(new
        {
            status_code = (int)response.StatusCode,
            headers,
            body = Utf8.GetString(body.ToArray()),
        }));
    }

    /// <summary>
    /// The credential named by the key, or the one the user picks for it; each plugin is let read
    /// a credential once the user allows it, which ApprovedPluginCredentials remembers.
    /// </summary>
    private async Task<PluginResponse> GetSecretAsync(string plugin, PluginRequest request)
    {
        var credential = _credentialService.Get(request.Key ?? "");
        // For an unknown key the user may pick a credential, which is stored only when none by its
        // name exists yet.
        if (credential is null && CreateCredentialCallback is { } create && await create(request.Key ?? "") is { } picked)
        {
            credential = picked;
            if (_credentialService.Get(picked.Name) is null)
                _credentialService.Save(picked);
        }
        if (credential is null)
            return PluginResponse.Fail(request.Id, $"No credential '{request.Key}' is available.");

        var approvals = _settingsService.Current.ApprovedPluginCredentials;
        // Approval is keyed by plugin and credential name, so a picked credential with a different
        // name is approved under its own name.
        var approval = $"{plugin}:{credential.Name}";
        if (!approvals.Contains(approval))
        {
            if (ConfirmSecretAccessCallback is not { } confirm || !await confirm(plugin, credential.Name))
                return PluginResponse.Fail(request.Id, $"The user did not allow access to '{credential.Name}'.");
            approvals.Add(approval);
            // Saved to settings, so this approval lasts across runs, unlike the AI approval.
            await _settingsService.SaveAsync();
        }

        // A JSON object whose type field tells its shape: userpass, jsonfile, or secret for every
        // other credential type.
        return PluginResponse.Ok(request.Id, credential.Type switch
        {
            CredentialType.UserPass => JsonSerializer.Serialize(new { type = "userpass", username = credential.Username, password = credential.Password }),
            CredentialType.JsonFile => JsonSerializer.Serialize(new { type = "jsonfile", content = credential.JsonContent, filename = credential.JsonFileName }),
            _ => JsonSerializer.Serialize(new { type = "secret", value = credential.Value }),
        });
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static string StatePath(string plugin) => Path.Combine(StateFolder, plugin + ".json");

    private static string BuiltMarkerPath(string plugin) => Path.Combine(StateFolder, plugin + ".built");

    /// <summary>A plugin's run or build command, through the system's shell, in its folder.</summary>
    private static ProcessStartInfo ShellCommand(string command, string directory)
    {
        // The command runs through cmd /c or sh -c, so it may use pipes, && and the shell's PATH
        // lookup; passing arguments as a list keeps the whole command as one argument.
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo("cmd.exe", ["/c", command]) : new ProcessStartInfo("/bin/sh", ["-c", command]);
        // Runs in the plugin's folder so that relative paths in the command resolve there.
        start.WorkingDirectory = directory;
        // Shell execution is off because stream redirection requires it.
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        return start;
    }

    /// <summary>
    /// Keeps at most the last 2000 characters, trimmed: 5000 characters of output become "..." plus
    /// the last 2000.
    /// </summary>
    private static string Tail(string text) => text.Length <= 2000 ? text.Trim() : "..." + text[^2000..].Trim();
}
