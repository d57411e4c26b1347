/*
 * Connects chat providers to an AI model so the owner can converse with the agent remotely.
 * StartAsync restores saved chat histories and subscribes to each enabled provider. Each incoming
 * message is serialized per chat, checked against the owner and a rate limit, and appended to that
 * chat's history. The message is then sent to the AI, with tools when any apply, and the answer is
 * split to fit the provider. Confirmation prompts raised during a tool run are sent to the chat,
 * and the owner's next reply resolves them. Histories are saved to JSON files after a short quiet
 * period, and StopAsync flushes them.
 */
using System.Collections.Concurrent;
using System.Text;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Plugins;
using Selrilix.Services.Tools;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging;

public class MessagingService
{
    /// <summary>
    /// All registered providers, enabled or not; lookups by provider.Name select one, and each name
    /// is expected to appear once.
    /// </summary>
    private readonly IEnumerable<IMessagingProvider> _providers;
    private readonly IAiProviderFactory _aiProviderFactory;
    private readonly IToolExecutor _toolExecutor;
    private readonly ISettingsService _settingsService;
    private readonly IMemoryService _memoryService;
    private readonly IRequestClassifier _requestClassifier;
    private readonly IPluginService? _pluginService;
    private readonly ICredentialService? _credentialService;
    private readonly INotificationService? _notificationService;
    private readonly IAuditLogService? _auditLog;
    private readonly ILocalizationService _loc;
    private readonly ILogger<MessagingService> _logger;
    /// <summary>
    /// Linked to the caller's token in StartAsync and set back to null in StopAsync. Each send and
    /// wait uses `_cts?.Token ?? default`, so calls made before start or after stop run without
    /// cancellation.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Per-chat history keyed by provider name and chat id. Every reader and writer locks on the
    /// list itself, because List&lt;T&gt; is not thread-safe and several tasks touch the same chat.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, string ChatId), List<ChatMessage>> _conversations = new();
    /// <summary>
    /// One single-slot semaphore per chat, so messages in one chat are handled one at a time while
    /// different chats run concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, string ChatId), SemaphoreSlim> _chatLocks = new();
    /// <summary>
    /// Counts user messages per chat only for the auto-memory trigger. It lives in memory only, so
    /// it starts again from zero after a restart.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, string ChatId), int> _messageCounts = new();

    /// <summary>
    /// The last four services are optional. Code that uses them checks for null first, or uses
    /// `?.`, before calling them.
    /// </summary>
    public MessagingService(
        IEnumerable<IMessagingProvider> providers,
        IAiProviderFactory aiProviderFactory,
        IToolExecutor toolExecutor,
        ISettingsService settingsService,
        IMemoryService memoryService,
        IRequestClassifier requestClassifier,
        ILocalizationService localizationService,
        ILogger<MessagingService> logger,
        IPluginService? pluginService = null,
        ICredentialService? credentialService = null,
        Core.Services.INotificationService? notificationService = null,
        IAuditLogService? auditLog = null)
    {
        _providers = providers;
        _aiProviderFactory = aiProviderFactory;
        _toolExecutor = toolExecutor;
        _settingsService = settingsService;
        _memoryService = memoryService;
        _requestClassifier = requestClassifier;
        _loc = localizationService;
        _logger = logger;
        _pluginService = pluginService;
        _credentialService = credentialService;
        _notificationService = notificationService;
        _auditLog = auditLog;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A linked source lets StopAsync cancel all in-flight sends and waits without cancelling
        // the caller's own token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var settings = _settingsService.Current;
        // History is restored before any handler is subscribed, so the first message after start
        // already sees the saved conversation.
        await LoadConversationsFromDiskAsync();

        foreach (var provider in _providers)
        {
            // Any provider name not listed here is treated as disabled and is never started.
            var enabled = provider.Name switch
            {
                "telegram" => settings.TelegramEnabled,
                "discord" => settings.DiscordEnabled,
                "signal" => settings.SignalEnabled,
                "whatsapp" => settings.WhatsAppEnabled,
                "twilio" => settings.TwilioEnabled,
                _ => false,
            };

            if (enabled)
            {
                // The handler is attached before StartAsync so that no message arriving during
                // startup is missed.
                provider.MessageReceived += OnMessageReceived;

                // Only the voice provider raises call summaries, and they are relayed to the owner
                // on the other providers.
                if (provider is TwilioVoiceProvider twilio)
                    twilio.CallSummaryAvailable += OnCallSummaryAvailable;

                try
                {
                    await provider.StartAsync(_cts.Token);
                    _logger.LogInformation("Messaging provider {Name} started", provider.Name);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to start messaging provider {Name}", provider.Name);
                    // StopAsync skips a provider that is not running, so its handlers go now.
                    provider.MessageReceived -= OnMessageReceived;
                    if (provider is TwilioVoiceProvider failedTwilio)
                        failedTwilio.CallSummaryAvailable -= OnCallSummaryAvailable;
                }
            }
        }
    }

    /// <summary>
    /// Cancellation comes first so that pending reply waits and AI calls end before the providers
    /// shut down. Conversations are saved last, when no new message can be added.
    /// </summary>
    public async Task StopAsync()
    {
        _cts?.Cancel();

        foreach (var provider in _providers)
        {
            // A provider that failed to start already lost its handlers in StartAsync, so only
            // running providers are unsubscribed and stopped here.
            if (provider.IsRunning)
            {
                provider.MessageReceived -= OnMessageReceived;

                if (provider is TwilioVoiceProvider twilio)
                    twilio.CallSummaryAvailable -= OnCallSummaryAvailable;

                try { await provider.StopAsync(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Error stopping messaging provider {Name}", provider.Name); }
            }
        }

        // The save runs before _cts is disposed, because saving does not depend on the token but
        // later sends would.
        await FlushPendingSavesAsync();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Fire-and-forget. HandleQueuedMessageAsync catches and logs its own errors, so nothing
    /// escapes to the provider's event loop.
    /// </summary>
    private void OnMessageReceived(object? sender, IncomingMessage msg)
    {
        _ = HandleQueuedMessageAsync(msg);
    }

    private async Task HandleQueuedMessageAsync(IncomingMessage msg)
    {
        // This check runs before the chat lock is taken. A reply to a question has to resolve even
        // though the lock is still held by the HandleMessageAsync call that is waiting for it;
        // otherwise the reply would queue behind that call until the five-minute timeout.
        var key = (msg.Provider, msg.ChatId);

        // Only the owner's reply answers a pending question; anyone else in a shared chat is
        // handled, and turned away, as a message of their own.
        if (IsAuthorized(msg, _settingsService.Current) && _pendingConfirmations.TryRemove(key, out var tcs))
        {
            tcs.TrySetResult(msg.Text ?? string.Empty);
            return;
        }

        // The semaphore for a chat is created on first use and kept for the life of the service.
        var chatLock = _chatLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // Stays false if WaitAsync is cancelled during shutdown, so the finally block never
        // releases a slot it did not take.
        var acquired = false;

        try
        {
            await chatLock.WaitAsync(_cts?.Token ?? CancellationToken.None);
            acquired = true;
            await HandleMessageAsync(msg);
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested == true)
        {
            // Shutting down
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling message from {Provider}/{ChatId}", msg.Provider, msg.ChatId);
        }
        finally
        {
            if (acquired)
                chatLock.Release();
        }
    }

    private async Task HandleMessageAsync(IncomingMessage msg)
    {
        var settings = _settingsService.Current;

        // Messages from anyone other than the configured owner, or an allowed caller for the voice
        // provider, are logged and dropped without any reply.
        if (!IsAuthorized(msg, settings))
        {
            _logger.LogWarning("Unauthorized message from {Provider} sender {SenderId}", msg.Provider, msg.SenderId);
            return;
        }

        var provider = _providers.FirstOrDefault(p => p.Name == msg.Provider);
        if (provider is null) return;

        // Audit: log incoming message
        try
        {
            // Only the first 80 characters go into the audit entry. A 200-character message is
            // logged as its first 80 characters followed by "...", and a null text is logged as
            // "(no text)".
            var previewText = msg.Text?.Length > 80 ? msg.Text[..80] + "..." : msg.Text ?? "(no text)";
            // The audit task is not awaited, and the try/catch covers only synchronous failures,
            // so logging never delays or breaks message handling.
            _ = _auditLog?.LogAsync(new AuditEntry(
                DateTime.UtcNow, msg.Provider, "incoming_message",
                $"Message from {msg.SenderId}: {previewText}", msg.ChatId));
        }
        catch { }

        // Rate limiting
        if (IsRateLimited(msg.Provider, msg.ChatId, settings.MessagingRateLimitPerMinute))
        {
            _logger.LogWarning("Rate limited: {Provider}/{ChatId}", msg.Provider, msg.ChatId);
            try
            {
                var limited = _loc.Get("S.Messaging.RateLimited");
                await provider.SendTextAsync(msg.ChatId, limited, _cts?.Token ?? default);
            }
            catch { }
            return;
        }

        var aiProvider = _aiProviderFactory.GetProvider();
        if (aiProvider is null)
        {
            await provider.SendTextAsync(msg.ChatId, "AI provider is not configured.", _cts?.Token ?? default);
            return;
        }

        // Build message content: include attached file path so AI can access it
        var userContent = msg.Text;
        if (!string.IsNullOrEmpty(msg.AttachmentPath))
        {
            // The file path is added as text so the AI can pass it to file tools. An attachment
            // with empty text becomes "[User sent a file: path]", and text "see this" becomes "see
            // this" followed by a newline and "[Attached file: path]".
            userContent = string.IsNullOrWhiteSpace(userContent)
                ? $"[User sent a file: {msg.AttachmentPath}]"
                : $"{userContent}\n[Attached file: {msg.AttachmentPath}]";
        }

        // Add user message to per-user history (with locking for thread safety)
        var key = (msg.Provider, msg.ChatId);
        var history = _conversations.GetOrAdd(key, _ => new List<ChatMessage>());

        lock (history)
        {
            history.Add(new ChatMessage("user", userContent ?? ""));

            // Trim context
            var maxCtx = settings.MaxContextMessages;
            // The oldest messages are dropped first. With MaxContextMessages 50 and 51 entries
            // after the add, excess is 1 and only the first entry is removed.
            if (history.Count > maxCtx)
            {
                var excess = history.Count - maxCtx;
                history.RemoveRange(0, excess);
            }
        }

        ScheduleDebouncedSave(key);

        // 20. Track message count for auto-memory extraction
        var countKey = (msg.Provider, msg.ChatId);
        // The count goes up before the AI call, so a message whose attempt later fails still
        // counts toward the next extraction.
        var count = _messageCounts.AddOrUpdate(countKey, 1, (_, c) => c + 1);

        // Run request categorization
        ClassificationResult? classification = null;
        if (settings.EnableRequestCategorization)
        {
            try
            {
                // Recent history is passed so the classifier can use earlier turns when it judges
                // a short follow-up.
                classification = await _requestClassifier.ClassifyAsync(
                    userContent ?? "", settings, null, _cts?.Token ?? default, recentHistory: history);
            }
            catch
            {
                // Non-fatal
            }
        }
        // Classification is disabled or has failed here, so the default result still yields tool
        // groups and a category for the steps below.
        classification ??= ClassificationResult.Default;

        // The prompt is built from a copy of the history that now includes the new user message.
        var messages = await BuildMessagesAsync(settings, history, classification);

        try
        {
            // When tools are available, SendMessageWithToolsAsync runs the agentic tool loop
            // (AI decides when to call tools). Confirmation prompts are relayed to the
            // messaging provider through scoped callbacks set here.
            string response;
            // Plugin tools are offered only when plugins are enabled. Passing a null service keeps
            // them out of the list even if a plugin service is registered.
            var effectiveTools = ToolDefinitions.GetFiltered(settings, classification.RelevantGroups, settings.EnablePlugins ? _pluginService : null, classification);

            if (effectiveTools.Count > 0)
            {
                // Prepare messaging callbacks that relay to the messaging provider
                Func<string, string[]?, Task<string>> messagingAskUser = async (question, options) =>
                {
                    // Options are numbered from 1. For question "Pick" with options ["a","b"], the
                    // text sent is "Pick", then "1. a" and "2. b" on separate lines.
                    var sb = new StringBuilder(question);
                    if (options is { Length: > 0 })
                    {
                        sb.AppendLine();
                        for (int i = 0; i < options.Length; i++)
                            sb.AppendLine($"{i + 1}. {options[i]}");
                    }
                    await provider.SendTextAsync(msg.ChatId, sb.ToString(), _cts?.Token ?? default);
                    // The reply comes back as raw text; mapping a number to an option is left to
                    // the caller.
                    return await WaitForReplyAsync(provider.Name, msg.ChatId);
                };

                Func<string, string, Task<(bool approved, bool trustPlugin)>> messagingPluginApprove = async (pluginName, toolName) =>
                {
                    var prompt = $"Run plugin '{pluginName}' tool '{toolName}'?\n\nReply yes/no (or 'always' to trust this plugin)";
                    await provider.SendTextAsync(msg.ChatId, prompt, _cts?.Token ?? default);
                    // The reply is lowercased here, while RequestConfirmationAsync relies on the
                    // set's case-insensitive comparer instead.
                    var reply = (await WaitForReplyAsync(provider.Name, msg.ChatId)).Trim().ToLowerInvariant();
                    // Only these two exact words also trust the plugin; any other positive reply
                    // approves this one call only.
                    if (reply is "always" or "vždy") return (true, true);
                    return (s_positiveReplies.Contains(reply), false);
                };

                // Scope confirmation callbacks on ToolExecutor for the messaging flow
                using (_toolExecutor.ScopeConfirmCallbacks(
                    confirmWrite: async (path, content) =>
                    {
                        // A long file body is cut to 300 characters followed by "..." so the
                        // prompt fits a chat message.
                        var preview = content.Length > 300 ? content[..300] + "..." : content;
                        var prompt = $"Write file?\n{path}\n\n{preview}\n\nReply yes/no";
                        await provider.SendTextAsync(msg.ChatId, prompt, _cts?.Token ?? default);
                        return await RequestConfirmationAsync(provider, msg.ChatId);
                    },
                    confirmSystem: async (actionType, detail) =>
                    {
                        var prompt = $"{actionType}\n{detail}\n\nReply yes/no";
                        await provider.SendTextAsync(msg.ChatId, prompt, _cts?.Token ?? default);
                        return await RequestConfirmationAsync(provider, msg.ChatId);
                    },
                    askUser: messagingAskUser,
                    confirmPluginExecute: messagingPluginApprove))
                using (_pluginService?.ScopePluginCallbacks(
                    askUser: messagingAskUser,
                    confirmSecretAccess: async (pluginName, credName) =>
                    {
                        var prompt = $"Plugin '{pluginName}' wants to access credential '{credName}'.\n\nReply yes/no";
                        await provider.SendTextAsync(msg.ChatId, prompt, _cts?.Token ?? default);
                        return await RequestConfirmationAsync(provider, msg.ChatId);
                    },
                    createCredential: async credName =>
                    {
                        var credSvc = _credentialService;
                        var existing = credSvc?.GetAll();
                        // Existing credentials are listed from 1. A reply of "2" returns
                        // existing[1]. Text that is not a number, 0, or a number above the count
                        // returns null, and so does the "no" sent back after a timeout.
                        if (existing is not null && existing.Count > 0)
                        {
                            var sb = new StringBuilder("Plugin needs credential '" + credName + "'. Choose an existing one:\n\n");
                            for (int i = 0; i < existing.Count; i++)
                                sb.AppendLine($"{i + 1}. {existing[i].DisplayName} ({existing[i].Name}) [{existing[i].Type}]");
                            sb.AppendLine("\nReply with the number, or 'no' to cancel.");
                            await provider.SendTextAsync(msg.ChatId, sb.ToString(), _cts?.Token ?? default);
                            var reply2 = (await WaitForReplyAsync(provider.Name, msg.ChatId)).Trim();
                            if (int.TryParse(reply2, out int sel) && sel >= 1 && sel <= existing.Count)
                                return existing[sel - 1];
                            return null;
                        }
                        await provider.SendTextAsync(msg.ChatId,
                            "Plugin needs credential '" + credName + "' but none are configured. Please add it in Settings → Plugins → Credentials on the desktop app.",
                            _cts?.Token ?? default);
                        return null;
                    },
                    confirmAiUsage: async pluginName =>
                    {
                        var prompt = "Plugin '" + pluginName + "' wants to use AI. Allow?\n\nReply yes/no";
                        await provider.SendTextAsync(msg.ChatId, prompt, _cts?.Token ?? default);
                        return await RequestConfirmationAsync(provider, msg.ChatId);
                    }))
                {
                    response = await aiProvider.SendMessageWithToolsAsync(
                        messages,
                        effectiveTools,
                        async (toolCall, ct) =>
                        {
                            // Each tool call is run and its files are sent before the result
                            // returns to the AI loop, so the user gets screenshots and written
                            // files as they are produced.
                            var result = await _toolExecutor.ExecuteAsync(toolCall, ct);

                            // Send any generated files back to the user via messaging
                            await SendToolFilesAsync(provider, msg.ChatId, toolCall, result);

                            return result;
                        },
                        _cts?.Token ?? default);
                }
            }
            else
            {
                // With no tools, a plain chat call is made and no confirmation callbacks are set
                // up.
                response = await aiProvider.SendMessageAsync(messages, _cts?.Token ?? default);
            }

            lock (history)
            {
                // The answer is stored before it is sent. If sending later fails, the history
                // keeps this exchange, and the error path below leaves it in place because the
                // last entry is then "assistant".
                history.Add(new ChatMessage("assistant", response));
            }
            ScheduleDebouncedSave(key);

            // 20. Auto-memory extraction every 20 messages
            if (count % 20 == 0 && settings.EnableLongTermMemory && aiProvider is not null)
            {
                _ = Task.Run(async () =>
                {
                    try { await _memoryService.ExtractMemoryFromConversationAsync(history, aiProvider, CancellationToken.None); }
                    catch { }
                });
            }

            // The suggestions tag is removed only from the text sent here, while the history keeps
            // the full answer.
            await SendSplitResponseAsync(provider, msg.ChatId, response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI call failed for {Provider}/{ChatId}", msg.Provider, msg.ChatId);
            // Remove messages added in the failed attempt
            lock (history)
            {
                // Remove the user message if the AI call failed before completing
                if (history.Count > 0 && history[^1].Role == "user")
                    history.RemoveAt(history.Count - 1);
            }
            // If this send also throws, the exception reaches HandleQueuedMessageAsync and is
            // logged there.
            await provider.SendTextAsync(msg.ChatId, $"Error: {ex.Message}", _cts?.Token ?? default);
        }
    }

    /// <summary>
    /// Inspects tool execution results and sends any generated files (screenshots, written files)
    /// back to the user through the messaging provider.
    /// </summary>
    private async Task SendToolFilesAsync(IMessagingProvider provider, string chatId, ToolCall toolCall, ToolResult result)
    {
        // Failed tool results never produce files.
        if (result.IsError) return;

        try
        {
            // Screenshot: send the captured image as a file
            if (!string.IsNullOrEmpty(result.ImageBase64))
            {
                // Unknown or missing MIME types fall back to ".png".
                var ext = result.ImageMimeType switch
                {
                    "image/png" => ".png",
                    "image/jpeg" => ".jpg",
                    "image/gif" => ".gif",
                    _ => ".png"
                };

                // The name has one-second resolution, so two screenshots taken in the same second
                // share the same temp path.
                var tempPath = Path.Combine(Path.GetTempPath(), $"selrilix_screenshot_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                await File.WriteAllBytesAsync(tempPath, Convert.FromBase64String(result.ImageBase64));
                await provider.SendFileAsync(chatId, tempPath, "Screenshot");

                // The temp copy is deleted once it has been sent, and a failed delete is ignored.
                try { File.Delete(tempPath); } catch { }
            }

            // write_file: if the result content contains the file path, send the actual file
            if (toolCall.Name == "write_file" && result.Content.StartsWith("File written successfully:"))
            {
                var idx = "File written successfully: ".Length;
                var filePath = result.Content[idx..].Trim();
                if (File.Exists(filePath))
                {
                    await provider.SendFileAsync(chatId, filePath);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send tool file via messaging");
        }
    }

    /// <summary>
    /// A timeout or shutdown makes WaitForReplyAsync return "no", which is not in the positive set,
    /// so an unanswered prompt counts as refusal.
    /// </summary>
    private async Task<bool> RequestConfirmationAsync(IMessagingProvider provider, string chatId)
    {
        var reply = await WaitForReplyAsync(provider.Name, chatId);
        return s_positiveReplies.Contains(reply.Trim());
    }

    /// <summary>
    /// At most one pending question per chat. HandleQueuedMessageAsync removes the entry when it
    /// resolves it, and a later wait in the same chat replaces an earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, string ChatId), TaskCompletionSource<string>> _pendingConfirmations = new();

    private async Task<string> WaitForReplyAsync(string providerName, string chatId)
    {
        var key = (providerName, chatId);
        // Continuations run asynchronously so that TrySetResult in the message handler does not
        // run the waiting tool loop inline on that handler's thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingConfirmations[key] = tcs;

        try
        {
            // The wait ends after five minutes or on shutdown, whichever comes first.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var linkedCts = _cts != null
                ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, _cts.Token)
                : timeoutCts;
            return await tcs.Task.WaitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The entry is removed so that a late reply is handled as a new message instead of
            // answering a question that is no longer asked.
            _pendingConfirmations.TryRemove(key, out _);
            tcs.TrySetCanceled();

            var provider = _providers.FirstOrDefault(p => p.Name == providerName);
            if (provider is not null)
            {
                // The default token is used so this notice is still attempted while the service
                // token is already cancelled.
                try { await provider.SendTextAsync(chatId, "Confirmation timeout — action cancelled.", default); }
                catch { }
            }

            return "no";
        }
    }

    private void OnCallSummaryAvailable(object? sender, TwilioVoiceProvider.CallSummaryEventArgs e)
    {
        _ = RelayCallSummaryAsync(e);
    }

    private async Task RelayCallSummaryAsync(TwilioVoiceProvider.CallSummaryEventArgs e)
    {
        try
        {
            var settings = _settingsService.Current;
            // Any direction other than "outgoing" is labelled as an incoming call.
            var callType = e.Direction == "outgoing" ? "Outgoing call" : "Incoming call";
            var message = $"Phone call summary ({callType} — {e.PhoneNumber}):\n\n{e.Summary}";

            // Send via notification service (all notification channels)
            if (_notificationService is not null && settings.EnableNotifications)
            {
                // The notification id is built from the call id, which gives each call its own
                // identifier.
                await _notificationService.SendAsync(new NotificationRequest(
                    $"{callType} — {e.PhoneNumber}",
                    e.Summary,
                    default,
                    $"call_{e.CallSid}",
                    "twilio_calls",
                    null), default);
            }

            // Also relay to other running messaging providers (Telegram, Discord, Signal, WhatsApp)
            foreach (var provider in _providers)
            {
                // The voice provider is skipped because the summary came from it, and stopped
                // providers are skipped.
                if (!provider.IsRunning || provider.Name == "twilio")
                    continue;

                // Resolve the owner's chat/address for this provider
                var ownerChatId = provider.Name switch
                {
                    "telegram" => settings.TelegramOwnerChatId,
                    "discord" => settings.DiscordOwnerUserId,
                    "signal" => settings.SignalOwnerNumber,
                    "whatsapp" => settings.WhatsAppOwnerNumber,
                    _ => (string?)null,
                };

                if (string.IsNullOrEmpty(ownerChatId))
                    continue;

                try
                {
                    await provider.SendTextAsync(ownerChatId, message, _cts?.Token ?? default);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to relay call summary via {Provider}", provider.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error relaying call summary for {CallSid}", e.CallSid);
        }
    }

    private static bool IsAuthorized(IncomingMessage msg, AppSettings settings)
    {
        // The comparison is exact and case-sensitive. An unknown provider name is never
        // authorized, and the voice provider defers to its own caller allow-list.
        return msg.Provider switch
        {
            "telegram" => msg.SenderId == settings.TelegramOwnerChatId,
            "discord" => msg.SenderId == settings.DiscordOwnerUserId,
            "signal" => msg.SenderId == settings.SignalOwnerNumber,
            "whatsapp" => msg.SenderId == settings.WhatsAppOwnerNumber,
            "twilio" => TwilioVoiceProvider.IsCallerAllowed(msg.SenderId, settings),
            _ => false,
        };
    }

    /// <summary>
    /// Builds a list of ChatMessage for the AI.
    /// The system prompt is sent as a user/assistant priming pair.
    /// Only adds relevant tool instructions based on request classification.
    /// </summary>
    private async Task<List<ChatMessage>> BuildMessagesAsync(AppSettings settings, List<ChatMessage> history, ClassificationResult classification)
    {
        // The order is instructions, then the optional memory context, then the chat history, each
        // block before it ending in an assistant acknowledgement.
        var messages = new List<ChatMessage>();

        var systemPrompt = await BuildSystemPromptAsync(settings, classification);
        // The system prompt is wrapped in [System instructions] markers so the AI recognizes it
        // as behavior instructions even when received as a user message
        messages.Add(new ChatMessage("user", systemPrompt));
        messages.Add(new ChatMessage("assistant", _loc.Get("S.Ack.SystemPrompt")));

        // 12. Long-term memory context injection (only for non-plugin-mgmt requests)
        if (settings.EnableLongTermMemory && !classification.IsPluginManagementOnly)
        {
            var memCtx = await _memoryService.GetMemoryContextForPrompt();
            if (memCtx is not null)
            {
                messages.Add(new ChatMessage("user", memCtx));
                messages.Add(new ChatMessage("assistant", _loc.Get("S.Ack.MemoryContext")));
            }
        }

        // The history is copied under its lock, so the list sent to the AI does not change if
        // another task appends while the request runs.
        lock (history)
        {
            messages.AddRange(history);
        }
        return messages;
    }

    /// <summary>
    /// Sections are appended in a fixed order between "[System instructions]" and "[End of
    /// instructions]". Each tool section appears only when its group was classified as relevant and
    /// its setting is on.
    /// </summary>
    private async Task<string> BuildSystemPromptAsync(AppSettings settings, ClassificationResult classification)
    {
        var groups = classification.RelevantGroups;
        var sb = new StringBuilder();
        sb.AppendLine("[System instructions]");
        sb.AppendLine(_loc.Get("S.Prompt.SystemIntro", settings.AgentName));
        sb.AppendLine(_loc.Get("S.Prompt.RemoteMessaging"));

        // Category-specific prompt
        if (!classification.IsPluginManagementOnly)
        {
            var catPrompt = CategoryPrompts.GetCategoryPrompt(classification.Category);
            if (!string.IsNullOrEmpty(catPrompt))
                sb.AppendLine(catPrompt);
        }

        if (!classification.IsPluginManagementOnly)
        {
            var hasFiles = groups.HasFlag(ToolGroup.Core);
            var hasOffice = groups.HasFlag(ToolGroup.Office) && settings.EnableOfficeIntegration;
            var hasSystem = groups.HasFlag(ToolGroup.System) && settings.EnableSystemManagement;
            var hasBrowser = groups.HasFlag(ToolGroup.Browser) && settings.EnableBrowserIntegration;
            // Unlike the other flags, this one does not depend on the classified groups. The
            // general "has tools" line is added whenever app integration is enabled, even if no
            // app section follows.
            var hasApps = settings.EnableAppsIntegration;

            if (hasFiles || hasOffice || hasSystem || hasBrowser || hasApps)
                sb.AppendLine(_loc.Get("S.Prompt.HasTools"));

            if (hasFiles)
            {
                sb.AppendLine(_loc.Get("S.Prompt.FileTools"));
                sb.AppendLine(_loc.Get("S.Prompt.FileUseTools"));
            }

            if (hasOffice)
            {
                sb.AppendLine(_loc.Get("S.Prompt.ExcelTools"));
                sb.AppendLine(_loc.Get("S.Prompt.WordTools"));
                sb.AppendLine(_loc.Get("S.Prompt.OutlookTools"));
                sb.AppendLine(_loc.Get("S.Prompt.PptTools"));
                sb.AppendLine(_loc.Get("S.Prompt.OfficeUseTools"));
            }

            if (hasSystem)
            {
                sb.AppendLine(_loc.Get("S.Prompt.SystemTools"));
                sb.AppendLine(_loc.Get("S.Prompt.SystemUseTools"));
            }

            if (hasBrowser)
            {
                sb.AppendLine(_loc.Get("S.Prompt.BrowserTools"));
                sb.AppendLine(_loc.Get("S.Prompt.BrowserUseTools"));
            }

            if (hasApps)
            {
                var needsMedia = groups.HasFlag(ToolGroup.Media);
                var needsDesign = groups.HasFlag(ToolGroup.Creative);
                var needsProductivity = groups.HasFlag(ToolGroup.Productivity);
                var needsDev = groups.HasFlag(ToolGroup.Developer);

                // The shared instructions for app tools are added only if at least one app section
                // was written.
                bool anyApps = false;

                if (needsMedia)
                {
                    if (settings.VlcEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.VlcTools"));
                        anyApps = true;
                    }
                    if (settings.FfmpegEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.FfmpegTools"));
                        anyApps = true;
                    }
                }

                // 7zip is available under files category too
                if (groups.HasFlag(ToolGroup.Core) && settings.SevenZipEnabled)
                {
                    sb.AppendLine(_loc.Get("S.Prompt.SevenZipTools"));
                    anyApps = true;
                }

                if (needsDesign)
                {
                    if (settings.PhotoshopEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.PhotoshopTools"));
                        anyApps = true;
                    }
                    if (settings.IllustratorEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.IllustratorTools"));
                        anyApps = true;
                    }
                }

                if (needsProductivity)
                {
                    if (settings.MicrosoftToDoEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.MicrosoftToDoTools"));
                        anyApps = true;
                    }
                    if (settings.TeamsEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.TeamsTools"));
                        anyApps = true;
                    }
                }

                if (needsDev)
                {
                    if (settings.VsCodeEnabled)
                    {
                        sb.AppendLine(_loc.Get("S.Prompt.VsCodeTools"));
                        anyApps = true;
                    }
                }

                if (anyApps)
                    sb.AppendLine(_loc.Get("S.Prompt.AppsUseTools"));
            }

            if (settings.EnableNotifications)
                sb.AppendLine(_loc.Get("S.Prompt.NotificationTools"));

            if (settings.EnableScheduler)
            {
                sb.AppendLine(_loc.Get("S.Prompt.SchedulerTools"));
                sb.AppendLine(_loc.Get("S.Prompt.SchedulerUseTools"));
            }

            // 12. Memory tools
            if (settings.EnableLongTermMemory)
                sb.AppendLine(_loc.Get("S.Prompt.MemoryTools"));

            sb.AppendLine(_loc.Get("S.Prompt.ScreenTool"));
        }

        // Plugin-aware system prompt: when plugins are enabled, include plugin management instructions.
        if (groups.HasFlag(ToolGroup.Plugins) && settings.EnablePlugins)
        {
            if (settings.EnableCliAgents)
            {
                sb.AppendLine(_loc.Get("S.Prompt.PluginToolsDelegated"));
            }
            else
            {
                sb.AppendLine(_loc.Get("S.Prompt.PluginTools"));
                sb.AppendLine(PluginSdkTemplate.GetSdkDocumentation());
                sb.AppendLine(RuntimeDetector.GetAvailableRuntimesSummary());
            }
        }
        else if (settings.EnablePlugins)
        {
            sb.AppendLine(_loc.Get("S.Prompt.PluginHint"));
        }

        // Append live plugin list so AI only references actual installed plugins
        if (settings.EnablePlugins && _pluginService is not null)
        {
            IReadOnlyList<PluginInfo>? plugins = null;
            // A failed discovery is treated like an empty list, so the prompt then says that no
            // plugins are installed.
            try { plugins = await _pluginService.DiscoverPluginsAsync(default); }
            catch { }

            if (plugins is not null && plugins.Count > 0)
            {
                sb.AppendLine("\nInstalled plugins (this is the current authoritative list — do not reference plugins not listed here, even if mentioned earlier in the conversation):");
                foreach (var p in plugins)
                {
                    var status = p.IsReady ? "ready" : "error: " + p.LastError;
                    // Descriptions are requested in "en", with "?" when a plugin has no manifest.
                    // Tool names are written as plugin_{plugin}_{tool} in the list.
                    sb.AppendLine($"  - {p.Name}: {p.Manifest?.GetDescription("en") ?? "?"} [{status}]");
                    if (p.Manifest is not null)
                    {
                        foreach (var t in p.Manifest.Tools)
                            sb.AppendLine($"    tool: plugin_{p.Name}_{t.Name} — {t.GetDescription("en")}");
                        if (p.Manifest.Secrets is { Count: > 0 })
                            sb.AppendLine($"    needs credentials: {string.Join(", ", p.Manifest.Secrets)}");
                    }
                }
            }
            else
            {
                sb.AppendLine("\nNo plugins are currently installed. Do not reference any plugins from earlier in the conversation.");
            }

            // Only names, display names and types are listed.
            var credList = _credentialService?.GetAll();
            if (credList is not null && credList.Count > 0)
            {
                sb.AppendLine("\nAvailable credentials (plugins access via secret_get):");
                foreach (var c in credList)
                    sb.AppendLine($"  - {c.Name}: {c.DisplayName} [{c.Type}]");
            }

            sb.AppendLine("\nIMPORTANT — Plugin credential management:");
            sb.AppendLine("Credentials are managed EXCLUSIVELY through the system dialog (shown automatically when a plugin needs them) or Settings → Plugins → Credentials.");
            sb.AppendLine("NEVER ask the user to provide API keys, passwords, tokens, or any credentials directly in the chat conversation.");
            sb.AppendLine("If a plugin reports an authentication or credential error, advise the user to verify or update their credentials in Settings → Plugins → Credentials, or to re-run the command so the credential dialog appears again.");
        }

        // 19. Contextual suggestions
        sb.AppendLine(_loc.Get("S.Prompt.Suggestions"));

        sb.Append("[End of instructions]");
        return sb.ToString();
    }

    // 15. Rate limiting per provider/chat - sliding window
    private readonly ConcurrentDictionary<(string Provider, string ChatId), Queue<DateTime>> _rateLimitWindows = new();

    /// <summary>
    /// This is a sliding window: timestamps older than one minute are dropped, then the request is
    /// counted. With a limit of 3 and accepted messages at 0s, 20s and 40s, a message at 50s is
    /// refused and not recorded. At 61s the 0s entry has expired, leaving 2, so the message is
    /// accepted. A limit of zero or less disables the check.
    /// </summary>
    private bool IsRateLimited(string provider, string chatId, int maxPerMinute)
    {
        if (maxPerMinute <= 0) return false;

        var key = (provider, chatId);
        // The queue is created on first use and locked because one chat's messages can be checked
        // from several tasks.
        var queue = _rateLimitWindows.GetOrAdd(key, _ => new Queue<DateTime>());
        var now = DateTime.UtcNow;
        var windowStart = now.AddMinutes(-1);

        lock (queue)
        {
            while (queue.Count > 0 && queue.Peek() < windowStart)
                queue.Dequeue();

            if (queue.Count >= maxPerMinute)
                return true;

            queue.Enqueue(now);
            return false;
        }
    }

    /// <summary>
    /// Persistent conversation data — serialized to JSON on disk.
    /// </summary>
    private class MessagingConversationData
    {
        public string Provider { get; set; } = string.Empty;
        public string ChatId { get; set; } = string.Empty;
        public List<MessagingMessageData> Messages { get; set; } = new();
        public DateTime SavedAt { get; set; }
    }

    private class MessagingMessageData
    {
        public string Role { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>
    /// Output is indented; the same options are used to read files back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// One reusable timer per chat. It is disposed and the dictionary cleared only in
    /// FlushPendingSavesAsync.
    /// </summary>
    private readonly ConcurrentDictionary<(string Provider, string ChatId), Timer> _saveTimers = new();

    /// <summary>
    /// Sanitizes the provider and chat id into a safe filename component.
    /// </summary>
    private static string SanitizeFileName(string provider, string chatId)
    {
        var combined = provider + "_" + chatId;
        var invalidChars = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(combined.Length);
        foreach (var ch in combined)
        {
            sb.Append(invalidChars.Contains(ch) ? '_' : ch);
        }
        return sb.ToString();
    }

    private async Task LoadConversationsFromDiskAsync()
    {
        try
        {
            var conversationsFolder = Constants.MessagingConversationsFolder;
            if (!Directory.Exists(conversationsFolder))
                return;

            var files = Directory.GetFiles(conversationsFolder, "*.json");
            foreach (var file in files)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var data = System.Text.Json.JsonSerializer.Deserialize<MessagingConversationData>(json, s_jsonOptions);
                    // Files missing a provider, chat id or message list are skipped, and
                    // unreadable files are logged and skipped.
                    if (data?.Provider is null || data.ChatId is null || data.Messages is null)
                        continue;

                    var key = (data.Provider, data.ChatId);
                    var messages = data.Messages
                        .Select(m => new ChatMessage(m.Role, m.Content))
                        .ToList();

                    // Trim to the last 100 messages to avoid loading too much
                    if (messages.Count > Constants.MaxMessagingHistoryMessages)
                        messages = messages.Skip(messages.Count - Constants.MaxMessagingHistoryMessages).ToList();

                    // If two files produce the same key, the one read last wins.
                    _conversations[key] = messages;
                    _logger.LogDebug("Loaded messaging conversation {Provider}/{ChatId} ({Count} messages)", data.Provider, data.ChatId, messages.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load messaging conversation from {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load messaging conversations from disk");
        }
    }

    /// <summary>
    /// Schedule a debounced save for the given conversation key.
    /// </summary>
    private void ScheduleDebouncedSave((string Provider, string ChatId) key)
    {
        // The same key is captured by the timer callback, so each chat's timer always saves that
        // chat.
        var timer = _saveTimers.GetOrAdd(key, _ => new Timer(_ => OnSaveTimerElapsed(key), null, Timeout.Infinite, Timeout.Infinite));
        // Cancel any pending save and schedule a new one 5s later
        timer.Change(Constants.MessagingConversationSaveDebounceMs, Timeout.Infinite);
    }

    private void OnSaveTimerElapsed((string Provider, string ChatId) key)
    {
        // Timer callbacks cannot be awaited, and the save logs its own failures.
        _ = SaveConversationToDiskAsync(key);
    }

    private async Task SaveConversationToDiskAsync((string Provider, string ChatId) key)
    {
        try
        {
            if (!_conversations.TryGetValue(key, out var history))
                return;

            // Take a snapshot of the last 100 messages
            List<ChatMessage> snapshot;
            lock (history)
            {
                // This is the start index of the slice kept. With a limit of 100 and 130 entries
                // it is 30, so entries 30 to 129 are copied. With 40 entries it is 0, and all 40
                // are copied.
                var take = Math.Max(0, history.Count - Constants.MaxMessagingHistoryMessages);
                snapshot = history.GetRange(take, history.Count - take);
            }

            var data = new MessagingConversationData
            {
                Provider = key.Provider,
                ChatId = key.ChatId,
                Messages = snapshot.Select(m => new MessagingMessageData { Role = m.Role, Content = m.Content }).ToList(),
                SavedAt = DateTime.UtcNow,
            };

            var json = System.Text.Json.JsonSerializer.Serialize(data, s_jsonOptions);
            var folder = Constants.MessagingConversationsFolder;
            Directory.CreateDirectory(folder);

            var fileName = SanitizeFileName(key.Provider, key.ChatId) + ".json";
            var filePath = Path.Combine(folder, fileName);
            var tempPath = filePath + ".tmp";

            // Writing to a temp file and then moving it over the target keeps a complete previous
            // file on disk if the write fails partway.
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, filePath, overwrite: true);

            _logger.LogDebug("Saved messaging conversation {Provider}/{ChatId} ({Count} messages)", key.Provider, key.ChatId, snapshot.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save messaging conversation {Provider}/{ChatId}", key.Provider, key.ChatId);
        }
    }

    /// <summary>
    /// Force-save all active conversations immediately.
    /// Called on graceful shutdown.
    /// </summary>
    private async Task FlushPendingSavesAsync()
    {
        // Disposing the timers first stops a debounced save from firing during or after the flush.
        foreach (var (key, timer) in _saveTimers)
        {
            try { timer.Dispose(); } catch { }
        }
        _saveTimers.Clear();

        // Every known conversation is saved, not just those with a pending timer, and the saves
        // run concurrently.
        await Task.WhenAll(_conversations.Keys.Select(SaveConversationToDiskAsync));
    }

    /// <summary>
    /// Send a response, splitting into multiple messages if needed.
    /// Provider-aware: Telegram 4096, Discord 2000, others 4096.
    /// Splits on newline boundaries.
    /// </summary>
    private async Task SendSplitResponseAsync(IMessagingProvider provider, string chatId, string response)
    {
        // Remove suggestions tag (strip handles space before <<, trims whitespace)
        response = System.Text.RegularExpressions.Regex.Replace(response, @"<<[^<>|]+(?:\|[^<>|]+)*>>\s*$", "").TrimEnd();

        // Provider-aware max message length
        int maxLength = provider.Name switch
        {
            "discord" => 2000,
            "telegram" => 4096,
            _ => 4096,
        };

        // Text within the limit is sent as a single message, including empty text.
        if (response.Length <= maxLength)
        {
            await provider.SendTextAsync(chatId, response, _cts?.Token ?? default);
            return;
        }

        var offset = 0;

        while (offset < response.Length)
        {
            var remaining = response.Length - offset;
            int chunkLen;

            if (remaining <= maxLength)
            {
                chunkLen = remaining;
            }
            else
            {
                // This searches backwards from the last index that fits. With a limit of 2000 at
                // offset 0 and a newline at 1500, the chunk is 1500 characters and the newline is
                // not sent. With no newline found, -1 is not above the offset, so a hard cut at
                // 2000 is made.
                chunkLen = response.LastIndexOf('\n', offset + maxLength - 1, maxLength);
                chunkLen = chunkLen > offset ? chunkLen - offset : maxLength;
            }

            var chunk = response[offset..(offset + chunkLen)];
            await provider.SendTextAsync(chatId, chunk, _cts?.Token ?? default);
            offset += chunkLen;

            // Skip leading newline for next chunk
            while (offset < response.Length && response[offset] == '\n')
                offset++;
        }
    }

    /// <summary>
    /// Matching ignores case, and callers trim the reply first, so "YES" and " y " both count as
    /// approval. A digit reply of "1" also counts as yes.
    /// </summary>
    private static readonly HashSet<string> s_positiveReplies = new(StringComparer.OrdinalIgnoreCase)
    {
        "yes", "y", "ano", "ja", "oui", "sí", "si", "tak", "áno", "1"
    };
}
