/*
 * Builds the settings screen's state from the saved settings. The constructor stores the injected
 * services, attaches collection-change handlers, refreshes credentials and then calls
 * LoadSettings. LoadSettings copies saved values into the backing fields, passing API keys and
 * tokens through the protector's Unprotect and matching saved model ids against the option lists.
 * ReloadFromSettings repeats that load after applying a changed language, then raises one
 * notification for all properties. Sections lists the settings pages; OnSectionShown starts the
 * memory, plugins, local AI or license loading only the first time each key is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.Services.Security;
using Selrilix.Services.Startup;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The services from pluginService onward are optional and stay null when the caller does not
    /// supply them. The collection handlers are attached before RefreshCredentials and LoadSettings
    /// run, so changes those calls make to the hooked collections already reach their handlers.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        WindowsStartupService startupService,
        DpapiProtector protector,
        IHttpClientFactory httpClientFactory,
        IPluginService? pluginService = null,
        INotificationService? notificationService = null,
        IMemoryService? memoryService = null,
        IAiProviderFactory? aiProviderFactory = null,
        ILicenseService? licenseService = null,
        ICredentialService? credentialService = null,
        IPluginRepositoryService? pluginRepositoryService = null,
        IOllamaService? ollamaService = null,
        IHardwareAnalyzer? hardwareAnalyzer = null)
    {
        _settingsService = settingsService;
        _startupService = startupService;
        _protector = protector;
        _httpClientFactory = httpClientFactory;
        _pluginService = pluginService;
        _notificationService = notificationService;
        _memoryService = memoryService;
        _aiProviderFactory = aiProviderFactory;
        _licenseService = licenseService;
        _credentialService = credentialService;
        _pluginRepositoryService = pluginRepositoryService;
        _ollamaService = ollamaService;
        _hardwareAnalyzer = hardwareAnalyzer;

        // AutoStart comes from the startup service's current state, not from the saved settings.
        // It is written to the backing field, so no change notification or generated change hook
        // runs while the object is still being built.
        _autoStart = _startupService.IsEnabled;

        InstalledPlugins.CollectionChanged += OnInstalledPluginsChanged;
        // HasRepoResults is not stored. Any add, remove or clear on RepoResults raises its change,
        // so a binding reads it again.
        RepoResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRepoResults));
        Credentials.CollectionChanged += OnCredentialsChanged;
        RefreshCredentials();

        // LoadSettings runs last, after every collection and handler above is in place.
        LoadSettings();
    }

    /// <summary>
    /// Reads the saved settings into the view model, as the constructor does; ReloadFromSettings
    /// does it again after the settings were changed elsewhere.
    /// </summary>
    private void LoadSettings()
    {
        // Every value goes into a generated backing field rather than its property. This skips the
        // toolkit's setters, so no PropertyChanged and no partial On…Changed methods fire here;
        // ReloadFromSettings makes up for that with its blanket notification.
        var settings = _settingsService.Current;
        _agentName = settings.AgentName;
        _language = settings.Language;
        _selectedProvider = settings.SelectedProvider;

        // An id that is missing from the list falls back to the first model, which requires each
        // cloud model list to be non-empty. For example, a saved OpenAI id that is no longer
        // offered selects OpenAiModels[0].
        _selectedOpenAiModel = OpenAiModels.FirstOrDefault(m => m.Id == settings.OpenAiModel) ?? OpenAiModels[0];
        _selectedAnthropicModel = AnthropicModels.FirstOrDefault(m => m.Id == settings.AnthropicModel) ?? AnthropicModels[0];
        _selectedGoogleModel = GoogleModels.FirstOrDefault(m => m.Id == settings.GoogleModel) ?? GoogleModels[0];

        // The protected forms stay in the settings; these fields hold the unprotected values that
        // the key boxes edit.
        _openAiApiKey = _protector.Unprotect(settings.OpenAiApiKey);
        _anthropicApiKey = _protector.Unprotect(settings.AnthropicApiKey);
        _googleApiKey = _protector.Unprotect(settings.GoogleApiKey);
        _elevenLabsApiKey = _protector.Unprotect(settings.ElevenLabsApiKey);

        _requireConfirmationBeforeWrite = settings.RequireConfirmationBeforeWrite;
        _enableActiveWindowContext = settings.EnableActiveWindowContext;
        _enableOfficeIntegration = settings.EnableOfficeIntegration;
        _requireConfirmationBeforeEmail = settings.RequireConfirmationBeforeEmail;
        // The list is cleared before it is refilled, so a reload replaces the folders instead of
        // appending a second copy.
        AllowedFolders.Clear();
        foreach (var f in settings.AllowedFolders)
            AllowedFolders.Add(f);

        // Called after _language has been set and before the voice fields below are read.
        RebuildLocalizedCollections();

        _enableVoiceInput = settings.EnableVoiceInput;
        _enableVoiceOutput = settings.EnableVoiceOutput;
        _sttProvider = settings.SttProvider;
        _ttsProvider = settings.TtsProvider;
        _ttsVoiceId = settings.TtsVoiceId;
        // A saved voice name wins; only a null or empty name is looked up from the provider and
        // voice id.
        _ttsVoiceName = !string.IsNullOrEmpty(settings.TtsVoiceName)
            ? settings.TtsVoiceName
            : ResolveVoiceName(settings.TtsProvider, settings.TtsVoiceId);
        // There are two fallbacks. An empty voice language uses the app language, and a code
        // missing from VoiceLanguages also ends with the app language. For example, VoiceLanguage
        // "it" with Language "de" gives "de". The app language itself is not checked against the
        // list.
        var voiceLang = !string.IsNullOrEmpty(settings.VoiceLanguage) ? settings.VoiceLanguage : settings.Language;
        _voiceLanguage = VoiceLanguages.Any(l => l.Value == voiceLang) ? voiceLang : settings.Language;
        _autoSubmitAfterVoice = settings.AutoSubmitAfterVoice;
        _whisperLocalModelPath = settings.WhisperLocalModelPath;
        _whisperUseGpu = settings.WhisperUseGpu;
        // The selected Whisper model is not stored; it is derived from the saved local model path.
        _selectedWhisperModel = ResolveWhisperModel(settings.WhisperLocalModelPath);
        _enableWakeWord = settings.EnableWakeWord;
        _voicePushToTalkHotkey = settings.VoicePushToTalkHotkey;

        _enableBrowserIntegration = settings.EnableBrowserIntegration;
        _browserEngine = settings.BrowserEngine;
        _defaultSearchEngine = settings.DefaultSearchEngine;
        _browserRequireConfirmationForJs = settings.BrowserRequireConfirmationForJs;
        _enableSystemManagement = settings.EnableSystemManagement;
        _requireConfirmationBeforeSystemAction = settings.RequireConfirmationBeforeSystemAction;
        _enableContextMenu = settings.EnableContextMenu;

        _preventSleep = settings.PreventSleep;
        _enableLongTermMemory = settings.EnableLongTermMemory;
        _conversationRetentionDays = settings.ConversationRetentionDays;
        _enableRequestCategorization = settings.EnableRequestCategorization;
        _enableApiLogging = settings.EnableApiLogging;
        _enableCliAgents = settings.EnableCliAgents;
        _enablePlugins = settings.EnablePlugins;
        _pluginCreationAgent = settings.PluginCreationAgent;
        _watchPluginCreation = settings.WatchPluginCreation;
        // Runs only after the agent and plugin fields above are loaded.
        RefreshAvailablePluginCreationAgents();

        _enableNotifications = settings.EnableNotifications;
        _enableScheduler = settings.EnableScheduler;
        _requireConfirmationForScheduledActions = settings.RequireConfirmationForScheduledActions;
        _enableProactiveAssistant = settings.EnableProactiveAssistant;

        _enableMessaging = settings.EnableMessaging;
        _telegramEnabled = settings.TelegramEnabled;
        // Bot and access tokens go through Unprotect; chat ids, user ids and phone numbers are
        // read as stored.
        _telegramBotToken = _protector.Unprotect(settings.TelegramBotToken);
        _telegramOwnerChatId = settings.TelegramOwnerChatId;
        _discordEnabled = settings.DiscordEnabled;
        _discordBotToken = _protector.Unprotect(settings.DiscordBotToken);
        _discordOwnerUserId = settings.DiscordOwnerUserId;
        _signalEnabled = settings.SignalEnabled;
        _signalPhoneNumber = settings.SignalPhoneNumber;
        _signalOwnerNumber = settings.SignalOwnerNumber;
        _whatsAppEnabled = settings.WhatsAppEnabled;
        _whatsAppAccessToken = _protector.Unprotect(settings.WhatsAppAccessToken);
        _whatsAppPhoneNumberId = settings.WhatsAppPhoneNumberId;
        _whatsAppOwnerNumber = settings.WhatsAppOwnerNumber;
        _whatsAppWebhookPort = settings.WhatsAppWebhookPort;
        _whatsAppVerifyToken = settings.WhatsAppVerifyToken;

        // Twilio Voice
        _twilioEnabled = settings.TwilioEnabled;
        // The account SID and auth token are both unprotected; the remaining Twilio values are
        // read as stored.
        _twilioAccountSid = _protector.Unprotect(settings.TwilioAccountSid);
        _twilioAuthToken = _protector.Unprotect(settings.TwilioAuthToken);
        _twilioPhoneNumber = settings.TwilioPhoneNumber;
        _twilioWebhookPort = settings.TwilioWebhookPort;
        _twilioAllowOutgoing = settings.TwilioAllowOutgoing;
        _twilioAllowedCallers = settings.TwilioAllowedCallers;
        _twilioAutoTunnel = settings.TwilioAutoTunnel;
        _twilioVoiceMode = settings.TwilioVoiceMode;
        _twilioCustomPrompt = settings.TwilioCustomPrompt;
        _twilioVoice = settings.TwilioVoice;
        _twilioSendCallSummary = settings.TwilioSendCallSummary;
        _twilioMaxCallDuration = settings.TwilioMaxCallDuration;
        _twilioRecordCalls = settings.TwilioRecordCalls;
        _twilioRecordingsFolder = settings.TwilioRecordingsFolder;

        // Runs only after every messaging and Twilio field above has been loaded.
        RefreshMessagingStatuses();

        _enableAppsIntegration = settings.EnableAppsIntegration;
        _vlcEnabled = settings.VlcEnabled;
        _sevenZipEnabled = settings.SevenZipEnabled;
        _ffmpegEnabled = settings.FfmpegEnabled;
        _vsCodeEnabled = settings.VsCodeEnabled;
        _photoshopEnabled = settings.PhotoshopEnabled;
        _illustratorEnabled = settings.IllustratorEnabled;
        _microsoftToDoEnabled = settings.MicrosoftToDoEnabled;
        _teamsEnabled = settings.TeamsEnabled;
        _microsoftGraphToken = _protector.Unprotect(settings.MicrosoftGraphToken);
        _vlcPath = settings.VlcPath;
        _sevenZipPath = settings.SevenZipPath;
        _ffmpegPath = settings.FfmpegPath;

        _ollamaEndpoint = settings.OllamaEndpoint;
        _ollamaAutoStart = settings.OllamaAutoStart;
        // Unlike the cloud lists, this falls back with FirstOrDefault. LocalAiModelOptions starts
        // empty, so if nothing has filled it yet, the selection is null rather than an exception.
        _selectedLocalAiModel = LocalAiModelOptions.FirstOrDefault(m => m.Id == settings.LocalAiModel)
            ?? LocalAiModelOptions.FirstOrDefault();

        _chatFontFamily = settings.ChatFontFamily;
        _chatFontSize = settings.ChatFontSize;
        _preferredUiMode = settings.PreferredUiMode;
        _overlayAccentColor = settings.OverlayAccentColor;
        _overlayFontSize = settings.OverlayFontSize;
        _overlayHideDelayMs = settings.OverlayHideDelayMs;
        _overlayWidth = settings.OverlayWidth;
        _overlayOpacity = settings.OverlayOpacity;
    }

    /// <summary>
    /// Reads the saved settings again (the onboarding chat changes them) and tells the bindings.
    /// A changed language is applied first, so that LoadSettings rebuilds the option lists in it.
    /// </summary>
    public void ReloadFromSettings()
    {
        // The saved language is compared with the current Language property before LoadSettings
        // overwrites the field. ApplyLanguage runs first so the option lists are rebuilt in the
        // new language.
        var language = _settingsService.Current.Language;
        if (language != Language)
            (System.Windows.Application.Current as global::Selrilix.App.App)?.ApplyLanguage(language);
        LoadSettings();
        // An empty property name tells WPF bindings that every property changed. One event
        // refreshes all the fields LoadSettings wrote without notification.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The local entry's label is looked up once, when the instance is created. ReloadFromSettings
    /// does not rebuild this list, so it keeps the language in use at construction.
    /// </summary>
    public ObservableCollection<ProviderOption> AvailableProviders { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("openai", "OpenAI"),
            new ProviderOption("anthropic", "Anthropic"),
            new ProviderOption("google", "Google Gemini"),
            new ProviderOption("local", Helpers.Loc.Get("S.Provider.Local")),
        };

    public ObservableCollection<AiModelInfo> OpenAiModels { get; } =
        new ObservableCollection<AiModelInfo>(AiProviderFactory.OpenAiModels);

    public ObservableCollection<AiModelInfo> AnthropicModels { get; } =
        new ObservableCollection<AiModelInfo>(AiProviderFactory.AnthropicModels);

    public ObservableCollection<AiModelInfo> GoogleModels { get; } =
        new ObservableCollection<AiModelInfo>(AiProviderFactory.GoogleModels);

    /// <summary>
    /// The keys are what OnSectionShown switches on. The titles are fixed strings rather than Loc
    /// lookups. "memory" and "localai" share the same glyph. OnSectionShown also handles "license",
    /// which is not one of these entries.
    /// </summary>
    public ObservableCollection<SettingsSection> Sections { get; } =
        new ObservableCollection<SettingsSection>
        {
            new SettingsSection("general",   "\uE713", "Obecne"),
            new SettingsSection("apikeys",   "\uE72E", "API klice"),
            new SettingsSection("providers", "\uE99A", "Poskytovatele"),
            new SettingsSection("folders",   "\uE8B7", "Slozky"),
            new SettingsSection("voice",     "\uE720", "Hlas"),
            new SettingsSection("messaging", "\uE8BD", "Messaging"),
            new SettingsSection("office",    "\uE9F9", "Office"),
            new SettingsSection("browser",   "\uE774", "Prohlizec"),
            new SettingsSection("system",    "\uE770", "System"),
            new SettingsSection("memory",    "\uE945", "Pamet"),
            new SettingsSection("agents",    "\uE8FA", "Agenti"),
            new SettingsSection("plugins",   "\uEA86", "Pluginy"),
            new SettingsSection("localai",   "\uE945", "Local AI"),
            new SettingsSection("integrations", "\uECAA", "Integrace"),
            new SettingsSection("appearance",   "\uE790", "Vzhled"),
        };

    /// <summary>
    /// Holds the section keys already shown. OrdinalIgnoreCase makes "Memory" and "memory" the same
    /// section. Nothing here clears the set, so each loader starts at most once per instance, even
    /// after ReloadFromSettings.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string>
        _initializedSections = new(StringComparer.OrdinalIgnoreCase);

    public void OnSectionShown(string sectionKey)
    {
        // HashSet.Add returns false for a key already present, so repeat visits return at once.
        // Keys with no matching case are still recorded and do nothing.
        if (!_initializedSections.Add(sectionKey)) return;
        switch (sectionKey)
        {
            case "memory":
                // The task is discarded, so this method returns at once while loading continues.
                // It does not await the task or observe its outcome.
                _ = LoadMemoryAsync();
                break;
            case "plugins":
                _ = RefreshPluginsAsync();
                break;
            case "localai":
                _ = InitializeLocalAiAsync();
                break;
            case "license":
                RefreshLicenseInfo();
                break;
        }
    }

    /// <summary>
    /// LoadSettings overwrites these defaults for every settings-backed field. Fields it never
    /// writes, such as the license, repo search and Ollama status texts, keep their initial values.
    /// </summary>
    [ObservableProperty] private string _openAiApiKey = string.Empty;
    [ObservableProperty] private string _anthropicApiKey = string.Empty;
    [ObservableProperty] private string _googleApiKey = string.Empty;
    [ObservableProperty] private string _elevenLabsApiKey = string.Empty;
    /// <summary>
    /// The value is a provider id as used in AvailableProviders, such as "openai" or "local".
    /// </summary>
    [ObservableProperty] private string _selectedProvider = "openai";

    [ObservableProperty] private string _agentName = "Selrilix";
    [ObservableProperty] private string _language = "en";

    [ObservableProperty] private string _sttProvider = "whisper-cloud";
    [ObservableProperty] private string _ttsProvider = "none";
    [ObservableProperty] private string _ttsVoiceId = string.Empty;
    [ObservableProperty] private string _ttsVoiceName = string.Empty;
    [ObservableProperty] private string _voiceLanguage = "en";
    [ObservableProperty] private bool _autoSubmitAfterVoice = true;
    [ObservableProperty] private string _whisperLocalModelPath = string.Empty;
    [ObservableProperty] private string _voicePushToTalkHotkey = "Alt+V";
    [ObservableProperty] private bool _preventSleep = true;

    [ObservableProperty] private bool _enableRequestCategorization = true;

    [ObservableProperty] private string _chatFontFamily = "Segoe UI";
    [ObservableProperty] private int _chatFontSize = 13;

    /// <summary>
    /// A fixed choice list. LoadSettings does not check ChatFontFamily against it, so a saved
    /// family that is not listed is kept unchanged.
    /// </summary>
    public ObservableCollection<string> AvailableFonts { get; } =
        new ObservableCollection<string>
        {
            "Segoe UI",
            "Inter",
            "Roboto",
            "Open Sans",
            "Noto Sans",
            "Source Sans 3",
            "Poppins",
        };

    /// <summary>
    /// The ids match the UiModes entries "panel" and "window". The saved value is copied without
    /// validation.
    /// </summary>
    [ObservableProperty] private string _preferredUiMode = "panel";
    [ObservableProperty] private string _overlayAccentColor = string.Empty;
    [ObservableProperty] private int _overlayFontSize = 18;
    [ObservableProperty] private int _overlayHideDelayMs = Constants.DefaultOverlayHideDelayMs;
    /// <summary>
    /// The int cast drops any fractional part of the constant, so a width of 420.7 would become
    /// 420.
    /// </summary>
    [ObservableProperty] private int _overlayWidth = (int)Constants.OverlayWidth;
    /// <summary>
    /// Opacity is a fraction between 0 and 1, not a percentage.
    /// </summary>
    [ObservableProperty] private double _overlayOpacity = 0.90;

    /// <summary>
    /// LoadSettings does not fill the license fields. OnSectionShown calls RefreshLicenseInfo for
    /// the "license" key.
    /// </summary>
    [ObservableProperty] private string _licenseStatus = string.Empty;
    [ObservableProperty] private string _licenseTier = string.Empty;
    [ObservableProperty] private string _licenseHwid = string.Empty;
    [ObservableProperty] private string _licenseExpiryDate = string.Empty;
    [ObservableProperty] private string _maskedLicenseKey = string.Empty;
    [ObservableProperty] private string _newLicenseKey = string.Empty;
    [ObservableProperty] private string _licenseChangeError = string.Empty;
    [ObservableProperty] private string _appVersion = string.Empty;

    public ObservableCollection<ProviderOption> SttProviders { get; } =
        new ObservableCollection<ProviderOption>();
    public ObservableCollection<ProviderOption> TtsProviders { get; } =
        new ObservableCollection<ProviderOption>();
    public ObservableCollection<ProviderOption> UiModes { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("panel", "Panel"),
            new ProviderOption("window", "Chat window"),
        };
    /// <summary>
    /// This list and AppLanguages hold the same entries but are separate instances. LoadSettings
    /// checks only the voice language against this one.
    /// </summary>
    public ObservableCollection<ProviderOption> VoiceLanguages { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("en", "English"),
            new ProviderOption("es", "Español"),
            new ProviderOption("fr", "Français"),
            new ProviderOption("de", "Deutsch"),
            new ProviderOption("pl", "Polski"),
            new ProviderOption("cs", "Čeština"),
            new ProviderOption("sk", "Slovenčina"),
        };
    public ObservableCollection<ProviderOption> AppLanguages { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("en", "English"),
            new ProviderOption("es", "Español"),
            new ProviderOption("fr", "Français"),
            new ProviderOption("de", "Deutsch"),
            new ProviderOption("pl", "Polski"),
            new ProviderOption("cs", "Čeština"),
            new ProviderOption("sk", "Slovenčina"),
        };

    public ObservableCollection<WhisperModelOption> WhisperModels { get; } =
        new ObservableCollection<WhisperModelOption>();

    [ObservableProperty] private string _browserEngine = "webview2";
    [ObservableProperty] private string _defaultSearchEngine = "google";
    [ObservableProperty] private int _conversationRetentionDays = 60;
    [ObservableProperty] private string _memoryLastUpdated = string.Empty;

    /// <summary>
    /// These lists start empty; the memory section's first display starts LoadMemoryAsync.
    /// </summary>
    public ObservableCollection<string> MemoryPreferences { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> MemoryFacts { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> MemoryProjects { get; } = new ObservableCollection<string>();

    [ObservableProperty] private string _microsoftGraphToken = string.Empty;
    [ObservableProperty] private string _vlcPath = string.Empty;
    [ObservableProperty] private string _sevenZipPath = string.Empty;
    [ObservableProperty] private string _ffmpegPath = string.Empty;

    /// <summary>
    /// LoadSettings clears and refills this list on every load.
    /// </summary>
    public ObservableCollection<string> AllowedFolders { get; } =
        new ObservableCollection<string>();
    public ObservableCollection<ProviderOption> BrowserEngines { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("webview2", "Selrilix WebView"),
            new ProviderOption("chrome", "Chrome (CDP)"),
        };
    public ObservableCollection<ProviderOption> SearchEngines { get; } =
        new ObservableCollection<ProviderOption>
        {
            new ProviderOption("google", "Google"),
            new ProviderOption("bing", "Bing"),
            new ProviderOption("duckduckgo", "DuckDuckGo"),
        };

    /// <summary>
    /// The status texts start empty and are not read from settings; the endpoint and auto-start
    /// flag are overwritten by LoadSettings.
    /// </summary>
    [ObservableProperty] private string _ollamaStatusText = "";
    [ObservableProperty] private string _hardwareInfoText = "";
    [ObservableProperty] private string _ollamaInstallStatus = "";
    [ObservableProperty] private string _modelPullStatus = "";
    [ObservableProperty] private string _ollamaEndpoint = Constants.OllamaDefaultEndpoint;
    [ObservableProperty] private bool _ollamaAutoStart = true;
    public ObservableCollection<LocalAiModelViewModel> LocalAiModels { get; } =
        new ObservableCollection<LocalAiModelViewModel>();

    /// <summary>
    /// Starts empty, which is why SelectedLocalAiModel can be null after LoadSettings.
    /// </summary>
    public ObservableCollection<AiModelInfo> LocalAiModelOptions { get; } =
        new ObservableCollection<AiModelInfo>();

    [ObservableProperty] private string _telegramBotToken = string.Empty;
    [ObservableProperty] private string _telegramOwnerChatId = string.Empty;
    [ObservableProperty] private string _discordBotToken = string.Empty;
    [ObservableProperty] private string _discordOwnerUserId = string.Empty;
    [ObservableProperty] private string _signalPhoneNumber = string.Empty;
    [ObservableProperty] private string _signalOwnerNumber = string.Empty;
    [ObservableProperty] private string _whatsAppAccessToken = string.Empty;
    [ObservableProperty] private string _whatsAppPhoneNumberId = string.Empty;
    [ObservableProperty] private string _whatsAppOwnerNumber = string.Empty;
    /// <summary>
    /// The WhatsApp default of 5050 and the Twilio default of 5060 differ; both are replaced by the
    /// saved ports on load.
    /// </summary>
    [ObservableProperty] private int _whatsAppWebhookPort = 5050;
    [ObservableProperty] private string _whatsAppVerifyToken = string.Empty;
    [ObservableProperty] private string _telegramStatusText = string.Empty;
    [ObservableProperty] private string _discordStatusText = string.Empty;
    [ObservableProperty] private string _signalStatusText = string.Empty;
    [ObservableProperty] private string _whatsAppStatusText = string.Empty;

    // Twilio Voice
    [ObservableProperty] private string _twilioAccountSid = string.Empty;
    [ObservableProperty] private string _twilioAuthToken = string.Empty;
    [ObservableProperty] private string _twilioPhoneNumber = string.Empty;
    [ObservableProperty] private int _twilioWebhookPort = 5060;
    [ObservableProperty] private string _twilioAllowedCallers = string.Empty;
    [ObservableProperty] private bool _twilioAutoTunnel = true;
    [ObservableProperty] private string _twilioVoiceMode = "personal";
    [ObservableProperty] private string _twilioCustomPrompt = string.Empty;
    [ObservableProperty] private string _twilioVoice = "alloy";
    [ObservableProperty] private bool _twilioSendCallSummary = true;
    [ObservableProperty] private int _twilioMaxCallDuration = 120;
    [ObservableProperty] private string _twilioRecordingsFolder = string.Empty;
    [ObservableProperty] private string _twilioStatusText = string.Empty;

    [ObservableProperty] private bool _enableNotifications = true;
    [ObservableProperty] private bool _enableScheduler = true;
    [ObservableProperty] private bool _requireConfirmationForScheduledActions = true;
    [ObservableProperty] private string _pluginCreationAgent = "auto";

    public ObservableCollection<PluginCreationAgentOption> AvailablePluginCreationAgents { get; } =
        new ObservableCollection<PluginCreationAgentOption>();

    /// <summary>
    /// The constructor routes every change in this collection to OnInstalledPluginsChanged.
    /// </summary>
    public ObservableCollection<PluginInfo> InstalledPlugins { get; } =
        new ObservableCollection<PluginInfo>();

    [ObservableProperty] private string _repoSearchQuery = string.Empty;
    [ObservableProperty] private string _repoInstallStatus = string.Empty;

    /// <summary>
    /// Each change re-raises HasRepoResults through the handler attached in the constructor.
    /// </summary>
    public ObservableCollection<PluginRepositoryEntry> RepoResults { get; } =
        new ObservableCollection<PluginRepositoryEntry>();

    /// <summary>
    /// Changes go to OnCredentialsChanged; the constructor calls RefreshCredentials before settings
    /// are loaded.
    /// </summary>
    public ObservableCollection<Credential> Credentials { get; } =
        new ObservableCollection<Credential>();
}
