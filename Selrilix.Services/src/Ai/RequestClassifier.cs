/*
 * Classifies a user message by asking the current AI provider for a JSON verdict that gives a
 * category, tool groups, relevant plugins and an optional direct action. ClassifyAsync first
 * checks an in-memory cache keyed by the normalized message and the active window process, whose
 * entries expire after a time limit. On a miss it builds a text prompt with BuildClassifierPrompt,
 * sends it as a single user message, and turns the reply into a result with ParseResponse. Results
 * other than the default are stored in the shared cache, which EvictIfNeeded trims to its oldest
 * half when it grows past the size limit. An exception during prompting or parsing yields
 * ClassificationResult.Default, as does having no provider.
 */
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selrilix.Services.Ai;

public class RequestClassifier : IRequestClassifier
{
    // Groups that are always available, whatever the classification says
    private const ToolGroup CoreGroups = ToolGroup.AlwaysOn;

    /// <summary>
    /// A provider is requested from this factory on every uncached call, so which provider is used
    /// can change between calls.
    /// </summary>
    private readonly IAiProviderFactory _providerFactory;
    /// <summary>
    /// Each entry holds a result and the UTC time it was stored; that time drives both the TTL
    /// check and the oldest-first eviction order.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ClassificationResult Result, DateTime CreatedAt)> _cache = new();

    public RequestClassifier(IAiProviderFactory providerFactory)
    {
        _providerFactory = providerFactory;
    }

    public async Task<ClassificationResult> ClassifyAsync(string userMessage, AppSettings settings, IReadOnlyList<PluginInfo>? plugins, CancellationToken ct, IReadOnlyList<ChatMessage>? recentHistory = null, string? activeWindowProcess = null)
    {
        // Case and surrounding spaces are ignored for caching, so "  Open Excel " and "open excel"
        // share an entry; the prompt still receives the untrimmed original text.
        var normalized = userMessage.Trim().ToLowerInvariant();
        // The same text typed in different windows gets separate entries, for example "summarize
        // this|WINWORD" versus "summarize this".
        var cacheKey = activeWindowProcess != null ? normalized + "|" + activeWindowProcess : normalized;
        // The length is measured after trimming, so a message of exactly 20 characters is never
        // read from or written to the cache.
        var isCacheable = normalized.Length > 20; // short messages are often context-dependent
        if (isCacheable && _cache.TryGetValue(cacheKey, out var cached))
        {
            var age = DateTime.UtcNow - cached.CreatedAt;
            if (age.TotalMinutes < Constants.ClassificationCacheTtlMinutes)
                return cached.Result;
            // An expired entry is dropped here, and the call goes on to classify afresh.
            _cache.TryRemove(cacheKey, out _);
        }

        var provider = _providerFactory.GetProvider();
        // No provider means no request is made and nothing is cached.
        if (provider == null)
            return ClassificationResult.Default;

        try
        {
            var prompt = BuildClassifierPrompt(userMessage, settings, plugins, recentHistory, activeWindowProcess);
            var chatMessages = new List<ChatMessage> { new("user", prompt) };
            // The bare catch below also catches cancellation, so a cancelled call returns Default
            // rather than throwing.
            var response = await provider.SendMessageAsync(chatMessages, ct);
            var result = ParseResponse(response, userMessage);

            // A result equal to Default is not cached, so a failed or unparseable classification
            // is attempted again on the next identical message.
            if (isCacheable && result != ClassificationResult.Default)
            {
                _cache[cacheKey] = (result, DateTime.UtcNow);
                // Eviction runs only after an insert, so the cache can exceed the limit by at most
                // the inserts racing before this check.
                EvictIfNeeded();
            }

            return result;
        }
        catch
        {
            return ClassificationResult.Default;
        }
    }

    private void EvictIfNeeded()
    {
        if (_cache.Count <= Constants.ClassificationCacheMaxSize) return;
        // The oldest half is chosen by CreatedAt using integer division; for example, with 101
        // entries, 50 are removed.
        var toRemove = _cache.OrderBy(kvp => kvp.Value.CreatedAt).Take(_cache.Count / 2).Select(kvp => kvp.Key).ToList();
        foreach (var key in toRemove)
            _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Sections appear in a fixed order: format, plugins, tool groups, active window, rules, direct
    /// actions, history, and finally the message itself.
    /// </summary>
    private static string BuildClassifierPrompt(string userMessage, AppSettings settings, IReadOnlyList<PluginInfo>? plugins, IReadOnlyList<ChatMessage>? recentHistory, string? activeWindowProcess = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Classify the following user message. Respond with JSON only, no other text.");
        sb.AppendLine("Format: {\"category\":\"<Category>\",\"groups\":[\"<Group1>\",\"<Group2>\"]}");
        sb.AppendLine();
        sb.AppendLine("Categories: General, Code, Office, Web, System, Creative, Analysis, Translation");
        sb.AppendLine();

        // Plugin context — so the classifier knows plugins exist and can pick relevant ones
        var readyPlugins = plugins?.Where(p => p.IsReady && p.Manifest != null).ToList() ?? new List<PluginInfo>();
        // Only plugins that are ready and have a manifest are listed, because their tool names
        // come from the manifest.
        if (readyPlugins.Count > 0)
        {
            sb.AppendLine("Installed plugins (each has specialized tools the AI can call):");
            foreach (var p in readyPlugins)
            {
                // If the manifest has no description, the plugin name serves as its description.
                var desc = p.Manifest!.Description ?? p.Name;
                var toolNames = string.Join(", ", p.Manifest.Tools.Select(t => t.Name));
                sb.AppendLine($"  - {p.Name}: {desc} (tools: {toolNames})");
            }
            sb.AppendLine();
            sb.AppendLine("If the user's request could use any of these plugins, add a \"plugins\" array with their names.");
            sb.AppendLine("Example: {\"category\":\"General\",\"groups\":[],\"plugins\":[\"csv_converter\",\"ssh\"]}");
            sb.AppendLine("Only include plugins that are directly relevant. If none are relevant, omit the \"plugins\" field.");
            sb.AppendLine();
        }

        // The model is told to return an empty groups array when no optional groups are available,
        // which keeps it from naming groups the settings do not allow.
        var available = ToolGroupDescriptions.GetAvailable(settings, plugins);
        if (available.Count > 0)
        {
            sb.AppendLine("Available tool groups (only include groups that are relevant to the request):");
            foreach (var (name, desc) in available)
                sb.AppendLine($"  - {name}: {desc}");
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("No optional tool groups are available. Return empty groups array.");
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(activeWindowProcess))
        {
            sb.AppendLine($"Active window process: {activeWindowProcess}");
            sb.AppendLine();
        }

        sb.AppendLine("Rules:");
        sb.AppendLine("- Choose exactly one category.");
        sb.AppendLine("- Include only groups needed for the task. Fewer groups = better.");
        sb.AppendLine("- If no optional groups are needed, return empty groups [].");
        sb.AppendLine(@"- If the active window is an Office application (WINWORD, EXCEL, POWERPNT, OUTLOOK), or the conversation history mentions opening/using Word/Excel/PowerPoint/Outlook, ALWAYS include Office group when the request relates to document content.");
        sb.AppendLine(@"- If the user asks about phone calls, calling, who called, missed calls, call history, or anything phone-related → ALWAYS include Messaging group.");
        // Direct actions are offered only when plugins are enabled, though ParseResponse accepts
        // an action field whatever the settings.
        if (settings.EnablePlugins)
        {
            sb.AppendLine();
            sb.AppendLine("Direct actions — when the intent is clear AND the message is self-contained, add an \"action\" field to skip the AI step:");
            sb.AppendLine(@"- User wants to CREATE a new plugin AND the message describes what it should do → {""category"":""Code"",""groups"":[""Plugins""],""action"":""plugin_create""}");
            sb.AppendLine(@"- User wants to LIST plugins → {""category"":""General"",""groups"":[""Plugins""],""action"":""plugin_list""}");
            sb.AppendLine(@"- User wants to REMOVE a plugin → {""category"":""General"",""groups"":[""Plugins""],""action"":""plugin_remove"",""action_args"":{""name"":""<plugin-name>""}}");
            sb.AppendLine(@"- User wants to REBUILD a plugin → {""category"":""Code"",""groups"":[""Plugins""],""action"":""plugin_rebuild"",""action_args"":{""name"":""<plugin-name>""}}");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT: Do NOT return action:plugin_create if the message is vague or lacks a description of what to build (e.g. \"make a plugin\", \"create it\", \"yes do it\"). In that case return only category+groups without action — the main AI has conversation history and will handle it.");
        }
        if (recentHistory != null && recentHistory.Count > 0)
        {
            // Only user and assistant turns count, and only the last six of them; with 8 such
            // turns among 10 messages, turns 3 to 8 are used.
            var relevant = recentHistory.Where(m => m.Role is "user" or "assistant").TakeLast(6).ToList();
            if (relevant.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Recent conversation context (use this to understand follow-up messages):");
                foreach (var m in relevant)
                {
                    var role = m.Role == "user" ? "User" : "Assistant";
                    // Each turn is cut to 150 characters plus "..." to keep the prompt short.
                    var content = m.Content.Length > 150 ? m.Content[..150] + "..." : m.Content;
                    sb.AppendLine($"  {role}: {content}");
                }
            }
        }
        sb.AppendLine();
        // The message goes last, in its original case, with no trailing newline.
        sb.Append($"Message: {userMessage}");
        return sb.ToString();
    }

    private static ClassificationResult ParseResponse(string response, string userMessage)
    {
        var trimmed = response.Trim();

        // Extract JSON from response — model may wrap it in markdown or add text
        var match = Regex.Match(trimmed, @"\{.*\}", RegexOptions.Singleline);
        // The greedy, single-line match spans from the first "{" to the last "}", so markdown
        // fences and text around the object are dropped.
        if (match.Success)
        {
            try
            {
                // Invalid JSON, or a non-string value read with GetString, throws into the catch
                // below and falls through to the plain-text fallback.
                using var doc = JsonDocument.Parse(match.Value);
                var root = doc.RootElement;

                var category = RequestCategory.General;
                // A missing category property leaves General; otherwise the category is whatever
                // TryParse writes to its out parameter.
                if (root.TryGetProperty("category", out var catEl))
                    Enum.TryParse<RequestCategory>(catEl.GetString(), ignoreCase: true, out category);

                var groups = ToolGroup.None;
                // Group names are OR-ed into a flag set, so ["Office","Browser"] gives
                // Office|Browser; unknown names and null entries are skipped.
                if (root.TryGetProperty("groups", out var groupsEl) && groupsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var g in groupsEl.EnumerateArray())
                        if (Enum.TryParse<ToolGroup>(g.GetString(), ignoreCase: true, out var tg))
                            groups |= tg;
                }

                DirectToolAction? directAction = null;
                if (root.TryGetProperty("action", out var actionEl))
                {
                    var actionName = actionEl.GetString();
                    // A null or empty action name is ignored, and no direct action is set.
                    if (!string.IsNullOrEmpty(actionName))
                    {
                        // Parse optional action_args from the JSON payload
                        string argsJson;
                        // Supplied action_args are passed on as raw JSON text; without them, the
                        // create actions receive {"task":"<original message>"} and the other
                        // actions receive "{}".
                        if (root.TryGetProperty("action_args", out var argsEl))
                            argsJson = argsEl.GetRawText();
                        else
                            // Build a default {"task":"<userMessage>"} args object
                            argsJson = actionName is "plugin_create" or "plugin_delegate_create"
                                ? JsonSerializer.Serialize(new { task = userMessage })
                                : "{}";

                        directAction = new DirectToolAction(actionName, argsJson);
                    }
                }

                // Parse plugin list from classifier — names of the relevant plugins
                IReadOnlyList<string>? relevantPlugins = null;
                // A missing plugins field leaves null, which is distinct from an empty list; null
                // or empty names are filtered out.
                if (root.TryGetProperty("plugins", out var pluginsEl) && pluginsEl.ValueKind == JsonValueKind.Array)
                {
                    relevantPlugins = pluginsEl.EnumerateArray()
                        .Select(p => p.GetString())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList()!;
                }

                // The always-on groups are added even when the model returns [], so they are
                // present in every JSON-derived result.
                return new ClassificationResult(category,
                    groups | CoreGroups)
                {
                    DirectAction = directAction,
                    RelevantPlugins = relevantPlugins
                };
            }
            catch
            {
                // fall through to text fallback
            }
        }

        // Fallback: try plain category name (old format compatibility)
        if (Enum.TryParse<RequestCategory>(trimmed.Split('\n')[0].Trim(), ignoreCase: true, out var fallbackCategory))
            return new ClassificationResult(fallbackCategory, DefaultGroupsForCategory(fallbackCategory));

        // This is reached when no JSON object is found, or it fails to parse, and the first line
        // of the reply is not a category name; a reply of "Code" on its first line would instead
        // have produced Code with that category's default groups.
        return ClassificationResult.Default;
    }

    // Fallback: category → default tool groups when JSON parsing fails
    internal static ToolGroup DefaultGroupsForCategory(RequestCategory category) => category switch
    {
        RequestCategory.Code        => CoreGroups | ToolGroup.System | ToolGroup.Browser,
        RequestCategory.Office      => CoreGroups | ToolGroup.Office | ToolGroup.Browser,
        RequestCategory.Web         => CoreGroups | ToolGroup.Browser,
        RequestCategory.System      => CoreGroups | ToolGroup.System,
        RequestCategory.Creative    => CoreGroups | ToolGroup.Creative | ToolGroup.Media,
        RequestCategory.Analysis    => CoreGroups | ToolGroup.Office | ToolGroup.Browser,
        RequestCategory.Translation => CoreGroups,
        _                           => ToolGroup.All
    };
}
