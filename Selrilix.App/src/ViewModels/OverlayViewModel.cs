/*
 * Runs the chat overlay: it keeps a set of open conversation tabs, sends typed, dropped-file or
 * transcribed input to an AI provider, streams the reply into chat bubbles, runs the tool calls
 * the provider asks for, and saves each conversation as JSON. Each Conversation holds its own
 * loading, error, response and suggestion state, and SetConv and SyncStateToUi copy that state
 * into the view model's bindable properties only while that conversation is the active one.
 * SubmitAsync is the main path: it may classify the request, then either runs one direct tool with
 * no model call or builds a context-rich message list and streams a reply, compacting history when
 * it grows too long. Voice recording puts the transcription into InputText and may submit it, and
 * finished replies can be spoken through a text-to-speech service.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.App.Helpers;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Plugins;
using Selrilix.Services.Tools;
using Selrilix.Services.Voice;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Selrilix.App.ViewModels;

public partial class OverlayViewModel : ObservableObject
{
    /// <summary>
    /// Services passed in by the constructor; _credentialService is the only optional one (it
    /// defaults to null) and is read only through a null-conditional call when message context is
    /// built.
    /// </summary>
    private readonly IAiProviderFactory _aiProviderFactory;
    private readonly ISettingsService _settingsService;
    private readonly IToolExecutor _toolExecutor;
    private readonly IActiveWindowService _activeWindowService;
    private readonly IAudioCaptureService _audioCaptureService;
    private readonly VoiceProviderFactory _voiceProviderFactory;
    private readonly IMemoryService _memoryService;
    private readonly IRequestClassifier _requestClassifier;
    private readonly IPluginService _pluginService;
    private readonly ICredentialService? _credentialService;
    private readonly INotificationService _notificationService;

    /// <summary>
    /// Set from outside before a request; SubmitAsync may replace it with a freshly captured Office
    /// context, and both the classifier and BuildMessagesWithContextAsync read it.
    /// </summary>
    public ActiveWindowContext? CurrentWindowContext { get; set; }

    /// <summary>
    /// One-shot timer that caps recording length. StartRecording creates it, and
    /// StopRecordingAndTranscribeAsync, CancelRecording and Reset each stop it and set it to null.
    /// </summary>
    private DispatcherTimer? _recordingTimer;
    /// <summary>
    /// Compared with the stop time so that recordings shorter than Constants.VoiceMinDurationMs are
    /// dropped without being transcribed.
    /// </summary>
    private DateTime _recordingStartTime;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Matches a suggestion block at the very end of a reply, with trailing whitespace allowed: two
    /// angle brackets, one or more parts split by '|' with no '&lt;', '&gt;' or '|' inside a part,
    /// then two closing brackets. "Done. &lt;&lt;Open it|Show more&gt;&gt;" captures "Open it|Show
    /// more".
    /// </summary>
    private static readonly Regex SuggestionsRegex = new(@"<<([^<>|]+(?:\|[^<>|]+)*)>>\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Caps the typed-input recall list at 20 entries and is also reused to cap the
    /// recent-conversations list that LoadRecentConversationsAsync returns.
    /// </summary>
    private const int MaxInputHistory = 20;

    /// <summary>
    /// Submitted inputs, oldest first. _inputHistoryIndex is -1 while the user is not browsing,
    /// otherwise it points at the entry last returned by GetPreviousInput or GetNextInput.
    /// </summary>
    private readonly List<string> _inputHistory = [];
    private int _inputHistoryIndex = -1;

    /// <summary>
    /// Files with these extensions are read straight as UTF-8 text; any other file is read as bytes
    /// and rejected if it holds a zero byte.
    /// </summary>
    private static readonly HashSet<string> TextFileExtensions = Constants.SupportedTextExtensions;
    /// <summary>
    /// Counts successful streamed replies across all conversations, so the memory extraction in
    /// SubmitAsync runs on every 20th one whichever tab produced it.
    /// </summary>
    private int _globalMessageCount;

    /// <summary>
    /// Read live from settings with no change notification of its own.
    /// </summary>
    public string AgentName => _settingsService.Current.AgentName;

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private string _responseText = string.Empty;

    [ObservableProperty]
    private bool _hasResponse;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _toolStatusText;

    [ObservableProperty]
    private bool _isExecutingTool;

    /// <summary>
    /// Computed from settings, so the view sees new values only after RefreshFontSettings raises
    /// change notifications for them.
    /// </summary>
    public string ChatFontFamily => _settingsService.Current.ChatFontFamily;
    public int ChatFontSize => _settingsService.Current.ChatFontSize;

    // Voice Input Properties
    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private double _audioLevel;

    [ObservableProperty]
    private bool _isSpeaking;

    [ObservableProperty]
    private bool _isVoiceEnabled;

    [ObservableProperty]
    private string _voiceTooltipText = string.Empty;

    [ObservableProperty]
    private bool _isHistoryOpen;

    [ObservableProperty]
    private int _notificationCount;

    [ObservableProperty]
    private bool _hasNotifications;

    /// <summary>
    /// Holds either "panel" or "window". The constructor seeds it from PreferredUiMode, and
    /// SwitchMode flips it and stores it back to settings.
    /// </summary>
    [ObservableProperty]
    private string _currentUiMode = "panel";

    [ObservableProperty]
    private string _placeholderText = string.Empty;

    [ObservableProperty]
    private bool _hasSuggestions;

    /// <summary>
    /// Hooks set by the hosting view: SwitchModeCallback receives the new mode string after
    /// SwitchMode has saved it.
    /// </summary>
    public Action<string>? SwitchModeCallback { get; set; }
    public Action? OpenSettingsCallback { get; set; }

    /// <summary>
    /// State for the typewriter placeholder: the full localized text and how many of its characters
    /// are shown so far.
    /// </summary>
    private DispatcherTimer? _placeholderTimer;
    private string _placeholderFullText = string.Empty;
    private int _placeholderCharIndex;

    /// <summary>
    /// Bound suggestion chips for the active conversation, rebuilt from that conversation's own
    /// list on every SyncStateToUi.
    /// </summary>
    public ObservableCollection<string> Suggestions { get; } = [];

    /// <summary>
    /// Always the active conversation's bubble collection, so the change notification for it has to
    /// be raised whenever ActiveConversation changes, which OnActiveConversationChanged does.
    /// </summary>
    public ObservableCollection<ChatBubble> ChatHistory => ActiveConversation.Bubbles;

    /// <summary>
    /// Saved conversations listed in the history panel, reloaded from disk each time
    /// ToggleHistoryAsync opens it.
    /// </summary>
    public ObservableCollection<ConversationData> RecentConversations { get; } = [];

    /// <summary>
    /// Open tabs. The constructor adds one, and CloseConversation refuses to remove the last, so
    /// the list is never empty.
    /// </summary>
    public ObservableCollection<Conversation> Conversations { get; } = [];

    [ObservableProperty]
    private Conversation _activeConversation = null!;

    /// <summary>
    /// Hook called when ActiveConversation is assigned: it tells the view that ChatHistory now
    /// points at another collection, then copies the new conversation's status into the view model.
    /// </summary>
    partial void OnActiveConversationChanged(Conversation value)
    {
        OnPropertyChanged(nameof(ChatHistory));
        SyncStateToUi(value);
    }

    /// <summary>
    /// Copies every per-conversation status field into the bindable properties in one pass,
    /// whichever field actually changed.
    /// </summary>
    private void SyncStateToUi(Conversation conv)
    {
        // A conversation still streaming in a background tab calls this through SetConv; the guard
        // keeps it from overwriting what the visible tab shows.
        if (conv != ActiveConversation) return;
        IsLoading = conv.IsLoading;
        IsExecutingTool = conv.IsExecutingTool;
        ToolStatusText = conv.ToolStatusText;
        HasError = conv.HasError;
        ErrorMessage = conv.ErrorMessage;
        HasResponse = conv.HasResponse;
        ResponseText = conv.ResponseText;
        HasSuggestions = conv.HasSuggestions;
        Suggestions.Clear();
        foreach (var s in conv.Suggestions)
            Suggestions.Add(s);
    }

    /// <summary>
    /// Every per-conversation status change in this class goes through here: the setter mutates the
    /// Conversation, and the UI is refreshed only if that conversation is active. Example: a tool
    /// finishing in a background tab updates that tab's ToolStatusText without the visible status
    /// text changing.
    /// </summary>
    private void SetConv(Conversation conv, Action<Conversation> setter)
    {
        setter(conv);
        if (conv == ActiveConversation)
            SyncStateToUi(conv);
    }

    public OverlayViewModel(
        IAiProviderFactory aiProviderFactory,
        ISettingsService settingsService,
        IToolExecutor toolExecutor,
        IActiveWindowService activeWindowService,
        IAudioCaptureService audioCaptureService,
        VoiceProviderFactory voiceProviderFactory,
        IMemoryService memoryService,
        IRequestClassifier requestClassifier,
        IPluginService pluginService,
        INotificationService notificationService,
        ICredentialService? credentialService = null)
    {
        _aiProviderFactory = aiProviderFactory;
        _settingsService = settingsService;
        _toolExecutor = toolExecutor;
        _activeWindowService = activeWindowService;
        _audioCaptureService = audioCaptureService;
        _voiceProviderFactory = voiceProviderFactory;
        _memoryService = memoryService;
        _requestClassifier = requestClassifier;
        _pluginService = pluginService;
        _notificationService = notificationService;
        _credentialService = credentialService;

        // Keeps the notification badge in step: the count is copied and HasNotifications turns
        // true once the service reports at least one unread item.
        notificationService.HistoryChanged += (_, _) =>
        {
            NotificationCount = notificationService.UnreadCount;
            HasNotifications = notificationService.UnreadCount > 0;
        };

        // The first tab is written to the backing field, not the property, so
        // OnActiveConversationChanged does not run while the constructor is still setting up.
        var firstConversation = new Conversation();
        Conversations.Add(firstConversation);
        _activeConversation = firstConversation;

        // Subscribe to audio level changes
        _audioCaptureService.AudioLevelChanged += (_, level) => AudioLevel = level;

        // Initialize UI mode from settings
        _currentUiMode = _settingsService.Current.PreferredUiMode;

        // Initialize voice state
        _isVoiceEnabled = _settingsService.Current.EnableVoiceInput;

        // Fills VoiceTooltipText from the hotkey currently in settings.
        RefreshVoiceTooltip();
    }

    /// <summary>
    /// Call after font settings change, because ChatFontFamily and ChatFontSize read settings but
    /// raise no notifications of their own.
    /// </summary>
    public void RefreshFontSettings()
    {
        OnPropertyChanged(nameof(ChatFontFamily));
        OnPropertyChanged(nameof(ChatFontSize));
    }

    /// <summary>
    /// Prepares the overlay for being shown again: it cancels the active conversation's request,
    /// clears the input and the recording and speaking flags, stops the recording timer, resyncs
    /// the active tab, reloads the voice setting and restarts the placeholder animation. Only the
    /// active conversation's request is cancelled; other tabs keep running.
    /// </summary>
    public void Reset()
    {
        ActiveConversation.Cts?.Cancel();
        InputText = string.Empty;
        IsRecording = false;
        AudioLevel = 0;
        StopSpeakingNow();
        _recordingTimer?.Stop();
        _recordingTimer = null;

        // Brings the bindable properties back in line with the active conversation after the
        // cancellation above.
        SyncStateToUi(ActiveConversation);

        // Refresh voice state
        IsVoiceEnabled = _settingsService.Current.EnableVoiceInput;
        RefreshVoiceTooltip();

        StartPlaceholderAnimation();
    }

    /// <summary>
    /// Types the localized placeholder out one character every 50 ms, so a 20-character placeholder
    /// is fully shown after about one second (20 × 50 ms), after which the tick stops its own
    /// timer. Any earlier animation is stopped first so two timers never write PlaceholderText at
    /// once.
    /// </summary>
    public void StartPlaceholderAnimation()
    {
        StopPlaceholderAnimation();
        _placeholderFullText = Loc.Get("S.Overlay.InputPlaceholder");
        _placeholderCharIndex = 0;
        PlaceholderText = string.Empty;

        _placeholderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _placeholderTimer.Tick += (_, _) =>
        {
            if (_placeholderCharIndex < _placeholderFullText.Length)
            {
                _placeholderCharIndex++;
                // The range takes the first _placeholderCharIndex characters: with index 3 and
                // text "Ask me", this shows "Ask".
                PlaceholderText = _placeholderFullText[.._placeholderCharIndex];
            }
            else
            {
                _placeholderTimer?.Stop();
            }
        };
        _placeholderTimer.Start();
    }

    /// <summary>
    /// Stops the animation and leaves PlaceholderText as far as it got.
    /// </summary>
    public void StopPlaceholderAnimation()
    {
        _placeholderTimer?.Stop();
        _placeholderTimer = null;
    }

    /// <summary>
    /// Clears only the visible bubbles; the conversation's History, its ContextSummary and its
    /// saved file are untouched, so the model still receives the earlier messages on the next
    /// submit.
    /// </summary>
    [RelayCommand]
    private void ClearChatHistory()
    {
        ActiveConversation.Bubbles.Clear();
    }

    [RelayCommand]
    private void SwitchMode()
    {
        // Any mode other than "panel" switches to "panel". The settings save is started without
        // awaiting, and the callback runs right after with the new mode.
        var newMode = CurrentUiMode == "panel" ? "window" : "panel";
        CurrentUiMode = newMode;
        _settingsService.Current.PreferredUiMode = newMode;
        _settingsService.SaveAsync();
        SwitchModeCallback?.Invoke(newMode);
    }

    public Action? ShowNotificationsCallback { get; set; }

    [RelayCommand]
    private void ShowNotifications()
    {
        ShowNotificationsCallback?.Invoke();
    }

    /// <summary>
    /// Turns dropped files into text that is attached to the next submit. Each readable file
    /// becomes "[File: name]" followed by its content in a fenced block; the blocks are joined with
    /// blank lines into PendingFileContext, and an attachment bubble is added for each file.
    /// Missing files are skipped, and oversized, binary or unreadable files produce error messages.
    /// </summary>
    public async Task HandleDroppedFilesAsync(string[] filePaths)
    {
        var settings = _settingsService.Current;
        var maxSizeBytes = settings.MaxFileSizeBytes;
        // Integer division, so the limit shown to the user rounds down: 10,485,760 bytes shows as
        // 10 MB, and 5,000,000 bytes shows as 4.
        var maxSizeMb = maxSizeBytes / (1024 * 1024);

        var results = new List<string>();
        var fileNames = new List<string>();
        var errors = new List<string>();

        foreach (var filePath in filePaths)
        {
            try
            {
                // Paths that no longer exist are skipped without any error message.
                if (!File.Exists(filePath)) continue;

                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length > maxSizeBytes)
                {
                    errors.Add(Loc.Get("S.Chat.FileTooLarge", maxSizeMb));
                    continue;
                }

                var ext = fileInfo.Extension;
                // Files with an unlisted extension are still accepted if they contain no zero
                // byte, which this code takes as a sign of binary content; the same bytes are then
                // decoded as UTF-8.
                if (!TextFileExtensions.Contains(ext))
                {
                    var bytes = await File.ReadAllBytesAsync(filePath);
                    if (Array.Exists(bytes, b => b == 0))
                    {
                        errors.Add(Loc.Get("S.Chat.FileNotText", fileInfo.Name));
                        continue;
                    }
                    var content = System.Text.Encoding.UTF8.GetString(bytes);
                    results.Add($"[File: {fileInfo.Name}]\n```\n{content}\n```");
                    fileNames.Add(fileInfo.Name);
                    continue;
                }

                var text = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8);
                results.Add($"[File: {fileInfo.Name}]\n```\n{text}\n```");
                fileNames.Add(fileInfo.Name);
            }
            catch (Exception ex)
            {
                errors.Add(Loc.Get("S.Chat.FileReadError", ex.Message));
            }
        }

        // When every file failed, the error goes straight to the view model, not to the
        // conversation, and the pending context is left as it was. If every path was missing, both
        // lists are empty, so the code falls through and sets PendingFileContext to an empty
        // string, which SubmitAsync treats as having no attachment.
        if (errors.Count > 0 && results.Count == 0)
        {
            ErrorMessage = string.Join("\n", errors);
            HasError = true;
            return;
        }

        var conv = ActiveConversation;
        // Assignment, not append: a second drop before submitting replaces the files from the
        // first drop.
        conv.PendingFileContext = string.Join("\n\n", results);

        foreach (var fileName in fileNames)
        {
            conv.Bubbles.Add(new ChatBubble
            {
                Role = "user",
                Content = Loc.Get("S.Chat.FileAttached", fileName),
                Timestamp = DateTime.Now,
                IsFileAttachment = true,
                FileName = fileName
            });
        }

        // When only some files failed, each failure shows as a system bubble after the attachment
        // bubbles.
        if (errors.Count > 0)
        {
            foreach (var error in errors)
            {
                conv.Bubbles.Add(new ChatBubble
                {
                    Role = "system",
                    Content = error,
                    Timestamp = DateTime.Now
                });
            }
        }
    }

    /// <summary>
    /// Sends the input to the provider. It records the user turn, optionally classifies the
    /// request, then either runs one direct tool or streams a model reply with tool calls, and
    /// finally stores the assistant turn and saves the conversation. On failure it takes the user
    /// message back out of History. The finally block always clears the busy flags and disposes the
    /// cancellation source.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (string.IsNullOrWhiteSpace(InputText)) return;
        var conv = ActiveConversation;
        // Only one request per conversation at a time; the busy flags are per conversation, so
        // another tab can submit while this one is still streaming.
        if (conv.IsLoading || conv.IsExecutingTool) return;

        // With no configured provider, the error is set directly on the view model and the input
        // text is kept.
        var provider = _aiProviderFactory.GetProvider();
        if (provider == null)
        {
            ErrorMessage = Loc.Get("S.Error.NoApiKey");
            HasError = true;
            return;
        }

        var userMessage = InputText;
        InputText = string.Empty;
        // Input is cleared and the tab is marked loading before the first await, which turns on
        // the busy guard above for any further submit.
        SetConv(conv, c => { c.IsLoading = true; c.HasError = false; c.HasSuggestions = false; c.Suggestions.Clear(); });

        // Attached file text is put in front of the typed message and then cleared, so it goes
        // with this one message only. The combined text is what enters History, the bubble and the
        // title.
        var pendingFile = conv.PendingFileContext;
        if (!string.IsNullOrEmpty(pendingFile))
        {
            userMessage = pendingFile + "\n\n" + userMessage;
            conv.PendingFileContext = null;
        }

        // Only an entry that differs from the newest is added, so sending the same text twice in a
        // row keeps one entry. A 21st entry pushes out the oldest, and browsing restarts from the
        // newest.
        if (_inputHistory.Count == 0 || _inputHistory[^1] != userMessage)
        {
            _inputHistory.Add(userMessage);
            if (_inputHistory.Count > MaxInputHistory)
                _inputHistory.RemoveAt(0);
        }
        _inputHistoryIndex = -1;

        // The user turn is appended as the last History entry; the failure handlers below call
        // RemoveAt on the last index to undo it.
        conv.History.Add(new ChatMessage("user", userMessage));
        conv.UserMessageCount++;
        conv.Bubbles.Add(new ChatBubble
        {
            Role = "user",
            Content = userMessage,
            Timestamp = DateTime.Now
        });

        // The first user message names the tab. A 45-character message becomes its first 30
        // characters plus "...", with line breaks turned into spaces. The text may include
        // attached file content.
        if (conv.UserMessageCount == 1)
        {
            var title = userMessage.Length > 30
                ? userMessage[..30] + "..."
                : userMessage;
            conv.Title = title.ReplaceLineEndings(" ");
        }

        // Shared by the flush timer, the token callback, the tool wrapper and the catch handlers.
        // bubbleAdded tells whether streamingBubble is in Bubbles right now, which decides whether
        // it must be added or removed.
        ChatBubble? streamingBubble = null;
        DispatcherTimer? streamTimer = null;
        var tokenBuffer = new StringBuilder();
        var bufferLock = new object();
        bool bubbleAdded = false;

        try
        {
            // A new source for each request is stored on the conversation so StopCurrentRequest
            // and Reset can cancel it; the catch filters below use its state to tell a user stop
            // from other cancellations.
            conv.Cts = new CancellationTokenSource();
            var cts = conv.Cts;

            // Check if we need to compact the context
            var maxMessages = _settingsService.Current.MaxContextMessages;

            // Compacts before sending once History holds more messages than MaxContextMessages;
            // see CompactHistoryAsync for how many are kept.
            if (conv.History.Count > maxMessages)
            {
                await CompactHistoryAsync(provider, conv, maxMessages, cts.Token);
            }

            var settings = _settingsService.Current;

            // Sends each non-empty output line from a delegated CLI agent to this conversation's
            // tool status text, with line endings trimmed.
            System.Action<string>? onCliLine = null;
            onCliLine = line =>
            {
                var trimmed = line.TrimEnd('\r', '\n');
                if (!string.IsNullOrEmpty(trimmed))
                {
                    SetConv(conv, c => c.ToolStatusText = trimmed);
                }
            };

            string fullResponse;

            // Classify request for targeted tool selection
            var classification = ClassificationResult.Default;
            // Classification is optional. Failures in plugin discovery or in the classifier are
            // swallowed, and ClassificationResult.Default is used instead. The classifier gets the
            // message, the installed plugins, the history and the active process name.
            if (settings.EnableRequestCategorization)
            {
                IReadOnlyList<PluginInfo>? classifyPlugins = null;
                if (settings.EnablePlugins)
                {
                    try { classifyPlugins = await _pluginService.DiscoverPluginsAsync(); }
                    catch { }
                }
                try
                {
                    classification = await _requestClassifier.ClassifyAsync(
                        userMessage, settings, classifyPlugins, cts.Token, conv.History, CurrentWindowContext?.ProcessName);
                }
                catch { }
            }

            // JIT: inject Office tools if a supported Office app is currently active
            if (settings.EnableOfficeIntegration && settings.EnableActiveWindowContext)
            {
                // The Office group is added when the active window is one of the listed Office
                // processes. Otherwise the code tries a just-in-time capture, and a non-null
                // capture also replaces CurrentWindowContext so that the message context describes
                // it.
                var hasOfficeTools = CurrentWindowContext?.ProcessName is "WINWORD" or "EXCEL" or "POWERPNT" or "OUTLOOK";
                if (!hasOfficeTools && _activeWindowService != null)
                {
                    var jitCtx = _activeWindowService.TryCaptureOfficeContext();
                    if (jitCtx != null)
                    {
                        CurrentWindowContext = jitCtx;
                        hasOfficeTools = true;
                    }
                }
                if (hasOfficeTools)
                {
                    // A with-expression copies the result and ORs the Office flag into its groups,
                    // keeping every other field.
                    classification = classification with
                    {
                        RelevantGroups = classification.RelevantGroups | ToolGroup.Office
                    };
                }
            }

            // Direct tool execution — skip second AI call entirely
            if (classification.DirectAction != null)
            {
                // A direct action runs one tool with no model call. "plugin_create" is sent to the
                // delegating tool when CLI agents are enabled. The tool's output becomes the
                // assistant reply: an error gets an "Error: " prefix, and an empty successful
                // result becomes "Done.".
                var directAction = classification.DirectAction;
                string toolName = directAction.Tool == "plugin_create" && settings.EnableCliAgents
                    ? "plugin_delegate_create"
                    : directAction.Tool;
                var toolCall = new ToolCall("direct", toolName, directAction.ArgumentsJson);

                var directToolName = toolName;
                SetConv(conv, c =>
                {
                    c.IsLoading = false;
                    c.IsExecutingTool = true;
                    c.ToolStatusText = directToolName == "plugin_delegate_create"
                        ? Loc.Get("S.Tool.PluginDelegate")
                        : Loc.Get("S.Tool.Plugin");
                });

                try
                {
                    if (toolName == "plugin_delegate_create")
                    {
                        // The CLI output hook is set only for delegated plugin creation and is
                        // cleared in the finally block, so later tools do not report through it.
                        _toolExecutor.OnCliAgentOutput = onCliLine;
                        conv.Bubbles.Add(new ChatBubble
                        {
                            Role = "assistant",
                            Content = Loc.Get("S.Tool.PluginCreationInfo"),
                            Timestamp = DateTime.Now
                        });
                    }
                    var directResult = await _toolExecutor.ExecuteAsync(toolCall, cts.Token);
                    var resultText = directResult.IsError ? "Error: " + directResult.Content : (string.IsNullOrEmpty(directResult.Content) ? "Done." : directResult.Content);
                    conv.History.Add(new ChatMessage("assistant", resultText));
                    conv.Bubbles.Add(new ChatBubble
                    {
                        Role = "assistant",
                        Content = resultText,
                        Timestamp = DateTime.Now
                    });
                    SetConv(conv, c => { c.ResponseText = resultText; c.HasResponse = true; });
                }
                finally
                {
                    _toolExecutor.OnCliAgentOutput = null;
                    SetConv(conv, c => { c.IsExecutingTool = false; c.ToolStatusText = null; });
                }

                // Saving is started without awaiting. The return skips the streaming path, but the
                // outer finally still runs to clear the flags and dispose the cancellation source.
                conv.LastMessageAt = DateTime.UtcNow;
                _ = SaveConversationAsync(conv);
                return;
            }

            // Normal path: stream the response, executing tool calls until none remain
            var messages = await BuildMessagesWithContextAsync(conv, classification);

            // Delayed streaming bubble - only created when first token arrives
            streamingBubble = new ChatBubble
            {
                Role = "assistant",
                Content = string.Empty,
                Timestamp = DateTime.Now
            };
            // The streaming bubble above is created now but added only on the first flush that has
            // text, so a reply that begins with tool calls leaves no empty bubble. Every 80 ms the
            // tick takes the buffered text under the lock and applies it outside the lock; the
            // first non-empty flush adds the bubble and switches from loading to showing a
            // response.
            streamTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            streamTimer.Tick += (_, _) =>
            {
                string? pending = null;
                lock (bufferLock)
                {
                    if (tokenBuffer.Length > 0)
                    {
                        pending = tokenBuffer.ToString();
                        tokenBuffer.Clear();
                    }
                }
                if (pending != null)
                {
                    if (!bubbleAdded)
                    {
                        conv.Bubbles.Add(streamingBubble!);
                        SetConv(conv, c => { c.IsLoading = false; c.HasResponse = true; c.ResponseText = string.Empty; });
                        bubbleAdded = true;
                    }
                    streamingBubble!.Content += pending;
                    SetConv(conv, c => c.ResponseText = c.ResponseText + pending);
                }
            };

            // The provider's token callback only appends to the buffer under the lock; all bubble
            // and status changes happen in the timer tick.
            System.Action<string> onToken = token =>
            {
                lock (bufferLock)
                {
                    tokenBuffer.Append(token);
                }
            };

            streamTimer.Start();

            // A mutable copy, because ExecuteToolWithUi adds newly installed plugin tools to this
            // same list object, which is also the one passed to the provider.
            var tools = new List<ToolDefinition>(ToolDefinitions.GetFiltered(settings, classification.RelevantGroups, settings.EnablePlugins ? _pluginService : null, classification));

            // Called by the provider for each tool call. If text had already been streamed, that
            // bubble is taken out and emptied, so the text that follows the tool shows in the same
            // bubble, re-added from empty on the next flush. Status shows a per-tool label while
            // it runs.
            async Task<ToolResult> ExecuteToolWithUi(ToolCall toolCall, CancellationToken ct)
            {
                if (bubbleAdded)
                {
                    conv.Bubbles.Remove(streamingBubble!);
                    streamingBubble!.Content = string.Empty;
                    SetConv(conv, c => c.ResponseText = string.Empty);
                    bubbleAdded = false;
                }

                SetConv(conv, c =>
                {
                    c.IsExecutingTool = true;
                    c.ToolStatusText = GetToolStatusText(toolCall.Name);
                });

                try
                {
                    // The CLI output hook is set for the two delegating tools and cleared for
                    // every other tool, since the executor is shared and could still hold it from
                    // an earlier call.
                    if (toolCall.Name == "cli_delegate_task" || toolCall.Name == "plugin_delegate_create")
                        _toolExecutor.OnCliAgentOutput = onCliLine;
                    else
                        _toolExecutor.OnCliAgentOutput = null;

                    if (toolCall.Name == "plugin_delegate_create")
                    {
                        conv.Bubbles.Add(new ChatBubble
                        {
                            Role = "assistant",
                            Content = Loc.Get("S.Tool.PluginCreationInfo"),
                            Timestamp = DateTime.Now
                        });
                    }
                    var result = await _toolExecutor.ExecuteAsync(toolCall, ct);

                    // Dynamic tool registration: after plugin_repo_install, inject new plugin's tools into mid-conversation tools list
                    if (toolCall.Name == "plugin_repo_install" && !result.IsError && settings.EnablePlugins)
                    {
                        foreach (var t in _pluginService.GetAllPluginToolDefinitions())
                        {
                            // Avoid duplicates (plugin might already have installed before)
                            if (!tools.Any(existing => existing.Name == t.Name))
                                tools.Add(t);
                        }
                    }

                    return result;
                }
                finally
                {
                    _toolExecutor.OnCliAgentOutput = null;
                    SetConv(conv, c => { c.IsExecutingTool = false; c.ToolStatusText = null; });
                }
            }

            // The provider streams text through onToken, calls ExecuteToolWithUi for each tool
            // call, and returns the complete final text.
            fullResponse = await provider.SendMessageWithToolsStreamingAsync(
                messages, tools, ExecuteToolWithUi, onToken, cts.Token);

            // The timer is stopped before the final flush so no tick runs between it and the
            // finishing steps, and nothing still buffered is lost.
            streamTimer.Stop();

            // Flush remaining
            lock (bufferLock)
            {
                if (tokenBuffer.Length > 0)
                {
                    if (!bubbleAdded)
                    {
                        conv.Bubbles.Add(streamingBubble);
                        bubbleAdded = true;
                    }
                    streamingBubble.Content += tokenBuffer.ToString();
                    tokenBuffer.Clear();
                }
            }

            // The suggestion block is stripped from the final text, and the bubble content is
            // replaced with the clean text, which also drops the raw block that was streamed. If
            // nothing was ever shown, a new bubble is added.
            var (cleanText, suggestions) = ParseSuggestions(fullResponse);

            if (bubbleAdded)
                streamingBubble.Content = cleanText;
            else
                conv.Bubbles.Add(new ChatBubble { Role = "assistant", Content = cleanText, Timestamp = DateTime.Now });

            // History gets the clean text, so the suggestion block is not sent back to the model
            // on later turns.
            conv.History.Add(new ChatMessage("assistant", cleanText));
            SetConv(conv, c => { c.ResponseText = cleanText; c.HasResponse = true; });
            // The conversation's list is filled first, and then HasSuggestions is set through
            // SetConv, whose sync copies the list into the visible Suggestions when this tab is
            // active.
            if (suggestions != null)
            {
                conv.Suggestions.Clear();
                foreach (var s in suggestions)
                    conv.Suggestions.Add(s);
                SetConv(conv, c => c.HasSuggestions = true);
            }

            conv.LastMessageAt = DateTime.UtcNow;
            _ = SaveConversationAsync(conv);

            var currentSettings = _settingsService.Current;
            // Counts only replies that finish on this path; direct actions and token-limit retries
            // do not add to it. At counts 20, 40, 60 and so on, with long-term memory enabled,
            // extraction starts in the background.
            _globalMessageCount++;
            if (_globalMessageCount % 20 == 0 && currentSettings.EnableLongTermMemory)
            {
                _ = ExtractMemoryInBackgroundAsync(provider, conv);
            }

            // Speech starts without awaiting, and a TtsProvider of "none" turns it off even when
            // voice output is enabled.
            if (currentSettings.EnableVoiceOutput && currentSettings.TtsProvider != "none")
            {
                _ = SpeakResponseAsync(cleanText);
            }
        }
        catch (OperationCanceledException) when (conv.Cts?.IsCancellationRequested != true)
        {
            // This branch handles cancellation that did not come from this request's own source
            // (for example, a timeout elsewhere) and reports it as a timeout. The user message
            // leaves History and any partial reply bubble is removed, but the user's bubble stays
            // visible.
            conv.History.RemoveAt(conv.History.Count - 1);
            if (bubbleAdded && streamingBubble != null)
                conv.Bubbles.Remove(streamingBubble);
            SetConv(conv, c => { c.ErrorMessage = Loc.Get("S.Error.Timeout"); c.HasError = true; });
        }
        catch (OperationCanceledException)
        {
            // A user stop through the cancellation source: the same undo as above, with no error
            // shown.
            conv.History.RemoveAt(conv.History.Count - 1);
            if (bubbleAdded && streamingBubble != null)
                conv.Bubbles.Remove(streamingBubble);
        }
        catch (Exception ex) when (IsTokenLimitError(ex))
        {
            // A token-limit error: the partial bubble and the first timer are dropped, history is
            // compacted, and the request is tried once more with default classification. The retry
            // and its compaction use CancellationToken.None, so Stop cannot cancel them.
            if (bubbleAdded && streamingBubble != null)
            {
                conv.Bubbles.Remove(streamingBubble);
                bubbleAdded = false;
            }
            streamTimer?.Stop();

            // Compact and retry once
            try
            {
                await CompactHistoryAsync(provider, conv, _settingsService.Current.MaxContextMessages, CancellationToken.None);

                streamingBubble = new ChatBubble
                {
                    Role = "assistant",
                    Content = string.Empty,
                    Timestamp = DateTime.Now
                };
                // Drops tokens left over from the failed attempt so they do not appear at the
                // start of the retry bubble.
                tokenBuffer.Clear();

                // Unlike the first attempt, the bubble is added as soon as the first token
                // arrives, queued to the UI thread under the buffer lock without waiting for it,
                // since the flush timer takes the same lock on that thread. bubbleAdded is set
                // before the dispatch so that only one add is ever queued.
                var retryOnToken = new System.Action<string>(token =>
                {
                    lock (bufferLock)
                    {
                        tokenBuffer.Append(token);
                        if (!bubbleAdded)
                        {
                            bubbleAdded = true;
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(() => conv.Bubbles.Add(streamingBubble));
                        }
                    }
                });

                // Unlike the first timer, this one sets ResponseText to the whole bubble content
                // and leaves IsLoading alone; the finally block clears IsLoading.
                streamTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                streamTimer.Tick += (_, _) =>
                {
                    string? pending = null;
                    lock (bufferLock)
                    {
                        if (tokenBuffer.Length > 0)
                        {
                            pending = tokenBuffer.ToString();
                            tokenBuffer.Clear();
                        }
                    }
                    if (pending != null)
                    {
                        streamingBubble.Content += pending;
                        SetConv(conv, c => c.ResponseText = streamingBubble.Content);
                    }
                };
                streamTimer.Start();

                // The retry skips the classifier and passes no classification to GetFiltered. Tool
                // calls go straight to the executor, with no status text, CLI output hook or
                // bubble handling.
                var classification = ClassificationResult.Default;
                var retryMessages = await BuildMessagesWithContextAsync(conv, classification);
                var retrySettings = _settingsService.Current;
                var retryTools = ToolDefinitions.GetFiltered(retrySettings, classification.RelevantGroups, retrySettings.EnablePlugins ? _pluginService : null);
                var retryResponse = await provider.SendMessageWithToolsStreamingAsync(
                    retryMessages, retryTools,
                    async (toolCall, ct) => await _toolExecutor.ExecuteAsync(toolCall, ct),
                    retryOnToken, CancellationToken.None);

                streamTimer.Stop();

                // The same final flush as the first attempt, so text that arrived after the last
                // tick is kept.
                lock (bufferLock)
                {
                    if (tokenBuffer.Length > 0)
                    {
                        if (!bubbleAdded)
                        {
                            conv.Bubbles.Add(streamingBubble);
                            bubbleAdded = true;
                        }
                        streamingBubble.Content += tokenBuffer.ToString();
                        tokenBuffer.Clear();
                    }
                }

                // Finishes like the main path, but does not count toward memory extraction and
                // does not speak the reply.
                var (cleanText, suggestions) = ParseSuggestions(retryResponse);

                if (bubbleAdded)
                    streamingBubble.Content = cleanText;
                else
                    conv.Bubbles.Add(new ChatBubble { Role = "assistant", Content = cleanText, Timestamp = DateTime.Now });

                conv.History.Add(new ChatMessage("assistant", cleanText));
                SetConv(conv, c => { c.ResponseText = cleanText; c.HasResponse = true; });
                if (suggestions != null)
                {
                    conv.Suggestions.Clear();
                    foreach (var s in suggestions)
                        conv.Suggestions.Add(s);
                    SetConv(conv, c => c.HasSuggestions = true);
                }

                conv.LastMessageAt = DateTime.UtcNow;
                _ = SaveConversationAsync(conv);
            }
            catch (Exception retryEx)
            {
                // If the retry fails too, the last History entry and the retry bubble are removed,
                // and the retry's own exception message is shown.
                conv.History.RemoveAt(conv.History.Count - 1);
                if (bubbleAdded && streamingBubble != null)
                    conv.Bubbles.Remove(streamingBubble);
                SetConv(conv, c => { c.ErrorMessage = retryEx.Message; c.HasError = true; });
            }
        }
        catch (Exception ex)
        {
            // Any other failure: the user turn leaves History, the partial bubble is removed, and
            // the raw exception message is shown on the conversation.
            conv.History.RemoveAt(conv.History.Count - 1);
            if (bubbleAdded && streamingBubble != null)
                conv.Bubbles.Remove(streamingBubble);
            SetConv(conv, c => { c.ErrorMessage = ex.Message; c.HasError = true; });
        }
        finally
        {
            // Runs after every path, including the direct-action return: it stops whichever timer
            // is current (the retry's if it replaced the first), clears the busy flags, and
            // disposes and nulls the cancellation source so a later Stop finds nothing to cancel.
            streamTimer?.Stop();
            SetConv(conv, c => { c.IsLoading = false; c.IsExecutingTool = false; c.ToolStatusText = null; });
            conv.Cts?.Dispose();
            conv.Cts = null;
        }
    }

    /// <summary>
    /// Keeps the newest maxMessages / 2 messages and folds the older ones, together with any
    /// earlier summary, into ContextSummary through a plain non-streaming call. Example: 45
    /// messages with a limit of 40 gives cutCount 25, which summarizes 25 and keeps 20. With 15
    /// messages and a limit of 40, cutCount is negative and nothing happens.
    /// </summary>
    private async Task CompactHistoryAsync(IAiProvider provider, Conversation conv, int maxMessages, CancellationToken ct)
    {
        var cutCount = conv.History.Count - (maxMessages / 2);
        if (cutCount <= 0) return;

        var toCompact = conv.History.Take(cutCount).ToList();

        var compactMessages = new List<ChatMessage>();

        // With an existing summary the prompt includes it, so the new summary also covers messages
        // compacted earlier.
        if (conv.ContextSummary != null)
        {
            compactMessages.Add(new ChatMessage("user", Loc.Get("S.Compact.WithSummary", conv.ContextSummary)));
        }
        else
        {
            compactMessages.Add(new ChatMessage("user", Loc.Get("S.Compact.Initial")));
        }
        // Every compacted message is sent in the "user" role, with its original role kept as a
        // "[role]: " prefix in the text.
        foreach (var msg in toCompact)
        {
            compactMessages.Add(new ChatMessage("user", $"[{msg.Role}]: {msg.Content}"));
        }

        try
        {
            // On failure the earlier summary stays as it was, but the old messages are still
            // removed below, so their content is kept only if an earlier summary already covered
            // it.
            conv.ContextSummary = await provider.SendMessageAsync(compactMessages, ct);
        }
        catch
        {
            // If summary fails, just remove old messages
        }

        conv.History.RemoveRange(0, cutCount);
    }

    /// <summary>
    /// Matches the exception message, ignoring case, against several phrasings that providers use
    /// for an oversized request. Any exception whose message contains one of them sends SubmitAsync
    /// into its compact-and-retry branch.
    /// </summary>
    private static bool IsTokenLimitError(Exception ex)
    {
        var msg = ex.Message;
        return msg.Contains("context_length_exceeded", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("maximum context length", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("max_tokens", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("token limit", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("too many tokens", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("content_too_large", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("request too large", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts extraction on the thread pool and returns an already completed task at once, so
    /// callers that discard the result never see whether it ran. The conversation's History list
    /// itself is passed, and any exception is swallowed.
    /// </summary>
    private Task ExtractMemoryInBackgroundAsync(IAiProvider provider, Conversation conv)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _memoryService.ExtractMemoryFromConversationAsync(conv.History, provider, CancellationToken.None);
            }
            catch (Exception)
            {
                // Silently fail - memory extraction is best-effort
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the request in a fixed order: instructions, long-term memory, active window, earlier
    /// summary, then the full History. Each context block is a user message followed by a canned
    /// assistant acknowledgement, so roles alternate before the real turns begin.
    /// </summary>
    private async Task<List<ChatMessage>> BuildMessagesWithContextAsync(Conversation conv, ClassificationResult? classification = null)
    {
        classification ??= ClassificationResult.Default;
        var messages = new List<ChatMessage>();
        var settings = _settingsService.Current;

        // Plugin discovery and credential listing run only with plugins enabled, and their
        // failures are swallowed so that the prompt is still built without them.
        IReadOnlyList<PluginInfo>? pluginInfos = null;
        if (settings.EnablePlugins)
        {
            try
            {
                pluginInfos = await _pluginService.DiscoverPluginsAsync();
            }
            catch { }
        }

        IReadOnlyList<Credential>? availableCredentials = null;
        if (settings.EnablePlugins)
        {
            try
            {
                availableCredentials = _credentialService?.GetAll();
            }
            catch { }
        }

        var systemPrompt = BuildSystemPrompt(settings, classification, pluginInfos, availableCredentials);
        if (systemPrompt != null)
        {
            messages.Add(new ChatMessage("user", systemPrompt));
            messages.Add(new ChatMessage("assistant", Loc.Get("S.Ack.SystemPrompt")));
        }

        // Memory and window context are left out for requests classified as plugin management
        // only.
        if (settings.EnableLongTermMemory && !classification.IsPluginManagementOnly)
        {
            var memoryContext = await _memoryService.GetMemoryContextForPrompt();
            if (memoryContext != null)
            {
                messages.Add(new ChatMessage("user", memoryContext));
                messages.Add(new ChatMessage("assistant", Loc.Get("S.Ack.MemoryContext")));
            }
        }

        if (CurrentWindowContext != null && settings.EnableActiveWindowContext && !classification.IsPluginManagementOnly)
        {
            var ctx = CurrentWindowContext;
            var sb = new StringBuilder();
            sb.AppendLine(Loc.Get("S.Context.ActiveApp"));
            sb.AppendLine(Loc.Get("S.Context.Type", ctx.AppCategory, ctx.ProcessName));
            sb.AppendLine(Loc.Get("S.Context.Window", ctx.WindowTitle));

            // Clipboard text and UI automation text are added as they are, each under its
            // localized heading.
            if (!string.IsNullOrEmpty(ctx.ClipboardText))
            {
                sb.AppendLine(Loc.Get("S.Context.Clipboard"));
                sb.AppendLine(ctx.ClipboardText);
            }

            // When no window text was captured from the three document editors, a note points the
            // model to the Office reading tools instead.
            if (!string.IsNullOrEmpty(ctx.UiAutomationText))
            {
                sb.AppendLine(Loc.Get("S.Context.WindowContent"));
                sb.AppendLine(ctx.UiAutomationText);
            }
            else if (ctx.ProcessName is "WINWORD" or "EXCEL" or "POWERPNT")
            {
                sb.AppendLine("Note: Document content is not available via UI automation. Use the corresponding Office tool (word_read_document, excel_read_cells, ppt_read_slides) to read the actual content.");
            }

            sb.AppendLine(Loc.Get("S.Context.End"));

            messages.Add(new ChatMessage("user", sb.ToString()));
            messages.Add(new ChatMessage("assistant", Loc.Get("S.Ack.ActiveWindow")));
        }

        // The summary made by CompactHistoryAsync stands in for the messages that compaction
        // removed.
        if (conv.ContextSummary != null)
        {
            messages.Add(new ChatMessage("user", Loc.Get("S.Context.PreviousConversation", conv.ContextSummary)));
            messages.Add(new ChatMessage("assistant", Loc.Get("S.Ack.PreviousConversation")));
        }

        messages.AddRange(conv.History);
        return messages;
    }

    /// <summary>
    /// Builds the instruction text between fixed start and end markers. Most sections need both a
    /// tool group from the classification and the matching setting. A plugin-management-only
    /// request gets just the intro, the plugin sections, the credential lines and the suggestion
    /// instruction.
    /// </summary>
    private static string? BuildSystemPrompt(AppSettings settings, ClassificationResult? classification = null, IReadOnlyList<PluginInfo>? plugins = null, IReadOnlyList<Credential>? credentials = null)
    {
        classification ??= ClassificationResult.Default;
        var groups = classification.RelevantGroups;

        var sb = new StringBuilder();
        sb.AppendLine("[System instructions]");
        sb.AppendLine(Loc.Get("S.Prompt.SystemIntro", settings.AgentName));

        if (!classification.IsPluginManagementOnly)
        {
            var categoryPrompt = CategoryPrompts.GetCategoryPrompt(classification.Category);
            if (!string.IsNullOrEmpty(categoryPrompt))
            {
                sb.AppendLine(categoryPrompt);
            }
        }

        if (!classification.IsPluginManagementOnly)
        {
            // andHasTools is true for the Core group, for an enabled Office, System or Browser
            // group, or whenever apps integration is on, whatever the groups are.
            var andHasTools = groups.HasFlag(ToolGroup.Core) || (groups.HasFlag(ToolGroup.Office) && settings.EnableOfficeIntegration) ||
                (groups.HasFlag(ToolGroup.System) && settings.EnableSystemManagement) ||
                (groups.HasFlag(ToolGroup.Browser) && settings.EnableBrowserIntegration) ||
                settings.EnableAppsIntegration;

            if (andHasTools)
                sb.AppendLine(Loc.Get("S.Prompt.HasTools"));

            if (groups.HasFlag(ToolGroup.Core))
            {
                sb.AppendLine(Loc.Get("S.Prompt.FileTools"));
                sb.AppendLine(Loc.Get("S.Prompt.FileUseTools"));
            }

            if (groups.HasFlag(ToolGroup.Office) && settings.EnableOfficeIntegration)
            {
                sb.AppendLine(Loc.Get("S.Prompt.ExcelTools"));
                sb.AppendLine(Loc.Get("S.Prompt.WordTools"));
                sb.AppendLine(Loc.Get("S.Prompt.OutlookTools"));
                sb.AppendLine(Loc.Get("S.Prompt.PptTools"));
                sb.AppendLine(Loc.Get("S.Prompt.OfficeUseTools"));
            }

            if (groups.HasFlag(ToolGroup.System) && settings.EnableSystemManagement)
            {
                sb.AppendLine(Loc.Get("S.Prompt.SystemTools"));
                sb.AppendLine(Loc.Get("S.Prompt.SystemUseTools"));
            }

            if (groups.HasFlag(ToolGroup.Browser) && settings.EnableBrowserIntegration)
            {
                sb.AppendLine(Loc.Get("S.Prompt.BrowserTools"));
                sb.AppendLine(Loc.Get("S.Prompt.BrowserUseTools"));
            }

            if (settings.EnableAppsIntegration)
            {
                // Each app line needs both its group and its own enabled setting, and the shared
                // usage line is added only if at least one app line was. Example: Media group with
                // only FfmpegEnabled set adds the Ffmpeg line and the usage line.
                var mediaNeeded = groups.HasFlag(ToolGroup.Media);
                var anyAppTool = false;
                if (mediaNeeded)
                {
                    if (settings.VlcEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.VlcTools"));
                        anyAppTool = true;
                    }
                    if (settings.FfmpegEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.FfmpegTools"));
                        anyAppTool = true;
                    }
                }
                if (groups.HasFlag(ToolGroup.Core) && settings.SevenZipEnabled)
                {
                    sb.AppendLine(Loc.Get("S.Prompt.SevenZipTools"));
                    anyAppTool = true;
                }
                if (groups.HasFlag(ToolGroup.Creative))
                {
                    if (settings.PhotoshopEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.PhotoshopTools"));
                        anyAppTool = true;
                    }
                    if (settings.IllustratorEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.IllustratorTools"));
                        anyAppTool = true;
                    }
                }
                if (groups.HasFlag(ToolGroup.Productivity))
                {
                    if (settings.MicrosoftToDoEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.MicrosoftToDoTools"));
                        anyAppTool = true;
                    }
                    if (settings.TeamsEnabled)
                    {
                        sb.AppendLine(Loc.Get("S.Prompt.TeamsTools"));
                        anyAppTool = true;
                    }
                }
                if (groups.HasFlag(ToolGroup.Developer) && settings.VsCodeEnabled)
                {
                    sb.AppendLine(Loc.Get("S.Prompt.VsCodeTools"));
                    anyAppTool = true;
                }
                if (anyAppTool)
                    sb.AppendLine(Loc.Get("S.Prompt.AppsUseTools"));
            }

            if (settings.EnableNotifications)
            {
                sb.AppendLine(Loc.Get("S.Prompt.NotificationTools"));
            }

            if (settings.EnableScheduler)
            {
                sb.AppendLine(Loc.Get("S.Prompt.SchedulerTools"));
                sb.AppendLine(Loc.Get("S.Prompt.SchedulerUseTools"));
            }

            if (settings.EnableLongTermMemory)
            {
                sb.AppendLine(Loc.Get("S.Prompt.MemoryTools"));
            }

            // The screen and file-picker lines are added for every request that is not plugin
            // management only.
            sb.AppendLine(Loc.Get("S.Prompt.ScreenTool"));
            sb.AppendLine(Loc.Get("S.Prompt.PickFileTools"));
        }

        // The full plugin instructions come only with the Plugins group. With CLI agents enabled,
        // plugin creation is described as delegated; otherwise the SDK documentation and the
        // available runtimes are included. Without the group, an enabled plugin system adds only a
        // short hint.
        if (groups.HasFlag(ToolGroup.Plugins) && settings.EnablePlugins)
        {
            if (settings.EnableCliAgents)
            {
                sb.AppendLine(Loc.Get("S.Prompt.PluginToolsDelegated"));
            }
            else
            {
                sb.AppendLine(Loc.Get("S.Prompt.PluginTools"));
                sb.AppendLine(PluginSdkTemplate.GetSdkDocumentation());
                sb.AppendLine(RuntimeDetector.GetAvailableRuntimesSummary());
            }
        }
        else if (settings.EnablePlugins)
        {
            sb.AppendLine(Loc.Get("S.Prompt.PluginHint"));
        }

        // Lists every discovered plugin with its status, so the model does not rely on plugins
        // named earlier in the conversation.
        if (plugins != null && plugins.Count > 0)
        {
            sb.AppendLine("\nInstalled plugins (this is the current authoritative list — do not reference plugins not listed here, even if mentioned earlier in the conversation):");
            foreach (var p in plugins)
            {
                // A plugin that is not ready shows its LastError; a plugin without a manifest
                // shows "?" as its description and lists no tools.
                var status = p.IsReady ? "ready" : "error: " + p.LastError;
                sb.AppendLine($"  - {p.Name}: {p.Manifest?.GetDescription("en") ?? "?"} [{status}]");
                if (p.Manifest != null)
                {
                    foreach (var t in p.Manifest.Tools)
                    {
                        // Tool names follow plugin_{plugin}_{tool}: a plugin "weather" with a tool
                        // "forecast" is listed as plugin_weather_forecast, with descriptions taken
                        // in English.
                        sb.AppendLine($"    tool: plugin_{p.Name}_{t.Name} — {t.GetDescription("en")}");
                    }
                    if (p.Manifest.Secrets != null && p.Manifest.Secrets.Count > 0)
                    {
                        sb.AppendLine($"    needs credentials: {string.Join(", ", p.Manifest.Secrets)}");
                    }
                }
            }
        }
        else if (settings.EnablePlugins)
        {
            sb.AppendLine("\nNo plugins are currently installed. Do not reference any plugins from earlier in the conversation.");
        }

        // Only each credential's Name, DisplayName and Type are written into the prompt.
        if (credentials != null && credentials.Count > 0)
        {
            sb.AppendLine("\nAvailable credentials (plugins access via secret_get):");
            foreach (var c in credentials)
            {
                sb.AppendLine($"  - {c.Name}: {c.DisplayName} [{c.Type}]");
            }
        }

        if (settings.EnablePlugins)
        {
            sb.AppendLine("\nIMPORTANT — Plugin credential management:");
            sb.AppendLine("Credentials are managed EXCLUSIVELY through the system dialog (shown automatically when a plugin needs them) or Settings → Plugins → Credentials.");
            sb.AppendLine("NEVER ask the user to provide API keys, passwords, tokens, or any credentials directly in the chat conversation.");
            sb.AppendLine("If a plugin reports an authentication or credential error, advise the user to verify or update their credentials in Settings → Plugins → Credentials, or to re-run the command so the credential dialog appears again.");
        }

        // The suggestion instruction always comes last; ParseSuggestions reads the block it asks
        // for.
        sb.AppendLine(Loc.Get("S.Prompt.Suggestions"));

        sb.Append("[End of instructions]");
        return sb.ToString();
    }

    /// <summary>
    /// Separates a trailing suggestion block from a reply. "Here you go.\n&lt;&lt;Yes|No&gt;&gt;"
    /// gives ("Here you go.", ["Yes", "No"]). With no block, or with fewer than 2 or more than 5
    /// parts, the text comes back unchanged with null, so "&lt;&lt;Only one&gt;&gt;" stays visible.
    /// Parts are not trimmed, so "&lt;&lt;a | b&gt;&gt;" gives "a " and " b".
    /// </summary>
    internal static (string CleanText, List<string>? Suggestions) ParseSuggestions(string text)
    {
        var match = SuggestionsRegex.Match(text);
        if (!match.Success)
            return (text, null);

        var raw = match.Groups[1].Value;
        var parts = raw.Split('|');
        if (parts.Length < 2 || parts.Length > 5)
            return (text, null);

        // Everything before the match, with trailing whitespace removed, becomes the displayed and
        // stored text.
        var cleanText = text[..match.Index].TrimEnd();
        return (cleanText, parts.ToList());
    }

    /// <summary>
    /// Adds an empty tab and activates it; the property setter refreshes ChatHistory and the status
    /// fields.
    /// </summary>
    [RelayCommand]
    private void NewConversation()
    {
        var conv = new Conversation();
        Conversations.Add(conv);
        ActiveConversation = conv;
        InputText = string.Empty;
    }

    [RelayCommand]
    private void CloseConversation(Conversation conv)
    {
        // The last open tab cannot be closed, which keeps ActiveConversation pointing at a live
        // conversation.
        if (Conversations.Count <= 1) return;

        var index = Conversations.IndexOf(conv);
        if (conv == ActiveConversation)
        {
            // Activates the tab that takes the removed one's index. If the last tab is closed, the
            // one before it is activated instead. This happens before the removal, so the chat
            // window's tab list, bound two-way, never writes back a null selection.
            ActiveConversation = Conversations[index == Conversations.Count - 1 ? index - 1 : index + 1];
        }
        Conversations.Remove(conv);
    }

    /// <summary>
    /// Walks back through earlier inputs. The first call starts just past the newest entry, and the
    /// index stops at 0. With [a, b, c], successive calls return c, b, a, a.
    /// </summary>
    public string? GetPreviousInput()
    {
        if (_inputHistory.Count == 0) return null;

        if (_inputHistoryIndex < 0)
        {
            _inputHistoryIndex = _inputHistory.Count;
        }

        if (_inputHistoryIndex > 0)
        {
            _inputHistoryIndex--;
        }

        return _inputHistory[_inputHistoryIndex];
    }

    /// <summary>
    /// Walks forward again and returns null when not browsing. Moving past the newest entry returns
    /// null and ends browsing: with [a, b, c] at index 1, calls return c, then null.
    /// </summary>
    public string? GetNextInput()
    {
        if (_inputHistory.Count == 0 || _inputHistoryIndex < 0) return null;

        _inputHistoryIndex++;

        if (_inputHistoryIndex >= _inputHistory.Count)
        {
            _inputHistoryIndex = -1;
            return null;
        }

        return _inputHistory[_inputHistoryIndex];
    }

    /// <summary>
    /// Writes one JSON file per conversation, named by its Id, overwriting any earlier save.
    /// Callers do not await it, and every error is swallowed.
    /// </summary>
    private async Task SaveConversationAsync(Conversation conv)
    {
        try
        {
            Directory.CreateDirectory(Constants.ConversationsFolder);
            var json = JsonSerializer.Serialize(conv.ToData(), JsonOptions);
            await File.WriteAllTextAsync(Path.Combine(Constants.ConversationsFolder, conv.Id + ".json"), json);
        }
        catch { }
    }

    /// <summary>
    /// Collects the app's saved conversations and the messaging bridge's chat files, newest first,
    /// capped at MaxInputHistory (20). A bad file is skipped on its own; if the outer block fails,
    /// whatever was collected so far is returned without sorting or capping.
    /// </summary>
    private async Task<List<ConversationData>> LoadRecentConversationsAsync()
    {
        var result = new List<ConversationData>();
        try
        {
            var folder = Constants.ConversationsFolder;
            if (Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder, "*.json");

                foreach (var file in files)
                {
                    try
                    {
                        var json = await File.ReadAllTextAsync(file);
                        var data = JsonSerializer.Deserialize<ConversationData>(json);
                        if (data != null)
                            result.Add(data);
                    }
                    catch { }
                }
            }

            // Bridge files are read by hand: Provider and ChatId must be present, SavedAt is
            // optional, and Messages is an optional array of objects with Role and Content.
            var bridgeFolder = Constants.MessagingConversationsFolder;
            if (Directory.Exists(bridgeFolder))
            {
                foreach (var file in Directory.GetFiles(bridgeFolder, "*.json"))
                {
                    try
                    {
                        var json = await File.ReadAllTextAsync(file);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;

                        var provider = root.GetProperty("Provider").GetString() ?? "";
                        var chatId = root.GetProperty("ChatId").GetString() ?? "";
                        // A missing SavedAt falls back to the current UTC time, which sorts that
                        // chat as the newest.
                        var savedAt = root.TryGetProperty("SavedAt", out var savedAtEl)
                            ? savedAtEl.GetDateTime() : DateTime.UtcNow;

                        var messagesEl = root.TryGetProperty("Messages", out var msgsEl) ? msgsEl : (JsonElement?)null;
                        var history = new List<ChatMessage>();
                        if (messagesEl != null)
                        {
                            foreach (var m in messagesEl.Value.EnumerateArray())
                            {
                                var role = m.GetProperty("Role").GetString() ?? "user";
                                var content = m.GetProperty("Content").GetString() ?? "";
                                history.Add(new ChatMessage(role, content));
                            }
                        }

                        // A chat with no messages is not listed.
                        if (history.Count == 0) continue;

                        var title = history.FirstOrDefault(m => m.Role == "user")?.Content ?? chatId;
                        if (title.Length > 30) title = title[..30] + "…";

                        // The Id "msg_" + provider + "_" + chatId stays the same across loads, so
                        // OpenConversation finds an already-open tab for it. The title is the
                        // first user message cut to 30 characters plus "…", or the chat Id if
                        // there is no user message.
                        result.Add(new ConversationData
                        {
                            Id = "msg_" + provider + "_" + chatId,
                            Title = title,
                            History = history,
                            CreatedAt = savedAt,
                            LastMessageAt = savedAt,
                            Source = provider
                        });
                    }
                    catch { }
                }
            }

            // Sorted newest first by LastMessageAt, then anything past the 20th entry is removed.
            result.Sort((a, b) => b.LastMessageAt.CompareTo(a.LastMessageAt));
            if (result.Count > MaxInputHistory)
                result.RemoveRange(MaxInputHistory, result.Count - MaxInputHistory);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Closing only hides the panel. Opening reloads the list from disk every time, so
    /// conversations saved since the last open appear.
    /// </summary>
    [RelayCommand]
    private async Task ToggleHistoryAsync()
    {
        if (IsHistoryOpen)
        {
            IsHistoryOpen = false;
            return;
        }

        RecentConversations.Clear();
        var loaded = await LoadRecentConversationsAsync();
        foreach (var c in loaded)
            RecentConversations.Add(c);
        IsHistoryOpen = true;
    }

    /// <summary>
    /// Closes the panel and activates an already-open tab with the same Id; otherwise it rebuilds
    /// the conversation from the saved data and adds it as a new tab.
    /// </summary>
    [RelayCommand]
    private void OpenConversation(ConversationData data)
    {
        IsHistoryOpen = false;
        var existing = Conversations.FirstOrDefault(c => c.Id == data.Id);
        if (existing != null)
        {
            ActiveConversation = existing;
            return;
        }

        var conv = Conversation.FromData(data);
        Conversations.Add(conv);
        ActiveConversation = conv;
    }

    /// <summary>
    /// Switch arms are tried in order, so an exact name has to come before a prefix arm it would
    /// otherwise fall under. "sys_launch_app" and "sys_screenshot" get their own text, while any
    /// other "sys_" name gets the generic system text, and "plugin_delegate_create" is matched
    /// before the "plugin_" prefix.
    /// </summary>
    private static string GetToolStatusText(string toolName)
    {
        return toolName switch
        {
            "read_file" => Loc.Get("S.Tool.Progress.ReadingFile"),
            "write_file" => Loc.Get("S.Tool.Progress.WritingFile"),
            "list_files" => Loc.Get("S.Tool.Progress.ListingFiles"),
            "search_files" => Loc.Get("S.Tool.Progress.SearchingFiles"),
            "get_screen_content" => Loc.Get("S.Tool.ScreenContent"),
            _ when toolName.StartsWith("excel_") => Loc.Get("S.Tool.Progress.Excel"),
            _ when toolName.StartsWith("word_") => Loc.Get("S.Tool.Progress.Word"),
            _ when toolName.StartsWith("outlook_") => Loc.Get("S.Tool.Progress.Outlook"),
            _ when toolName.StartsWith("ppt_") => Loc.Get("S.Tool.Progress.PowerPoint"),
            "sys_launch_app" => Loc.Get("S.Tool.Progress.LaunchingApp"),
            "sys_screenshot" => Loc.Get("S.Tool.Progress.Screenshot"),
            _ when toolName.StartsWith("sys_") => Loc.Get("S.Tool.Progress.SystemAction"),
            "web_navigate" => Loc.Get("S.Tool.Progress.WebNavigating"),
            "web_read_page" => Loc.Get("S.Tool.Progress.WebReading"),
            "web_search" => Loc.Get("S.Tool.Progress.WebSearching"),
            _ when toolName.StartsWith("web_") => Loc.Get("S.Tool.Progress.WebAction"),
            "cli_delegate_task" => Loc.Get("S.Tool.CliAgent"),
            _ when toolName.StartsWith("vlc_") => Loc.Get("S.Tool.Vlc"),
            _ when toolName.StartsWith("zip_") => Loc.Get("S.Tool.SevenZip"),
            _ when toolName.StartsWith("ffmpeg_") => Loc.Get("S.Tool.Ffmpeg"),
            _ when toolName.StartsWith("vscode_") => Loc.Get("S.Tool.VsCode"),
            _ when toolName.StartsWith("photoshop_") => Loc.Get("S.Tool.Photoshop"),
            _ when toolName.StartsWith("illustrator_") => Loc.Get("S.Tool.Illustrator"),
            _ when toolName.StartsWith("todo_") => Loc.Get("S.Tool.MicrosoftToDo"),
            _ when toolName.StartsWith("teams_") => Loc.Get("S.Tool.Teams"),
            "pick_file" or "pick_folder" => Loc.Get("S.Tool.PickFile"),
            _ when toolName.StartsWith("notify_") => Loc.Get("S.Tool.Progress.Notification"),
            _ when toolName.StartsWith("scheduler_") => Loc.Get("S.Tool.Progress.Scheduler"),
            "make_call" or "call_history" => Loc.Get("S.Tool.MakeCall.Status"),
            "plugin_delegate_create" => Loc.Get("S.Tool.PluginDelegate"),
            _ when toolName.StartsWith("plugin_") => Loc.Get("S.Tool.Progress.Plugin"),
            _ when toolName.StartsWith("memory_") => Loc.Get("S.Tool.Progress.Memory"),
            _ => Loc.Get("S.Tool.Progress.Executing")
        };
    }

    /// <summary>
    /// Checks the visible flags, which mirror the active tab, then cancels that tab's source;
    /// SubmitAsync handles the cancellation as a user stop.
    /// </summary>
    [RelayCommand]
    private void StopCurrentRequest()
    {
        if (!IsLoading && !IsExecutingTool) return;
        ActiveConversation.Cts?.Cancel();
    }

    /// <summary>
    /// Clears the offered chips, puts the chosen text in the input and submits it. If the tab is
    /// busy, SubmitAsync returns early and the text stays in the input.
    /// </summary>
    [RelayCommand]
    private async Task SelectSuggestionAsync(string suggestion)
    {
        var conv = ActiveConversation;
        conv.Suggestions.Clear();
        SetConv(conv, c => c.HasSuggestions = false);
        InputText = suggestion;
        await SubmitAsync();
    }

    /// <summary>
    /// One command for both directions: it stops and transcribes while recording, and starts
    /// recording otherwise.
    /// </summary>
    [RelayCommand]
    private async Task ToggleRecordingAsync()
    {
        if (IsRecording)
        {
            await StopRecordingAndTranscribeAsync();
        }
        else
        {
            StartRecording();
        }
    }

    /// <summary>
    /// Interrupts any speech first so it is not picked up by the microphone, starts capture, notes
    /// the start time, and arms the length cap.
    /// </summary>
    private void StartRecording()
    {
        // Stop TTS if speaking
        var tts = _speakingTts;
        if (tts != null && tts.IsSpeaking)
        {
            tts.StopSpeaking();
            IsSpeaking = false;
        }

        // Start recording
        _audioCaptureService.StartRecording();
        IsRecording = true;
        _recordingStartTime = DateTime.UtcNow;

        // Max recording duration timer (15 seconds)
        _recordingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Constants.VoiceTimeoutMs) };
        // When the cap runs out, the timer stops itself and transcribes only if the user has not
        // stopped recording already.
        _recordingTimer.Tick += async (_, _) =>
        {
            _recordingTimer?.Stop();
            if (IsRecording)
            {
                await StopRecordingAndTranscribeAsync();
            }
        };
        _recordingTimer.Start();
    }

    /// <summary>
    /// Ends capture and sends the audio for transcription. The transcribed text goes into InputText
    /// and is submitted if the hotkey asked for it or AutoSubmitAfterVoice is on. The timer is
    /// stopped first, so the cap and a manual stop cannot both get this far.
    /// </summary>
    private async Task StopRecordingAndTranscribeAsync()
    {
        _recordingTimer?.Stop();
        _recordingTimer = null;

        // A second stop, for example the cap firing after the user stopped, returns here because
        // capture is no longer running.
        if (!_audioCaptureService.IsRecording)
            return;

        var audioData = _audioCaptureService.StopRecording();
        // The hotkey flag is read and reset as soon as recording stops, so it applies to this
        // recording only.
        var shouldSubmit = _submitAfterTranscription;
        _submitAfterTranscription = false;

        IsRecording = false;
        AudioLevel = 0;

        // Check minimum recording duration (300ms)
        var duration = DateTime.UtcNow - _recordingStartTime;
        // Recordings that are too short or produced no audio are dropped with no error shown.
        if (duration.TotalMilliseconds < Constants.VoiceMinDurationMs || audioData.Length == 0)
            return;

        var voiceService = _voiceProviderFactory.GetVoiceInputService();
        if (voiceService == null)
        {
            ErrorMessage = Loc.Get("S.Error.SttNotFound");
            HasError = true;
            return;
        }

        try
        {
            IsExecutingTool = true;
            ToolStatusText = Loc.Get("S.Tool.Transcribing");

            var settings = _settingsService.Current;
            var transcription = await voiceService.TranscribeAsync(
                audioData,
                settings.VoiceLanguage,
                CancellationToken.None);

            IsExecutingTool = false;
            ToolStatusText = null;

            // A blank transcription leaves the input as it was.
            if (string.IsNullOrWhiteSpace(transcription.Text))
                return;

            // Put transcribed text in input
            InputText = transcription.Text;

            // Submit if requested
            if (shouldSubmit || settings.AutoSubmitAfterVoice)
            {
                // The transcription is submitted through the normal path, with the same guards as
                // typed input.
                await SubmitAsync();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Get("S.Error.TranscriptionFailed", ex.Message);
            HasError = true;
            IsExecutingTool = false;
            ToolStatusText = null;
        }
    }

    /// <summary>
    /// Stops capture and throws the audio away with no transcription.
    /// </summary>
    [RelayCommand]
    private void CancelRecording()
    {
        _recordingTimer?.Stop();
        _recordingTimer = null;

        if (_audioCaptureService.IsRecording)
        {
            _audioCaptureService.StopRecording();
        }

        IsRecording = false;
        AudioLevel = 0;
    }

    // Submit flag for hotkey-triggered recording
    private bool _submitAfterTranscription;

    /// <summary>
    /// Set by the push-to-talk hotkey so that the next stop submits its transcription;
    /// StopRecordingAndTranscribeAsync reads the flag and resets it.
    /// </summary>
    public void RequestSubmitAfterTranscription()
    {
        _submitAfterTranscription = true;
    }

    /// <summary>
    /// With no hotkey set, the base tooltip is shown instead of the one that names the hotkey.
    /// </summary>
    public void RefreshVoiceTooltip()
    {
        var hotkey = _settingsService.Current.VoicePushToTalkHotkey;
        VoiceTooltipText = string.IsNullOrEmpty(hotkey)
            ? Loc.Get("S.Overlay.VoiceTooltipBase")
            : Loc.Get("S.Overlay.VoiceTooltip", hotkey);
    }

    /// <summary>The factory makes a new TTS service each time; this is the one speaking now.</summary>
    private ITextToSpeechService? _speakingTts;

    /// <summary>
    /// Stops the current speech, if there is any, and clears the speaking flag either way.
    /// </summary>
    [RelayCommand]
    private void StopSpeakingNow()
    {
        _speakingTts?.StopSpeaking();
        IsSpeaking = false;
    }

    /// <summary>
    /// Speaks one reply. The new service is stored before the null check, so a null from the
    /// factory also replaces the reference to any earlier speaker. Errors are ignored, and
    /// IsSpeaking is cleared when speech ends or fails.
    /// </summary>
    private async Task SpeakResponseAsync(string text)
    {
        var tts = _speakingTts = _voiceProviderFactory.GetTextToSpeechService();
        if (tts == null) return;

        try
        {
            IsSpeaking = true;
            await tts.SpeakAsync(text, CancellationToken.None);
        }
        catch
        {
            // Ignore TTS errors
        }
        finally
        {
            IsSpeaking = false;
        }
    }
}
