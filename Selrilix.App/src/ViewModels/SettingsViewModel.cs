/*
 * Backs the settings screen with bindable state for AI providers, voice, memory, local models,
 * integrations, messaging and plugins, most of it as source-generated observable properties. It
 * also checks API keys: ValidateApiKeyAsync waits briefly, then sends one authenticated GET to the
 * chosen provider and reports the outcome through a caller-supplied setter. BuildRequest assembles
 * that request, and each provider has its own token source field so a newer check can cancel an
 * older one. Status values are tri-state: null means nothing was checked, true means the provider
 * accepted the key, and false means it was rejected or the request failed.
 */
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Startup;
using Selrilix.Services.Security;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Null when the key is blank; true or false once a request to OpenAI has completed or thrown.
    /// </summary>
    [ObservableProperty]
    private bool? _openAiKeyValid;

    [ObservableProperty]
    private bool? _anthropicKeyValid;

    [ObservableProperty]
    private bool? _googleKeyValid;

    [ObservableProperty]
    private bool? _elevenLabsKeyValid;

    /// <summary>
    /// One token source per provider, of the kind ValidateApiKeyAsync takes. Cancelling it stops
    /// that check during its delay or request and leaves the status property as it was.
    /// </summary>
    private CancellationTokenSource? _openAiValidationCts;
    private CancellationTokenSource? _anthropicValidationCts;
    private CancellationTokenSource? _googleValidationCts;
    private CancellationTokenSource? _elevenLabsValidationCts;

    [ObservableProperty]
    private AiModelInfo? _selectedOpenAiModel;

    [ObservableProperty]
    private AiModelInfo? _selectedAnthropicModel;

    [ObservableProperty]
    private AiModelInfo? _selectedGoogleModel;

    /// <summary>
    /// Exact, case-sensitive string comparison, so only the lowercase id "openai" selects this
    /// provider.
    /// </summary>
    public bool IsOpenAiProviderSelected => SelectedProvider == "openai";

    public bool IsAnthropicProviderSelected => SelectedProvider == "anthropic";

    public bool IsGoogleProviderSelected => SelectedProvider == "google";

    /// <summary>
    /// True for any non-empty string, including whitespace only. ValidateApiKeyAsync treats "  " as
    /// blank and sets the status to null, so the two can disagree.
    /// </summary>
    public bool HasOpenAiKey => !string.IsNullOrEmpty(OpenAiApiKey);

    public bool HasAnthropicKey => !string.IsNullOrEmpty(AnthropicApiKey);

    public bool HasGoogleKey => !string.IsNullOrEmpty(GoogleApiKey);

    public bool HasElevenLabsKey => !string.IsNullOrEmpty(ElevenLabsApiKey);

    private readonly ISettingsService _settingsService;

    private readonly WindowsStartupService _startupService;

    private readonly DpapiProtector _protector;

    private readonly IPluginService _pluginService;

    private readonly INotificationService _notificationService;

    private readonly IMemoryService _memoryService;

    private readonly IAiProviderFactory _aiProviderFactory;

    private readonly ILicenseService _licenseService;

    private readonly ICredentialService _credentialService;

    private readonly IPluginRepositoryService _pluginRepositoryService;

    private readonly IOllamaService _ollamaService;

    private readonly IHardwareAnalyzer _hardwareAnalyzer;

    private readonly IHttpClientFactory _httpClientFactory;

    [ObservableProperty]
    private SettingsSection _selectedSection;

    [ObservableProperty]
    private bool _autoStart;

    [ObservableProperty]
    private bool _enableVoiceInput;

    [ObservableProperty]
    private bool _enableVoiceOutput;

    [ObservableProperty]
    private bool _whisperUseGpu;

    [ObservableProperty]
    private WhisperModelOption? _selectedWhisperModel;

    [ObservableProperty]
    private bool _enableWakeWord;

    [ObservableProperty]
    private bool _enableApiLogging;

    [ObservableProperty]
    private bool _isDownloadingWhisperModel;

    [ObservableProperty]
    private double _whisperDownloadProgress;

    [ObservableProperty]
    private bool _isChangingLicenseKey;

    [ObservableProperty]
    private bool _isLicenseChangeSaving;

    [ObservableProperty]
    private bool _requireConfirmationBeforeWrite;

    [ObservableProperty]
    private bool _enableActiveWindowContext;

    [ObservableProperty]
    private bool _enableOfficeIntegration;

    [ObservableProperty]
    private bool _requireConfirmationBeforeEmail;

    [ObservableProperty]
    private string? _selectedAllowedFolder;

    [ObservableProperty]
    private bool _enableBrowserIntegration;

    [ObservableProperty]
    private bool _browserRequireConfirmationForJs;

    [ObservableProperty]
    private bool _enableSystemManagement;

    [ObservableProperty]
    private bool _requireConfirmationBeforeSystemAction;

    [ObservableProperty]
    private bool _enableContextMenu;

    [ObservableProperty]
    private bool _enableLongTermMemory;

    [ObservableProperty]
    private string? _selectedMemoryPreference;

    [ObservableProperty]
    private string? _selectedMemoryFact;

    [ObservableProperty]
    private string? _selectedMemoryProject;

    [ObservableProperty]
    private bool _isRegeneratingMemory;

    [ObservableProperty]
    private bool _enableAppsIntegration;

    [ObservableProperty]
    private bool _vlcEnabled;

    [ObservableProperty]
    private bool _sevenZipEnabled;

    [ObservableProperty]
    private bool _ffmpegEnabled;

    [ObservableProperty]
    private bool _vsCodeEnabled;

    [ObservableProperty]
    private bool _photoshopEnabled;

    [ObservableProperty]
    private bool _illustratorEnabled;

    [ObservableProperty]
    private bool _microsoftToDoEnabled;

    [ObservableProperty]
    private bool _teamsEnabled;

    [ObservableProperty]
    private bool _isOllamaInstalled;

    [ObservableProperty]
    private bool _isOllamaRunning;

    [ObservableProperty]
    private bool _isAnalyzingHardware;

    [ObservableProperty]
    private bool _isInstallingOllama;

    [ObservableProperty]
    private double _modelPullProgress;

    [ObservableProperty]
    private bool _isPullingModel;

    [ObservableProperty]
    private AiModelInfo? _selectedLocalAiModel;

    private HardwareInfo? _lastHardwareInfo;

    [ObservableProperty]
    private bool _enableMessaging;

    [ObservableProperty]
    private bool _telegramEnabled;

    [ObservableProperty]
    private bool _discordEnabled;

    [ObservableProperty]
    private bool _signalEnabled;

    [ObservableProperty]
    private bool _whatsAppEnabled;

    [ObservableProperty]
    private bool _telegramIsConfigured;

    [ObservableProperty]
    private bool _discordIsConfigured;

    [ObservableProperty]
    private bool _signalIsConfigured;

    [ObservableProperty]
    private bool _whatsAppIsConfigured;

    [ObservableProperty]
    private bool _twilioEnabled;

    [ObservableProperty]
    private bool _twilioAllowOutgoing;

    [ObservableProperty]
    private bool _twilioRecordCalls;

    [ObservableProperty]
    private bool _twilioIsConfigured;

    [ObservableProperty]
    private bool _enableCliAgents;

    [ObservableProperty]
    private bool _enableProactiveAssistant;

    [ObservableProperty]
    private bool _enablePlugins;

    [ObservableProperty]
    private bool _watchPluginCreation;

    [ObservableProperty]
    private bool _isRepoSearching;

    /// <summary>
    /// Debounces and then checks one key. On success, rejection or error, the result goes only
    /// through setStatus. Returning without calling setStatus means the check was superseded or
    /// cancelled.
    /// </summary>
    private async Task ValidateApiKeyAsync(string provider, string apiKey, Action<bool?> setStatus, CancellationTokenSource cts)
    {
        // A blank key is never sent anywhere, and the status resets to the neutral null state.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            setStatus(null);
            return;
        }

        try
        {
            // A 600 ms delay lets keystrokes settle. If the caller cancels cts within that window,
            // for example because the user typed again, the method exits before any network call
            // and the newer check decides the status.
            await Task.Delay(600, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // The factory hands out a client per call, so setting Timeout here affects only this
            // check. The provider id then selects a lightweight GET authenticated in that
            // provider's own way. An unknown id throws ArgumentException, which the general catch
            // turns into false.
            HttpClient httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10.0);
            using HttpRequestMessage request = provider switch
            {
                "openai" => BuildRequest(HttpMethod.Get, "https://api.openai.com/v1/models", ("Authorization", "Bearer " + apiKey)),
                "anthropic" => BuildRequest(HttpMethod.Get, "https://api.anthropic.com/v1/models", ("x-api-key", apiKey), ("anthropic-version", "2023-06-01")),
                "google" => BuildRequest(HttpMethod.Get, "https://generativelanguage.googleapis.com/v1/models?key=" + apiKey, Array.Empty<(string, string)>()),
                "elevenlabs" => BuildRequest(HttpMethod.Get, "https://api.elevenlabs.io/v1/user", ("xi-api-key", apiKey)),
                _ => throw new ArgumentException("Unknown provider: " + provider),
            };
            using HttpResponseMessage response = await httpClient.SendAsync(request, cts.Token);
            // Any 2xx response means the key is valid. Every other status, such as 401, 403 or
            // 429, gives false. Cancellation of cts during the send is swallowed by the empty
            // catch below, without updating status.
            setStatus(response.IsSuccessStatusCode);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Network errors, DNS failures and an unknown provider all report the key as invalid
            // rather than leaving the previous status in place.
            setStatus(false);
        }
    }

    /// <summary>
    /// Builds a request and attaches each name/value pair as a request header. When the array is
    /// empty, as for the Google check whose key goes in the query string, it returns the bare
    /// request.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpMethod method, string url, params (string Name, string Value)[] headers)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, url);
        foreach ((string Name, string Value) tuple in headers)
        {
            string item = tuple.Name;
            string item2 = tuple.Value;
            // TryAddWithoutValidation skips header parsing, so values such as "Bearer " plus a key
            // are added verbatim. Its false return on failure is ignored.
            request.Headers.TryAddWithoutValidation(item, item2);
        }
        return request;
    }
}
