/*
 * Runs a single tool call from the AI and always turns the outcome into a ToolResult tied to the
 * call's id. ExecuteAsync parses the arguments once, sends Office and app tools to the first
 * matching IOfficeToolService, and sends everything else through a name switch to helpers grouped
 * by prefix. Actions that change things wait for a user answer from the Confirm callbacks before
 * they run. ScopeConfirmCallbacks swaps those callbacks for a while, and the nested CallbackScope
 * puts the earlier ones back. Exceptions become error results; the only one rethrown is a
 * cancellation that the caller's token asked for.
 */
using System.Text;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging;
using Selrilix.Services.Plugins;

namespace Selrilix.Services.Tools;

/// <summary>
/// Runs the tool calls of the AI: Office and app tools go to the IOfficeToolService whose
/// ToolPrefix the name starts with, the others by name as the *ToolDefinitions files group them.
/// Writes, risky system actions and plugin tools are confirmed through the callbacks first; a
/// "no" gives a denied result and the action does not run.
/// </summary>
public partial class ToolExecutor : IToolExecutor
{
    /// <summary>Prefixes whose tools change documents, confirmed like write_file.</summary>
    private static readonly string[] OfficeWritePrefixes = ["excel_", "word_", "ppt_"];

    /// <summary>System tools that ask ConfirmSystemActionCallback first.</summary>
    private static readonly HashSet<string> ConfirmedSystemTools = ["sys_launch_app", "sys_kill_process", "sys_install_package"];

    /// <summary>
    /// Used only to pretty-print a scheduled task for scheduler_get.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    private readonly IFileService _fileService;
    private readonly IPathValidator _pathValidator;
    private readonly ISettingsService _settingsService;
    private readonly IActiveWindowService _activeWindowService;
    private readonly ISystemService _systemService;
    /// <summary>
    /// Checked in enumeration order; the first service whose ToolPrefix the name starts with takes
    /// the call.
    /// </summary>
    private readonly IEnumerable<IOfficeToolService> _officeTools;
    /// <summary>
    /// The optional services from here on may be null; their tool groups then answer through
    /// Unavailable instead of throwing.
    /// </summary>
    private readonly IMemoryService? _memoryService;
    private readonly INotificationService? _notificationService;
    private readonly ISchedulerService? _schedulerService;
    private readonly IPluginService? _pluginService;
    private readonly IPluginRepositoryService? _pluginRepositoryService;
    private readonly ICliAgentService? _cliAgentService;
    /// <summary>
    /// Never null after construction, because the constructor turns a missing sequence into an
    /// empty one.
    /// </summary>
    private readonly IEnumerable<IMessagingProvider> _messagingProviders;

    /// <summary>Plugins the user refused with "don't ask again", for this run of the app.</summary>
    private readonly HashSet<string> _deniedPlugins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Taken while a scope sets or restores the confirmation callbacks, so both steps change them
    /// as one unit.
    /// </summary>
    private readonly object _callbackLock = new();

    public Func<string, string, Task<bool>>? ConfirmWriteCallback { get; set; }
    public Func<string, string, Task<bool>>? ConfirmSystemActionCallback { get; set; }
    /// <summary>
    /// Gets the plugin name and the tool name. When the second value of the result is true,
    /// MayRunPluginAsync remembers the answer instead of asking again.
    /// </summary>
    public Func<string, string, Task<(bool ok, bool keepAsking)>>? ConfirmPluginExecuteCallback { get; set; }
    public Action<string>? OnCliAgentOutput { get; set; }
    /// <summary>
    /// Gets the mode and filter text built by PickAsync, plus a title; a null result means the user
    /// cancelled.
    /// </summary>
    public Func<string, string, Task<string?>>? PickFileCallback { get; set; }
    /// <summary>
    /// Gets a question and its options; a null answer is what a disposed scope returns.
    /// </summary>
    public Func<string, string[], Task<string?>>? AskUserCallback { get; set; }
    public Action<string, int?>? PluginProgressCallback { get; set; }
    public Action<string>? ToolProgressCallback { get; set; }

    public ToolExecutor(
        IFileService fileService,
        IPathValidator pathValidator,
        ISettingsService settingsService,
        IActiveWindowService activeWindowService,
        ISystemService systemService,
        IEnumerable<IOfficeToolService> officeTools,
        IMemoryService? memoryService = null,
        INotificationService? notificationService = null,
        ISchedulerService? schedulerService = null,
        IPluginService? pluginService = null,
        IPluginRepositoryService? pluginRepositoryService = null,
        ICliAgentService? cliAgentService = null,
        IEnumerable<IMessagingProvider>? messagingProviders = null)
    {
        _fileService = fileService;
        _pathValidator = pathValidator;
        _settingsService = settingsService;
        _activeWindowService = activeWindowService;
        _systemService = systemService;
        _officeTools = officeTools;
        _memoryService = memoryService;
        _notificationService = notificationService;
        _schedulerService = schedulerService;
        _pluginService = pluginService;
        _pluginRepositoryService = pluginRepositoryService;
        _cliAgentService = cliAgentService;
        _messagingProviders = messagingProviders ?? [];
        // Only the concrete PluginService gets the hook, so a plugin's call_tool into another
        // plugin goes through the same trust check as a direct call.
        if (pluginService is PluginService plugins)
            plugins.ConfirmCallToolCallback = MayRunPluginAsync;
    }

    public async Task<ToolResult> ExecuteAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // Missing or blank arguments are parsed as an empty object. This lets Optional and
            // Required work the same way for every tool; malformed JSON throws a JsonException,
            // handled below.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(toolCall.ArgumentsJson) ? "{}" : toolCall.ArgumentsJson);
            var args = doc.RootElement;
            var name = toolCall.Name;

            // Office services are checked before the name switch, so a prefix they claim wins over
            // any switch arm.
            var officeTool = _officeTools.FirstOrDefault(s => name.StartsWith(s.ToolPrefix, StringComparison.Ordinal));
            if (officeTool != null)
            {
                // Only names from IsOfficeWrite are confirmed. For the prefix "excel_" and the
                // tool excel_set_cell, the prompt reads "excel: excel_set_cell" and the raw
                // argument JSON is passed as the detail.
                if (IsOfficeWrite(name) && !await ConfirmAsync(ConfirmWriteCallback, $"{officeTool.ToolPrefix.TrimEnd('_')}: {name}", toolCall.ArgumentsJson))
                    return Denied(toolCall);
                return await officeTool.ExecuteToolAsync(toolCall, cancellationToken);
            }

            // Exact names come first, so sys_screenshot goes to its own method before the general
            // sys_ prefix arm could catch it.
            return name switch
            {
                "read_file" => Ok(toolCall, await _fileService.ReadFileAsync(Required(args, "path"), cancellationToken)),
                "write_file" => await WriteFileAsync(toolCall, args, cancellationToken),
                "list_files" => await ListFilesAsync(toolCall, args, cancellationToken),
                "search_files" => await SearchFilesAsync(toolCall, args, cancellationToken),
                "pick_file" => await PickAsync(toolCall, $"{Optional(args, "mode") ?? "open"}|{Optional(args, "filter")}", Optional(args, "title")),
                "pick_folder" => await PickAsync(toolCall, "folder", Optional(args, "title")),
                "get_screen_content" => Ok(toolCall, DescribeScreen(_activeWindowService.CaptureContext())),
                "sys_screenshot" => await TakeScreenshotAsync(toolCall, args, cancellationToken),
                _ when name.StartsWith("sys_", StringComparison.Ordinal) => await SystemToolAsync(toolCall, args, cancellationToken),
                _ when name.StartsWith("memory_", StringComparison.Ordinal) => await MemoryToolAsync(toolCall, args),
                _ when name.StartsWith("notify_", StringComparison.Ordinal) => await NotificationToolAsync(toolCall, args, cancellationToken),
                _ when name.StartsWith("scheduler_", StringComparison.Ordinal) => await SchedulerToolAsync(toolCall, args, cancellationToken),
                _ when name.StartsWith("plugin_", StringComparison.Ordinal) => await PluginToolAsync(toolCall, args, cancellationToken),
                "cli_delegate_task" => await DelegateTaskAsync(toolCall, args, cancellationToken),
                "make_call" or "call_history" => await PhoneToolAsync(toolCall, args, cancellationToken),
                _ => Error(toolCall, $"Unknown tool: {name}"),
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token was cancelled; a cancellation from
            // somewhere else becomes an error result through the general catch.
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            // The exception message is passed through unchanged, with no tool name added.
            return Error(toolCall, ex.Message);
        }
        catch (JsonException ex)
        {
            // Catches bad argument JSON and also JsonExceptions thrown by handlers, such as
            // "manifest_json is null." from plugin_create.
            return Error(toolCall, $"Invalid arguments for {toolCall.Name}: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Also catches ArgumentException from Required. For example, read_file without a path
            // gives "read_file failed: Missing required argument 'path'."
            return Error(toolCall, $"{toolCall.Name} failed: {ex.Message}");
        }
    }

    // ── Confirmation scope ──────────────────────────────────────────────

    /// <summary>
    /// Sets the given callbacks (a null one keeps the current callback) until the returned scope
    /// is disposed. Dispose answers prompts still waiting with false / null and restores the
    /// callbacks that were set before.
    /// </summary>
    public IDisposable ScopeConfirmCallbacks(
        Func<string, string, Task<bool>>? confirmWrite,
        Func<string, string, Task<bool>>? confirmSystem,
        Func<string, string[], Task<string>>? askUser,
        Func<string, string, Task<(bool ok, bool keepAsking)>>? confirmPluginExecute = null)
    {
        // The scope is created before anything is set, so its constructor records the callbacks
        // that were active before this call.
        var scope = new CallbackScope(this);
        lock (_callbackLock)
        {
            // Each new callback is wrapped by Guard. Once the scope is disposed, writes and system
            // actions answer false, which means denied.
            if (confirmWrite != null)
                ConfirmWriteCallback = scope.Guard(confirmWrite, false);
            if (confirmSystem != null)
                ConfirmSystemActionCallback = scope.Guard(confirmSystem, false);
            // The caller's askUser returns a non-null string. The lambda adapts it to the nullable
            // signature of AskUserCallback, so the scope can answer null after it ends.
            if (askUser != null)
                AskUserCallback = scope.Guard<string, string[], string?>(async (q, o) => await askUser(q, o), null);
            // After the scope ends the answer is (false, false): denied and not remembered, so the
            // plugin is not added to _deniedPlugins.
            if (confirmPluginExecute != null)
                ConfirmPluginExecuteCallback = scope.Guard(confirmPluginExecute, (false, false));
        }
        // The caller must dispose the scope to get the previous callbacks back; until then, the
        // ones set here stay active for every later tool call.
        return scope;
    }

    /// <summary>
    /// Holds the four callbacks that were active when it was created, and a cancellation source
    /// that marks the end of the scope.
    /// </summary>
    private sealed class CallbackScope : IDisposable
    {
        private readonly ToolExecutor _owner;
        private readonly Func<string, string, Task<bool>>? _write;
        private readonly Func<string, string, Task<bool>>? _system;
        private readonly Func<string, string[], Task<string?>>? _askUser;
        private readonly Func<string, string, Task<(bool ok, bool keepAsking)>>? _plugin;
        /// <summary>
        /// Cancelled once, in Dispose. Every guarded call pending at that moment, and every later
        /// one, gets its fallback answer.
        /// </summary>
        private readonly CancellationTokenSource _ended = new();

        public CallbackScope(ToolExecutor owner)
        {
            _owner = owner;
            _write = owner.ConfirmWriteCallback;
            _system = owner.ConfirmSystemActionCallback;
            _askUser = owner.AskUserCallback;
            _plugin = owner.ConfirmPluginExecuteCallback;
        }

        /// <summary>
        /// Wraps a callback so that a call still pending when the scope ends gets
        /// <paramref name="whenEnded"/>, and a call after it ends gets it at once.
        /// </summary>
        public Func<T1, T2, Task<TResult>> Guard<T1, T2, TResult>(Func<T1, T2, Task<TResult>> callback, TResult whenEnded) =>
            async (a, b) =>
            {
                // A call made after the scope ended never reaches the wrapped callback.
                if (_ended.IsCancellationRequested)
                    return whenEnded;
                var answer = callback(a, b);
                // This delay only finishes when _ended is cancelled, so it works as a signal that
                // the scope has ended.
                var ended = Task.Delay(Timeout.Infinite, _ended.Token);
                // If the user answers first, that answer (or its exception) is returned. If the
                // scope ends first, the fallback is returned, and the callback's own task keeps
                // running with its result ignored.
                return await Task.WhenAny(answer, ended) == answer ? await answer : whenEnded;
            };

        public void Dispose()
        {
            // A second Dispose returns here, so the captured callbacks are restored only once.
            if (_ended.IsCancellationRequested)
                return;
            _ended.Cancel();
            lock (_owner._callbackLock)
            {
                // All four callbacks go back to the values captured at creation, including the
                // ones this scope did not replace.
                _owner.ConfirmWriteCallback = _write;
                _owner.ConfirmSystemActionCallback = _system;
                _owner.AskUserCallback = _askUser;
                _owner.ConfirmPluginExecuteCallback = _plugin;
            }
        }
    }

    // ── Files ───────────────────────────────────────────────────────────

    private async Task<ToolResult> WriteFileAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // The path is checked before the user is asked, so nothing outside the allowed folders is
        // ever offered for confirmation.
        var path = _pathValidator.ValidateAndNormalize(Required(args, "path"));
        // A missing or null content writes an empty file.
        var content = Optional(args, "content") ?? string.Empty;
        // The prompt shows the normalized path, which is the path that is then written.
        if (!await ConfirmAsync(ConfirmWriteCallback, path, content))
            return Denied(toolCall);

        await _fileService.WriteFileAsync(path, content, ct);
        return Ok(toolCall, $"File written successfully: {path}");
    }

    private async Task<ToolResult> ListFilesAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        var entries = await _fileService.ListFilesAsync(Required(args, "path"), ct);
        // Entries are joined one per line. An empty listing gets a sentence, so the result is
        // never an empty string.
        return Ok(toolCall, entries.Count == 0 ? "The directory is empty." : string.Join('\n', entries));
    }

    private async Task<ToolResult> SearchFilesAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // Numbers come in as raw JSON text through Optional. A max_results of 50 gives 50; 0, -3,
        // 12.5 or a missing value falls back to 200.
        var max = int.TryParse(Optional(args, "max_results"), out var m) && m > 0 ? m : 200;
        var matches = await _fileService.SearchFilesAsync(Required(args, "directory"), Required(args, "pattern"), max, ct);
        return Ok(toolCall, matches.Count == 0 ? "No files found." : string.Join('\n', matches));
    }

    /// <summary>
    /// The callback reads "folder", or "open|filter" / "save|filter" for files.
    /// </summary>
    private async Task<ToolResult> PickAsync(ToolCall toolCall, string modeAndFilter, string? title)
    {
        // With no picker set, the result is an error instead of a blocked call.
        if (PickFileCallback is null)
            return Error(toolCall, "No file picker is available here.");
        // With no mode and a filter of "*.txt", the callback gets "open|*.txt". With neither, it
        // gets "open|".
        var picked = await PickFileCallback(modeAndFilter, title ?? string.Empty);
        // The chosen path is wrapped in double quotes. Cancelling is a normal result, not an
        // error.
        return picked is null ? Ok(toolCall, "The user cancelled the selection.") : Ok(toolCall, $"\"{picked}\"");
    }

    /// <summary>
    /// Builds a readable text for the model from the captured window context. The sections for
    /// window content and clipboard are added only when that text is present.
    /// </summary>
    private static string DescribeScreen(ActiveWindowContext context)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Application: {context.AppCategory} ({context.ProcessName})");
        sb.AppendLine($"Window: {context.WindowTitle}");
        if (!string.IsNullOrEmpty(context.UiAutomationText))
            sb.AppendLine().AppendLine("Content:").AppendLine(context.UiAutomationText);
        if (!string.IsNullOrEmpty(context.ClipboardText))
            sb.AppendLine().AppendLine("Clipboard:").AppendLine(context.ClipboardText);
        // Added only when both sources are empty, so the result never ends with just the
        // application and window lines.
        if (string.IsNullOrEmpty(context.UiAutomationText) && string.IsNullOrEmpty(context.ClipboardText))
            sb.AppendLine("No readable text was found in the window.");
        // TrimEnd removes the newline that the last AppendLine leaves.
        return sb.ToString().TrimEnd();
    }

    // ── System ──────────────────────────────────────────────────────────

    private async Task<ToolResult> SystemToolAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        var name = toolCall.Name;
        // Only the three tools in ConfirmedSystemTools are confirmed. Tools like sys_close_app and
        // the info queries run without asking.
        if (ConfirmedSystemTools.Contains(name))
        {
            // The first argument present among app, process and package_id names what the action
            // affects.
            var subject = Optional(args, "app") ?? Optional(args, "process") ?? Optional(args, "package_id") ?? "";
            // With app "notepad" and arguments "a.txt", the detail is "notepad a.txt". The prompt
            // then reads "launch_app: notepad a.txt", and the tool name is the second parameter.
            var detail = Optional(args, "arguments") is { Length: > 0 } extra ? $"{subject} {extra}" : subject;
            if (!await ConfirmAsync(ConfirmSystemActionCallback, $"{name["sys_".Length..]}: {detail}", name))
                return Denied(toolCall);
        }

        switch (name)
        {
            case "sys_launch_app":
                var app = Required(args, "app");
                var pid = await _systemService.LaunchAppAsync(app, Optional(args, "arguments"), ct);
                // The PID is mentioned only when the service returned a positive one.
                return Ok(toolCall, pid > 0 ? $"Started {app} (PID {pid})." : $"Started {app}.");
            case "sys_close_app":
                return Ok(toolCall, await _systemService.CloseAppAsync(Required(args, "process"), ct));
            case "sys_list_processes":
                return Ok(toolCall, await _systemService.ListProcessesAsync(Optional(args, "filter"), ct));
            case "sys_kill_process":
                return Ok(toolCall, await _systemService.KillProcessAsync(Required(args, "process"), ct));
            case "sys_search_package":
                return Ok(toolCall, await _systemService.SearchPackageAsync(Required(args, "query"), ct));
            case "sys_install_package":
                var packageId = Required(args, "package_id");
                // Progress is reported before the install is awaited, so the user sees the message
                // while it runs.
                ToolProgressCallback?.Invoke($"Installing {packageId}...");
                return Ok(toolCall, await _systemService.InstallPackageAsync(packageId, ct));
            case "sys_info":
                return Ok(toolCall, await _systemService.GetSystemInfoAsync(ct));
            case "sys_disk_info":
                return Ok(toolCall, await _systemService.GetDiskInfoAsync(ct));
            case "sys_network_info":
                return Ok(toolCall, await _systemService.GetNetworkInfoAsync(ct));
            default:
                // Reached for sys_ names that none of the cases above handle.
                return Error(toolCall, $"Unknown tool: {name}");
        }
    }

    // ── Memory ──────────────────────────────────────────────────────────

    private async Task<ToolResult> MemoryToolAsync(ToolCall toolCall, JsonElement args)
    {
        // Every memory tool needs the service, including memory_list.
        if (_memoryService is null)
            return Unavailable(toolCall, "Long-term memory");

        // The whole memory is loaded, changed in place and saved again as a whole below.
        var memory = await _memoryService.LoadMemoryAsync();
        // memory_list returns before type and value are read, so it needs no arguments.
        if (toolCall.Name == "memory_list")
            return Ok(toolCall, DescribeMemory(memory));

        // Lowercased, so "Fact" and "FACT" reach the same case. Any other memory_ name reaches the
        // default case only after type and value have been read, so without them the call ends in
        // the missing-argument error.
        var type = Required(args, "type").ToLowerInvariant();
        var value = Required(args, "value");
        string message;
        // The specific pairs come before the catch-all pair for save and delete, so only an
        // unknown type reaches it. A name outside those two goes to default.
        switch (toolCall.Name, type)
        {
            case ("memory_save", "fact"):
                // Saving a value already present (ignoring case) adds nothing, but still reports
                // success and still saves the memory with a new timestamp.
                AddOnce(memory.Facts, value);
                message = $"Fact saved: {value}";
                break;
            case ("memory_save", "preference"):
                AddOnce(memory.Preferences, value);
                message = $"Preference saved: {value}";
                break;
            case ("memory_save", "project"):
                var project = Optional(args, "project_name");
                if (string.IsNullOrWhiteSpace(project))
                    return Error(toolCall, "project_name is required when type is 'project'.");
                // The indexer replaces the description of a project with the same key instead of
                // failing.
                memory.Projects[project] = value;
                message = $"Project saved: {project}";
                break;
            case ("memory_delete", "fact" or "preference"):
                // For a delete, value is the entry's text. Every entry equal to it, ignoring case,
                // is removed.
                var list = type == "fact" ? memory.Facts : memory.Preferences;
                if (list.RemoveAll(item => item.Equals(value, StringComparison.OrdinalIgnoreCase)) == 0)
                    return Error(toolCall, $"No {type} '{value}' is in memory.");
                message = $"Removed {type}: {value}";
                break;
            case ("memory_delete", "project"):
                // Here value is the project name, matched the way the Projects dictionary compares
                // its keys.
                if (!memory.Projects.Remove(value))
                    return Error(toolCall, $"No project '{value}' is in memory.");
                message = $"Removed project: {value}";
                break;
            case ("memory_save" or "memory_delete", _):
                return Error(toolCall, $"Unknown memory type '{type}'; use fact, preference or project.");
            default:
                return Error(toolCall, $"Unknown tool: {toolCall.Name}");
        }

        // Reached only after a break. Every error return above leaves the stored memory unchanged.
        memory.LastUpdated = DateTime.UtcNow;
        await _memoryService.SaveMemoryAsync(memory);
        return Ok(toolCall, message);
    }

    /// <summary>
    /// Compares ignoring case, so "Likes tea" is not added when "likes tea" is already in the list.
    /// </summary>
    private static void AddOnce(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.OrdinalIgnoreCase))
            list.Add(value);
    }

    private static string DescribeMemory(UserMemory memory)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(memory.UserName)) sb.AppendLine($"Name: {memory.UserName}");
        if (!string.IsNullOrEmpty(memory.Language)) sb.AppendLine($"Language: {memory.Language}");
        foreach (var fact in memory.Facts) sb.AppendLine($"fact: {fact}");
        foreach (var preference in memory.Preferences) sb.AppendLine($"preference: {preference}");
        foreach (var (project, description) in memory.Projects) sb.AppendLine($"project {project}: {description}");
        // Empty when there is no name, no language and no entries, and the model then gets a
        // sentence instead of nothing.
        return sb.Length == 0 ? "Memory is empty." : sb.ToString().TrimEnd();
    }

    // ── Notifications ───────────────────────────────────────────────────

    private async Task<ToolResult> NotificationToolAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        if (_notificationService is null)
            return Unavailable(toolCall, "Notifications");

        switch (toolCall.Name)
        {
            case "notify_send":
                // A missing or unknown type falls back to Info, and the case of the name is
                // ignored.
                var type = Enum.TryParse<NotificationType>(Optional(args, "type"), ignoreCase: true, out var t) ? t : NotificationType.Info;
                await _notificationService.SendAsync(new NotificationRequest(Required(args, "title"), Required(args, "message"), type), ct);
                return Ok(toolCall, "Notification sent.");
            case "notify_clear":
                // Runs synchronously; notify_clear reads no arguments.
                _notificationService.ClearAll();
                return Ok(toolCall, "Notifications cleared.");
            default:
                return Error(toolCall, $"Unknown tool: {toolCall.Name}");
        }
    }

    // ── Scheduler ───────────────────────────────────────────────────────

    private async Task<ToolResult> SchedulerToolAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        if (_schedulerService is null)
            return Unavailable(toolCall, "The scheduler");

        switch (toolCall.Name)
        {
            case "scheduler_add":
                return await AddScheduledTaskAsync(toolCall, args, ct);
            case "scheduler_list":
                var tasks = await _schedulerService.ListAsync(ct);
                // One task per line, for example "id: name [Recurring cron, Notify] enabled, next
                // run 2000-01-01 08:00:00Z, last run -". Dates use the universal sortable "u"
                // format, and a missing date shows as "-".
                return Ok(toolCall, tasks.Count == 0
                    ? "No scheduled tasks."
                    : string.Join('\n', tasks.Select(task =>
                        $"{task.Id}: {task.Name} [{task.TriggerType}{(task.CronExpression is null ? "" : " " + task.CronExpression)}, {task.ActionType}] " +
                        $"{(task.IsEnabled ? "enabled" : "disabled")}, next run {task.NextRun?.ToString("u") ?? "-"}, last run {task.LastRun?.ToString("u") ?? "-"}")));
            case "scheduler_get":
                var found = await _schedulerService.GetAsync(Required(args, "id"), ct);
                // A missing id is an error result; a found task is returned whole as indented
                // JSON.
                return found is null ? Error(toolCall, $"No scheduled task with id '{Required(args, "id")}'.") : Ok(toolCall, JsonSerializer.Serialize(found, IndentedJson));
            case "scheduler_remove":
                var id = Required(args, "id");
                // Checks that the task exists first, so an unknown id gives an error instead of a
                // reported removal.
                if (await _schedulerService.GetAsync(id, ct) is null)
                    return Error(toolCall, $"No scheduled task with id '{id}'.");
                await _schedulerService.RemoveAsync(id, ct);
                return Ok(toolCall, $"Scheduled task {id} removed.");
            case "scheduler_update":
                var existing = await _schedulerService.GetAsync(Required(args, "id"), ct);
                if (existing is null)
                    return Error(toolCall, $"No scheduled task with id '{Required(args, "id")}'.");
                // Only a real JSON true or false changes the enabled state; the string "true" is
                // ignored.
                if (args.TryGetProperty("is_enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    existing.IsEnabled = enabled.GetBoolean();
                // An empty cron leaves the current expression in place.
                if (Optional(args, "cron") is { Length: > 0 } cron)
                    existing.CronExpression = cron;
                // Unlike cron, an empty string here replaces the payload; only a missing or null
                // action_payload keeps it.
                if (Optional(args, "action_payload") is { } payload)
                    existing.ActionPayload = payload;
                var updated = await _schedulerService.UpdateAsync(existing, ct);
                // Reports the state and next run from the task the service returned, not from the
                // edited copy.
                return Ok(toolCall, $"Scheduled task {updated.Id} updated: {(updated.IsEnabled ? "enabled" : "disabled")}, next run {updated.NextRun?.ToString("u") ?? "-"}.");
            default:
                return Error(toolCall, $"Unknown tool: {toolCall.Name}");
        }
    }

    private async Task<ToolResult> AddScheduledTaskAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // Lowercased, so "Once", "oneshot" and "one_shot" all give OneShot, and a missing value
        // means one_shot. Any other text becomes null and is rejected below.
        var trigger = (Optional(args, "trigger_type") ?? "one_shot").ToLowerInvariant() switch
        {
            "one_shot" or "oneshot" or "once" => (TriggerType?)TriggerType.OneShot,
            "recurring" or "cron" => TriggerType.Recurring,
            _ => null,
        };
        // A missing action_type means notify, and an unknown one becomes null.
        var action = (Optional(args, "action_type") ?? "notify").ToLowerInvariant() switch
        {
            "notify" => (ScheduledActionType?)ScheduledActionType.Notify,
            "ai_prompt" => ScheduledActionType.AiPrompt,
            "tool_call" => ScheduledActionType.ToolCall,
            "suggestion" => ScheduledActionType.Suggestion,
            _ => null,
        };
        // Both values are parsed before either is checked, so a call with both wrong reports the
        // trigger first.
        if (trigger is null)
            return Error(toolCall, "trigger_type must be 'one_shot' or 'recurring'.");
        if (action is null)
            return Error(toolCall, "action_type must be 'notify', 'ai_prompt', 'tool_call' or 'suggestion'.");

        var task = new ScheduledTask
        {
            Name = Required(args, "name"),
            Description = Optional(args, "description") ?? string.Empty,
            TriggerType = trigger.Value,
            ActionType = action.Value,
            ActionPayload = Optional(args, "action_payload") ?? string.Empty,
        };
        // A recurring task needs a non-blank cron expression, and fire_at and delay_ms are not
        // read for it.
        if (trigger == TriggerType.Recurring)
        {
            task.CronExpression = Optional(args, "cron");
            if (string.IsNullOrWhiteSpace(task.CronExpression))
                return Error(toolCall, "A recurring task needs a cron expression.");
        }
        else if (Optional(args, "fire_at") is { Length: > 0 } fireAt)
        {
            if (!DateTimeOffset.TryParse(fireAt, out var at))
                return Error(toolCall, $"fire_at '{fireAt}' is not a valid date and time.");
            task.FireAt = at;
        }
        else if (long.TryParse(Optional(args, "delay_ms"), out var delay) && delay >= 0)
        {
            task.DelayMs = delay;
        }
        else
        {
            return Error(toolCall, "A one-shot task needs delay_ms or fire_at.");
        }

        // The null-forgiving operator rests on SchedulerToolAsync having already returned when the
        // service is null.
        var added = await _schedulerService!.AddAsync(task, ct);
        // A task that comes back disabled from AddAsync is removed again at once and reported as
        // an invalid cron expression, so it does not stay in the list.
        if (!added.IsEnabled)
        {
            await _schedulerService.RemoveAsync(added.Id, ct);
            return Error(toolCall, $"'{task.CronExpression}' is not a valid cron expression.");
        }
        return Ok(toolCall, $"Scheduled task '{added.Name}' created (id {added.Id}), next run {added.NextRun?.ToString("u") ?? "-"}.");
    }

    // ── Plugins ─────────────────────────────────────────────────────────

    private async Task<ToolResult> PluginToolAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // Applies to every plugin_ tool, including the ones that run an installed plugin's own
        // tools.
        if (_pluginService is null)
            return Unavailable(toolCall, "Plugins");

        switch (toolCall.Name)
        {
            case "plugin_create":
                // A literal JSON null deserializes to null and is turned into a JsonException.
                // ExecuteAsync reports it as "Invalid arguments for plugin_create: manifest_json
                // is null."
                var manifest = JsonSerializer.Deserialize<PluginManifest>(Required(args, "manifest_json"))
                    ?? throw new JsonException("manifest_json is null.");
                // files_json is an object that maps file names to their text contents.
                var files = JsonSerializer.Deserialize<Dictionary<string, string>>(Required(args, "files_json"))
                    ?? throw new JsonException("files_json is null.");
                var created = await _pluginService.CreatePluginAsync(Required(args, "name"), manifest, files, ct);
                return Describe(toolCall, created, "created");
            case "plugin_delegate_create":
                return await DelegatePluginCreationAsync(toolCall, args, ct);
            case "plugin_list":
                var plugins = await _pluginService.DiscoverPluginsAsync(ct);
                return Ok(toolCall, plugins.Count == 0
                    ? "No plugins are installed."
                    : string.Join('\n', plugins.Select(p =>
                        $"{p.Name} ({p.StatusText}): {p.Manifest?.Description} — tools: {string.Join(", ", p.Manifest?.Tools.Select(t => t.Name) ?? [])}")));
            case "plugin_remove":
                var removed = Required(args, "name");
                await _pluginService.RemovePluginAsync(removed, ct);
                return Ok(toolCall, $"Plugin {removed} removed.");
            case "plugin_rebuild":
                var rebuilt = Required(args, "name");
                ToolProgressCallback?.Invoke($"Building plugin {rebuilt}...");
                return Describe(toolCall, await _pluginService.BuildPluginAsync(rebuilt, ct), "rebuilt");
            case "plugin_repo_search":
                if (_pluginRepositoryService is null)
                    return Unavailable(toolCall, "The plugin repository");
                // Trimmed before the length check, so "  ab  " counts as two characters.
                var query = Required(args, "query").Trim();
                if (query.Length < Constants.PluginSearchMinQueryLength)
                    return Error(toolCall, $"The search query needs at least {Constants.PluginSearchMinQueryLength} characters.");
                var entries = await _pluginRepositoryService.SearchAsync(query, ct);
                return Ok(toolCall, entries.Count == 0
                    ? $"No plugins found for '{query}'."
                    : string.Join('\n', entries.Select(e => $"{e.Slug}: {e.Name} {e.Version} by {e.AuthorName} ({e.Downloads} downloads) — {e.Description}")));
            case "plugin_repo_install":
                if (_pluginRepositoryService is null)
                    return Unavailable(toolCall, "The plugin repository");
                var slug = Required(args, "slug");
                ToolProgressCallback?.Invoke($"Installing plugin {slug}...");
                // Describe turns a plugin that installed but is not ready into an error result
                // carrying its last error.
                return Describe(toolCall, await _pluginRepositoryService.DownloadAndInstallAsync(slug, ct), "installed");
            default:
                // Any plugin_ name not handled above is taken to be a call to a tool of an
                // installed plugin.
                return await RunPluginToolAsync(toolCall, ct);
        }
    }

    /// <summary>
    /// plugin_{plugin}_{tool}: plugin names have no underscore, so the first one after the prefix
    /// ends the plugin name. A trusted plugin runs without asking.
    /// </summary>
    private async Task<ToolResult> RunPluginToolAsync(ToolCall toolCall, CancellationToken ct)
    {
        // For plugin_weather_get_forecast, rest is "weather_get_forecast". The plugin is then
        // "weather" and the tool is "get_forecast", because later underscores belong to the tool
        // name.
        var rest = toolCall.Name["plugin_".Length..];
        var separator = rest.IndexOf('_');
        // Rejects "plugin_weather" (no underscore), "plugin__x" (empty plugin name) and
        // "plugin_weather_" (empty tool name).
        if (separator <= 0 || separator == rest.Length - 1)
            return Error(toolCall, $"Unknown tool: {toolCall.Name}");
        var pluginName = rest[..separator];
        var localTool = rest[(separator + 1)..];

        if (!await MayRunPluginAsync(pluginName, localTool))
            return Denied(toolCall);
        // The original argument JSON is passed on unparsed, together with the call id.
        return await _pluginService!.ExecuteToolAsync(pluginName, localTool, toolCall.ArgumentsJson, toolCall.Id, ct);
    }

    /// <summary>
    /// The trust check of a plugin tool, called directly or by another plugin's call_tool: a
    /// trusted plugin runs without asking, one refused with "don't ask again" does not run.
    /// </summary>
    private async Task<bool> MayRunPluginAsync(string pluginName, string localTool)
    {
        // The checks run in a fixed order: trusted, then refused for this run, then asking. Trust
        // wins even over an earlier refusal.
        var settings = _settingsService.Current;
        if (settings.TrustedPlugins.Contains(pluginName))
            return true;
        if (_deniedPlugins.Contains(pluginName))
            return false;
        // With no confirmation callback set, the tool runs without asking.
        if (ConfirmPluginExecuteCallback is not { } confirm)
            return true;

        var (ok, remember) = await confirm(pluginName, localTool);
        if (remember)
        {
            // A remembered yes is added to the trusted list and saved with the settings, so it
            // outlives the app run. A remembered no stays only in _deniedPlugins, in memory.
            if (ok)
            {
                settings.TrustedPlugins.Add(pluginName);
                await _settingsService.SaveAsync();
            }
            else
            {
                _deniedPlugins.Add(pluginName);
            }
        }
        return ok;
    }

    /// <summary>
    /// Lets a CLI coding agent write, build and test a new plugin in the plugins folder, then
    /// reports the plugins that appeared.
    /// </summary>
    private async Task<ToolResult> DelegatePluginCreationAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // Needs the CLI agent service as well as the plugin service that PluginToolAsync already
        // checked.
        if (_cliAgentService is null)
            return Unavailable(toolCall, "CLI agents");

        // The agent comes from the PluginCreationAgent setting, which may be a name or "auto".
        var agent = await ChooseAgentAsync(_settingsService.Current.PluginCreationAgent, ct);
        if (agent is null)
            return Error(toolCall, "No CLI coding agent is available: add an OpenAI, Anthropic or Google API key in Settings.");

        // Makes sure the plugins folder exists, because the agent is started inside it.
        Directory.CreateDirectory(Constants.PluginsFolder);
        // The names present before the agent runs are recorded, ignoring case, so only new ones
        // count as created below.
        var before = (await _pluginService!.DiscoverPluginsAsync(ct)).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The prompt combines the user's description, an optional language, the plugin SDK
        // documentation and a summary of the runtimes found on the machine.
        var prompt = new StringBuilder()
            .AppendLine("Create a new Selrilix plugin in its own folder inside the current directory, then build and test it.")
            .AppendLine($"What it should do: {Required(args, "description")}")
            .AppendLine(Optional(args, "language") is { Length: > 0 } language ? $"Preferred language: {language}" : "Choose the language that fits best.")
            .AppendLine()
            .AppendLine(PluginSdkTemplate.GetSdkDocumentation())
            .AppendLine(RuntimeDetector.GetAvailableRuntimesSummary())
            .ToString();

        ToolProgressCallback?.Invoke($"Creating the plugin with {agent.Name}...");
        var output = await RunAgentAsync(agent, prompt, Constants.PluginsFolder, ct);

        // Compares by name only. A plugin that was changed but not renamed is not reported as
        // created.
        var created = (await _pluginService.DiscoverPluginsAsync(ct)).Where(p => !before.Contains(p.Name)).ToList();
        if (created.Count == 0)
            return Error(toolCall, $"The {agent.Name} agent finished but no new plugin was found.\n{output}");
        return Ok(toolCall, string.Join('\n', created.Select(p => $"Plugin {p.Name} created ({p.StatusText}).")));
    }

    /// <summary>
    /// For a ready plugin, the tools are listed in the plugin_{plugin}_{tool} form that
    /// RunPluginToolAsync splits apart.
    /// </summary>
    private static ToolResult Describe(ToolCall toolCall, PluginInfo plugin, string verb) =>
        plugin.IsReady
            ? Ok(toolCall, $"Plugin {plugin.Name} {verb}: {plugin.StatusText}. Tools: {string.Join(", ", plugin.Manifest?.Tools.Select(t => $"plugin_{plugin.Name}_{t.Name}") ?? [])}")
            : Error(toolCall, $"Plugin {plugin.Name} {verb} but is not ready: {plugin.LastError}");

    // ── CLI agents ──────────────────────────────────────────────────────

    private async Task<ToolResult> DelegateTaskAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        if (_cliAgentService is null)
            return Unavailable(toolCall, "CLI agents");

        // The agent argument is required here; passing "auto" picks one the same way plugin
        // creation does.
        var agent = await ChooseAgentAsync(Required(args, "agent"), ct);
        if (agent is null)
            return Error(toolCall, $"The agent '{Required(args, "agent")}' is not available: it needs its API key in Settings.");
        // A given working directory is normalized; without one, the agent runs in the user's
        // profile folder.
        var workingDirectory = Optional(args, "working_directory") is { Length: > 0 } dir
            ? _pathValidator.NormalizePath(dir)
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        return Ok(toolCall, await RunAgentAsync(agent, Required(args, "prompt"), workingDirectory, ct));
    }

    /// <summary>
    /// The named agent if its key is set, or for "auto" the first of claude, codex, gemini that
    /// has its key, preferring one already installed; null when none can run.
    /// </summary>
    private async Task<CliAgentInfo?> ChooseAgentAsync(string requested, CancellationToken ct)
    {
        // Node.js is ensured before detection, so detection and a later install can rely on it.
        await _cliAgentService!.EnsureNodeJsAsync(ct);
        var agents = await _cliAgentService.DetectAgentsAsync(ct);
        // A named agent matches ignoring case and only needs its key. Being installed is not
        // required, because RunAgentAsync installs it when needed.
        if (!requested.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return agents.FirstOrDefault(a => a.Name.Equals(requested, StringComparison.OrdinalIgnoreCase) && a.HasRequiredKey);

        // Auto mode compares the names exactly, in the order claude, codex, gemini, and keeps only
        // agents that have their key.
        var usable = new[] { "claude", "codex", "gemini" }
            .Select(n => agents.FirstOrDefault(a => a.Name == n && a.HasRequiredKey))
            .OfType<CliAgentInfo>()
            .ToList();
        // An installed agent is preferred over list order. If codex is installed and claude is
        // not, and both have keys, codex is chosen; if neither is installed, claude is chosen.
        return usable.FirstOrDefault(a => a.IsInstalled) ?? usable.FirstOrDefault();
    }

    /// <summary>Installs the agent ChooseAgentAsync detected as missing, then runs it.</summary>
    private async Task<string> RunAgentAsync(CliAgentInfo agent, string prompt, string workingDirectory, CancellationToken ct)
    {
        if (!agent.IsInstalled)
            await _cliAgentService!.InstallAgentAsync(agent.Name, ct);
        // Output is streamed through OnCliAgentOutput. The WatchPluginCreation setting decides
        // whether the agent is visible, both for plugin creation and for cli_delegate_task.
        return await _cliAgentService!.RunAgentAsync(agent.Name, prompt, workingDirectory, ct, OnCliAgentOutput,
            visible: _settingsService.Current.WatchPluginCreation);
    }

    // ── Phone (Twilio) ──────────────────────────────────────────────────

    private async Task<ToolResult> PhoneToolAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // The first TwilioVoiceProvider among the messaging providers is used. With none
        // registered, both phone tools are unavailable.
        var twilio = _messagingProviders.OfType<TwilioVoiceProvider>().FirstOrDefault();
        if (twilio is null)
            return Unavailable(toolCall, "Phone calls");

        if (toolCall.Name == "make_call")
        {
            var (success, callSid, summary, error) = await twilio.MakeCallAsync(Required(args, "to"), Optional(args, "purpose"), ct);
            if (!success)
                return Error(toolCall, $"The call could not be made: {error}");
            // A call that succeeded but returned no summary still counts as a result. TrimEnd
            // removes the trailing space when there is no error text.
            return Ok(toolCall, string.IsNullOrEmpty(summary)
                ? $"Call {callSid} ended without a summary. {error}".TrimEnd()
                : $"Call {callSid} summary:\n{summary}");
        }

        // The limit defaults to 20 when it is missing, not a whole number, or not positive. The
        // direction defaults to "all".
        var limit = int.TryParse(Optional(args, "limit"), out var l) && l > 0 ? l : 20;
        var (ok, history, historyError) = await twilio.GetCallHistoryAsync(limit, Optional(args, "direction") ?? "all", ct);
        return ok ? Ok(toolCall, history) : Error(toolCall, historyError);
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static bool IsOfficeWrite(string name) =>
        OfficeWritePrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal)) &&
        !name.Contains("_get_", StringComparison.Ordinal) && !name.Contains("_read_", StringComparison.Ordinal);

    /// <summary>A callback that is not set lets the action run.</summary>
    private static async Task<bool> ConfirmAsync(Func<string, string, Task<bool>>? callback, string first, string second) =>
        callback is null || await callback(first, second);

    /// <summary>A string argument; numbers and booleans are given as their JSON text.</summary>
    private static string? Optional(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => value.GetRawText(),
            }
            : null;

    /// <summary>
    /// Missing and JSON null both throw, but an empty string passes as a value. ExecuteAsync
    /// reports the throw as "&lt;name&gt; failed: Missing required argument '&lt;name&gt;'."
    /// </summary>
    private static string Required(JsonElement args, string name) =>
        Optional(args, name) ?? throw new ArgumentException($"Missing required argument '{name}'.");

    /// <summary>
    /// Every result carries the id of its call, so the answer can be matched to the request.
    /// </summary>
    private static ToolResult Ok(ToolCall toolCall, string content) => new(toolCall.Id, content);

    private static ToolResult Error(ToolCall toolCall, string content) => new(toolCall.Id, content, IsError: true);

    /// <summary>
    /// The message tells the model that the user refused, and that nothing was done.
    /// </summary>
    private static ToolResult Denied(ToolCall toolCall) =>
        Error(toolCall, $"The user denied {toolCall.Name}. The action was not performed.");

    /// <summary>
    /// The feature text begins the sentence, which is why callers pass it capitalized, as in
    /// "Plugins".
    /// </summary>
    private static ToolResult Unavailable(ToolCall toolCall, string feature) =>
        Error(toolCall, $"{feature} is not available, so {toolCall.Name} cannot run.");
}
