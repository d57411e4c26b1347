/*
 * Runs a first-run chat in which a proxy AI provider interviews the user, then turns the
 * transcript into stored memory and settings. StartConversationAsync must run first: it builds the
 * provider from the stored license key, seeds the shared history with a system prompt and shows
 * the bot's opening reply. SendMessageAsync then appends each user turn to that same history. When
 * a reply contains the end marker, or the user reaches 50 messages, FinishConversationAsync asks
 * the provider for a JSON summary of the transcript and applies it. Every provider call takes its
 * token from one CancellationTokenSource, which Cancel swaps.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.App.Helpers;
using Selrilix.Core.Providers;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using System.Text.Json;

namespace Selrilix.App.ViewModels;

public partial class OnboardingChatViewModel : ObservableObject
{
    private readonly IAiProviderFactory _aiProviderFactory;
    private readonly ISettingsService _settingsService;
    private readonly IMemoryService _memoryService;
    private readonly ILicenseService _licenseService;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    private readonly Selrilix.Services.Security.DpapiProtector _protector;
    private IAiProvider? _provider;

    /// <summary>
    /// Invoked only after settings have been saved at the end of extraction.
    /// </summary>
    public Action? OnSettingsChanged { get; set; }

    /// <summary>
    /// Shared by both send paths. It holds the system prompt, user turns and raw replies with the
    /// end marker kept, and its user and assistant entries become the extraction transcript.
    /// </summary>
    private readonly List<ChatMessage> _conversationHistory = [];
    /// <summary>
    /// Counts user turns only; reaching 50 forces the conversation to end.
    /// </summary>
    private int _userMessageCount;
    private CancellationTokenSource _cts = new();

    public ObservableCollection<ChatBubbleMessage> Messages { get; } = [];

    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isConversationEnded;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    public OnboardingChatViewModel(
        IAiProviderFactory aiProviderFactory,
        ISettingsService settingsService,
        IMemoryService memoryService,
        ILicenseService licenseService,
        System.Net.Http.IHttpClientFactory httpClientFactory,
        Selrilix.Services.Security.DpapiProtector protector)
    {
        _aiProviderFactory = aiProviderFactory;
        _settingsService = settingsService;
        _memoryService = memoryService;
        _licenseService = licenseService;
        _httpClientFactory = httpClientFactory;
        _protector = protector;
    }

    public async Task StartConversationAsync()
    {
        // Onboarding always uses the proxy provider.
        _provider = CreateProxyProvider();
        // A null provider means there is no usable license key. Marking the chat ended makes
        // SendMessageAsync ignore any input.
        if (_provider is null)
        {
            HasError = true;
            ErrorMessage = Loc.Get("S.Error.NoLicenseForOnboarding");
            IsConversationEnded = true;
            return;
        }

        // Create initial bot message
        Messages.Add(new ChatBubbleMessage(Loc.Get("S.Onboarding.Welcome"), false, true));

        // Build conversation system prompt
        string agentName = _settingsService.Current.AgentName;
        string systemPrompt = BuildConversationSystemPrompt(agentName);

        // The system prompt is the first history entry, so every later request in this chat
        // carries it.
        _conversationHistory.Add(new ChatMessage("system", systemPrompt));

        // Get bot's first message
        IsLoading = true;
        try
        {
            string response;
            // One HTTP failure is retried after 1.5 seconds; a second failure reaches the general
            // catch and shows an error. Cancellation during the delay lands in the
            // OperationCanceledException handler.
            try
            {
                response = await _provider.SendMessageAsync(_conversationHistory, _cts.Token);
            }
            catch (HttpRequestException)
            {
                await Task.Delay(1500, _cts.Token);
                // Retry once
                response = await _provider.SendMessageAsync(_conversationHistory, _cts.Token);
            }

            // The raw reply goes into the history, but only the stripped text is displayed.
            _conversationHistory.Add(new ChatMessage("assistant", response));

            // Remove the placeholder and add real bot message
            if (Messages.Count > 0 && Messages[0].IsPlaceholder)
                Messages.RemoveAt(0);

            // By this point the welcome placeholder at index 0 has been removed, so the first real
            // reply takes its place.
            string displayResponse = StripEndMarker(response);
            Messages.Add(new ChatBubbleMessage(displayResponse, false));

            // The bot can end on its very first reply, in which case extraction runs at once.
            if (response.Contains("[KONEC_ROZHOVORU]"))
            {
                await FinishConversationAsync(_provider);
            }
        }
        catch (OperationCanceledException)
        {
            // User closed the window
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = Loc.Get("S.Error.AiCommunication", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SendMessageAsync()
    {
        // A null InputText gives null here, which IsNullOrEmpty rejects. Input is also ignored
        // while a reply is pending, after the chat ended, or before StartConversationAsync created
        // a provider.
        string text = InputText?.Trim();
        if (string.IsNullOrEmpty(text) || IsConversationEnded || IsLoading || _provider is null)
            return;

        // Add user bubble
        Messages.Add(new ChatBubbleMessage(text, true));
        _conversationHistory.Add(new ChatMessage("user", text));
        _userMessageCount++;
        InputText = string.Empty;

        IsLoading = true;
        // Clears the error flag left by a previous turn before the new request.
        HasError = false;

        try
        {
            // Check safety limit
            if (_userMessageCount >= 50)
            {
                // On the 50th user turn (the count goes from 49 to 50), a localized system
                // instruction is appended before the request. The check after the reply then ends
                // the conversation even if the end marker is missing.
                _conversationHistory.Add(new ChatMessage("system",
                    Loc.Get("S.Onboarding.ForceEnd")));
            }

            // There is no retry here. On failure the user turn stays in the history, and the user
            // can send again because the chat is not marked ended.
            string response = await _provider.SendMessageAsync(_conversationHistory, _cts.Token);
            _conversationHistory.Add(new ChatMessage("assistant", response));

            string displayResponse = StripEndMarker(response);
            Messages.Add(new ChatBubbleMessage(displayResponse, false));

            if (response.Contains("[KONEC_ROZHOVORU]") || _userMessageCount >= 50)
            {
                await FinishConversationAsync(_provider);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = Loc.Get("S.Onboarding.ErrorGeneric", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task FinishConversationAsync(IAiProvider provider)
    {
        // Set first, so SendMessageAsync rejects input while extraction runs.
        IsConversationEnded = true;
        StatusText = Loc.Get("S.Onboarding.Saving");

        try
        {
            await ExtractAndApplyResultsAsync(provider);
            StatusText = Loc.Get("S.Onboarding.Done");
        }
        catch (Exception)
        {
            // Any failure during extraction or saving, including cancellation, shows up only as
            // the save-failed status; the chat stays ended.
            StatusText = Loc.Get("S.Onboarding.SaveFailed");
        }
    }

    private async Task ExtractAndApplyResultsAsync(IAiProvider provider)
    {
        // System entries are left out. Each turn becomes a line of the form "label: content", with
        // one label for the user and one for the assistant, and the lines are joined by newlines.
        var conversationText = string.Join("\n",
            _conversationHistory
                .Where(m => m.Role is "user" or "assistant")
                .Select(m => $"{(m.Role == "user" ? "Uživatel" : "Asistent")}: {m.Content}"));

        string extractionSystem = BuildExtractionPrompt();

        // Sent as a fresh two-message request, separate from the chat history.
        var extractionMessages = new List<ChatMessage>
        {
            new("system", extractionSystem),
            new("user", conversationText),
        };

        string jsonResponse = await provider.SendMessageAsync(extractionMessages, _cts.Token);

        // Clean up JSON (AI sometimes wraps it in markdown code blocks)
        int start = jsonResponse.IndexOf('{');
        // Keeps the text from the first '{' to the last '}', so a reply wrapped as ```json
        // {"user_name":"A"} ``` yields {"user_name":"A"}. It throws when a brace is missing or the
        // last '}' comes before the first '{'.
        int end = jsonResponse.LastIndexOf('}');
        if (start < 0 || end < 0 || end <= start)
            throw new InvalidOperationException("AI did not return valid JSON.");

        string json = jsonResponse[start..(end + 1)];
        // Snake-case naming maps keys such as user_name and enable_voice to UserName and
        // EnableVoice. A JSON null literal deserializes to null, which the next check rejects.
        var result = JsonSerializer.Deserialize<OnboardingResult>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        if (result is null)
            throw new InvalidOperationException("Failed to deserialize onboarding result.");

        // Apply to memory
        var memory = await _memoryService.LoadMemoryAsync();
        // Missing or empty values leave the stored memory unchanged.
        if (!string.IsNullOrEmpty(result.UserName))
            memory.UserName = result.UserName;
        if (!string.IsNullOrEmpty(result.Language))
            memory.Language = result.Language;

        // Only strings not already present, by exact match, are added, so repeated onboarding and
        // duplicates within the result do not create repeated entries.
        if (result.Preferences?.Count > 0)
            foreach (var p in result.Preferences)
                if (!memory.Preferences.Contains(p))
                    memory.Preferences.Add(p);

        if (result.Facts?.Count > 0)
            foreach (var f in result.Facts)
                if (!memory.Facts.Contains(f))
                    memory.Facts.Add(f);

        // Age and Work replace any earlier fact with the same prefix, so only one of each remains;
        // an Age of "30" removes the older age fact and adds the prefix followed by "30".
        if (!string.IsNullOrEmpty(result.Age))
        {
            string ageFact = $"Věk: {result.Age}";
            memory.Facts.RemoveAll(f => f.StartsWith("Věk:"));
            memory.Facts.Add(ageFact);
        }
        if (!string.IsNullOrEmpty(result.Work))
        {
            string workFact = $"Povolání: {result.Work}";
            memory.Facts.RemoveAll(f => f.StartsWith("Povolání:"));
            memory.Facts.Add(workFact);
        }

        memory.LastUpdated = DateTime.UtcNow;
        await _memoryService.SaveMemoryAsync(memory);

        // Apply to settings
        var settings = _settingsService.Current;
        if (!string.IsNullOrEmpty(result.AgentName))
            settings.AgentName = result.AgentName;
        if (!string.IsNullOrEmpty(result.Language))
            settings.Language = result.Language;
        // A null flag leaves the setting as it was; only an explicit true or false changes it.
        if (result.EnableVoice == true) settings.EnableVoiceInput = true;
        else if (result.EnableVoice == false) settings.EnableVoiceInput = false;
        if (result.EnableMessaging == true) settings.EnableMessaging = true;
        else if (result.EnableMessaging == false) settings.EnableMessaging = false;
        if (result.EnableBrowser == true) settings.EnableBrowserIntegration = true;
        else if (result.EnableBrowser == false) settings.EnableBrowserIntegration = false;
        if (result.EnableSystem == true) settings.EnableSystemManagement = true;
        else if (result.EnableSystem == false) settings.EnableSystemManagement = false;
        if (result.EnableApps == true) settings.EnableAppsIntegration = true;
        else if (result.EnableApps == false) settings.EnableAppsIntegration = false;
        // Long-term memory is switched on whatever the extraction returned.
        settings.EnableLongTermMemory = true;

        await _settingsService.SaveAsync();
        // Reached only after the memory and settings saves have completed.
        OnSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Target of the extraction JSON. Every member is nullable, so a missing key means that value
    /// is not applied.
    /// </summary>
    private class OnboardingResult
    {
        public string? UserName { get; set; }
        public string? AgentName { get; set; }
        public string? Age { get; set; }
        public string? Work { get; set; }
        public string? Language { get; set; }
        public List<string>? Preferences { get; set; }
        public List<string>? Facts { get; set; }
        public bool? EnableVoice { get; set; }
        public bool? EnableMessaging { get; set; }
        public bool? EnableBrowser { get; set; }
        public bool? EnableSystem { get; set; }
        public bool? EnableApps { get; set; }
    }

    /// <summary>
    /// The stored key is unprotected with DPAPI; an empty or whitespace result yields null, which
    /// StartConversationAsync reports as a missing license.
    /// </summary>
    private IAiProvider? CreateProxyProvider()
    {
        string protectedKey = _settingsService.Current.LicenseKey;
        string rawKey = _protector.Unprotect(protectedKey);
        if (string.IsNullOrWhiteSpace(rawKey))
            return null;

        string hardwareId = _licenseService.GetHardwareId();
        return new Selrilix.Services.Ai.OnboardingProxyProvider(
            _httpClientFactory.CreateClient("SelrilixApi"),
            rawKey,
            hardwareId);
    }

    public void Cancel()
    {
        // Aborts any pending provider call or delay. The new source lets later calls run, while a
        // call already holding the old token still sees the cancellation.
        _cts.Cancel();
        _cts = new CancellationTokenSource(); // Reset for potential reuse
    }

    /// <summary>
    /// Removes every occurrence of the end marker and any trailing whitespace, for display only.
    /// </summary>
    private static string StripEndMarker(string text) =>
        text.Replace("[KONEC_ROZHOVORU]", "").TrimEnd();

    private static string BuildConversationSystemPrompt(string agentName) =>
        Loc.Get("S.Onboarding.ConversationPrompt", agentName);

    private static string BuildExtractionPrompt() =>
        Loc.Get("S.Onboarding.ExtractionPrompt");

    /// <summary>
    /// An immutable bubble for the onboarding view; IsPlaceholder marks the welcome bubble that the
    /// first real reply replaces.
    /// </summary>
    public class ChatBubbleMessage
    {
        public string Content { get; }
        public bool IsUser { get; }
        public bool IsBot => !IsUser;
        public bool IsPlaceholder { get; }

        public ChatBubbleMessage(string content, bool isUser, bool isPlaceholder = false)
        {
            Content = content;
            IsUser = isUser;
            IsPlaceholder = isPlaceholder;
        }
    }
}
