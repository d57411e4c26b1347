/*
 * Copies each settings-page property change straight into the settings service's shared settings
 * object and then starts a save. The handlers are the partial change hooks that
 * CommunityToolkit.Mvvm generates for observable properties, and the generated setter calls them
 * after a property takes a new value. Most handlers go through Save, which changes the service's
 * Current settings in place and then starts SaveAsync without waiting for it. Token fields pass
 * through the protector before they are stored, and the model pickers ignore a null selection. A
 * last group also applies the change to the running app: startup registration, sleep prevention,
 * the context menu, language, accent colour and dependent bound properties.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Selrilix.Core.Models;
using Selrilix.Services.SystemManagement;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each handler in this group writes one field of the shared Current settings and then calls
    /// SaveAsync directly, the same two steps Save performs below. The returned task is not
    /// awaited, so the property setter returns before the write finishes.
    /// </summary>
    partial void OnEnableSchedulerChanged(bool value)
    {
        _settingsService.Current.EnableScheduler = value;
        _settingsService.SaveAsync();
    }

    partial void OnRequireConfirmationForScheduledActionsChanged(bool value)
    {
        _settingsService.Current.RequireConfirmationForScheduledActions = value;
        _settingsService.SaveAsync();
    }

    partial void OnEnableProactiveAssistantChanged(bool value)
    {
        _settingsService.Current.EnableProactiveAssistant = value;
        _settingsService.SaveAsync();
    }

    partial void OnEnablePluginsChanged(bool value)
    {
        _settingsService.Current.EnablePlugins = value;
        _settingsService.SaveAsync();
    }

    partial void OnPluginCreationAgentChanged(string value)
    {
        _settingsService.Current.PluginCreationAgent = value;
        _settingsService.SaveAsync();
    }

    partial void OnWatchPluginCreationChanged(bool value)
    {
        _settingsService.Current.WatchPluginCreation = value;
        _settingsService.SaveAsync();
    }

    // ── Every other setting: copied into the saved settings and saved, as above ──

    private void Save(Action<AppSettings> apply)
    {
        // The change is applied to the service's live Current instance before the save starts, so
        // any reader of Current sees the new value at once, even while the write to storage is
        // still running.
        apply(_settingsService.Current);
        // Assigning the task to the discard means Save returns at once, so the handler finishes
        // before the write does and does not look at its outcome.
        _ = _settingsService.SaveAsync();
    }

    /// <summary>
    /// Each one-line handler copies the new value unchanged into the AppSettings field of the same
    /// name, and nothing here checks ranges or formats. For example, a ChatFontSize of 0 or an
    /// empty OllamaEndpoint is stored exactly as given.
    /// </summary>
    partial void OnAgentNameChanged(string value) => Save(s => s.AgentName = value);
    partial void OnAutoSubmitAfterVoiceChanged(bool value) => Save(s => s.AutoSubmitAfterVoice = value);
    partial void OnBrowserEngineChanged(string value) => Save(s => s.BrowserEngine = value);
    partial void OnBrowserRequireConfirmationForJsChanged(bool value) => Save(s => s.BrowserRequireConfirmationForJs = value);
    partial void OnChatFontFamilyChanged(string value) => Save(s => s.ChatFontFamily = value);
    partial void OnChatFontSizeChanged(int value) => Save(s => s.ChatFontSize = value);
    partial void OnConversationRetentionDaysChanged(int value) => Save(s => s.ConversationRetentionDays = value);
    partial void OnDefaultSearchEngineChanged(string value) => Save(s => s.DefaultSearchEngine = value);
    partial void OnDiscordEnabledChanged(bool value) => Save(s => s.DiscordEnabled = value);
    partial void OnDiscordOwnerUserIdChanged(string value) => Save(s => s.DiscordOwnerUserId = value);
    partial void OnEnableActiveWindowContextChanged(bool value) => Save(s => s.EnableActiveWindowContext = value);
    partial void OnEnableApiLoggingChanged(bool value) => Save(s => s.EnableApiLogging = value);
    partial void OnEnableAppsIntegrationChanged(bool value) => Save(s => s.EnableAppsIntegration = value);
    partial void OnEnableBrowserIntegrationChanged(bool value) => Save(s => s.EnableBrowserIntegration = value);
    partial void OnEnableCliAgentsChanged(bool value) => Save(s => s.EnableCliAgents = value);
    partial void OnEnableLongTermMemoryChanged(bool value) => Save(s => s.EnableLongTermMemory = value);
    partial void OnEnableMessagingChanged(bool value) => Save(s => s.EnableMessaging = value);
    partial void OnEnableNotificationsChanged(bool value) => Save(s => s.EnableNotifications = value);
    partial void OnEnableOfficeIntegrationChanged(bool value) => Save(s => s.EnableOfficeIntegration = value);
    partial void OnEnableRequestCategorizationChanged(bool value) => Save(s => s.EnableRequestCategorization = value);
    partial void OnEnableSystemManagementChanged(bool value) => Save(s => s.EnableSystemManagement = value);
    partial void OnEnableVoiceInputChanged(bool value) => Save(s => s.EnableVoiceInput = value);
    partial void OnEnableVoiceOutputChanged(bool value) => Save(s => s.EnableVoiceOutput = value);
    partial void OnEnableWakeWordChanged(bool value) => Save(s => s.EnableWakeWord = value);
    partial void OnFfmpegEnabledChanged(bool value) => Save(s => s.FfmpegEnabled = value);
    partial void OnFfmpegPathChanged(string value) => Save(s => s.FfmpegPath = value);
    partial void OnIllustratorEnabledChanged(bool value) => Save(s => s.IllustratorEnabled = value);
    partial void OnMicrosoftToDoEnabledChanged(bool value) => Save(s => s.MicrosoftToDoEnabled = value);
    partial void OnOllamaAutoStartChanged(bool value) => Save(s => s.OllamaAutoStart = value);
    partial void OnOllamaEndpointChanged(string value) => Save(s => s.OllamaEndpoint = value);
    partial void OnOverlayFontSizeChanged(int value) => Save(s => s.OverlayFontSize = value);
    partial void OnOverlayHideDelayMsChanged(int value) => Save(s => s.OverlayHideDelayMs = value);
    partial void OnOverlayOpacityChanged(double value) => Save(s => s.OverlayOpacity = value);
    partial void OnOverlayWidthChanged(int value) => Save(s => s.OverlayWidth = value);
    partial void OnPhotoshopEnabledChanged(bool value) => Save(s => s.PhotoshopEnabled = value);
    partial void OnPreferredUiModeChanged(string value) => Save(s => s.PreferredUiMode = value);
    partial void OnRequireConfirmationBeforeEmailChanged(bool value) => Save(s => s.RequireConfirmationBeforeEmail = value);
    partial void OnRequireConfirmationBeforeSystemActionChanged(bool value) => Save(s => s.RequireConfirmationBeforeSystemAction = value);
    partial void OnRequireConfirmationBeforeWriteChanged(bool value) => Save(s => s.RequireConfirmationBeforeWrite = value);
    partial void OnSevenZipEnabledChanged(bool value) => Save(s => s.SevenZipEnabled = value);
    partial void OnSevenZipPathChanged(string value) => Save(s => s.SevenZipPath = value);
    partial void OnSignalEnabledChanged(bool value) => Save(s => s.SignalEnabled = value);
    partial void OnSignalOwnerNumberChanged(string value) => Save(s => s.SignalOwnerNumber = value);
    partial void OnSignalPhoneNumberChanged(string value) => Save(s => s.SignalPhoneNumber = value);
    partial void OnSttProviderChanged(string value) => Save(s => s.SttProvider = value);
    partial void OnTeamsEnabledChanged(bool value) => Save(s => s.TeamsEnabled = value);
    partial void OnTelegramEnabledChanged(bool value) => Save(s => s.TelegramEnabled = value);
    partial void OnTelegramOwnerChatIdChanged(string value) => Save(s => s.TelegramOwnerChatId = value);
    partial void OnTtsVoiceIdChanged(string value) => Save(s => s.TtsVoiceId = value);
    partial void OnTtsVoiceNameChanged(string value) => Save(s => s.TtsVoiceName = value);
    partial void OnTwilioAllowOutgoingChanged(bool value) => Save(s => s.TwilioAllowOutgoing = value);
    partial void OnTwilioAllowedCallersChanged(string value) => Save(s => s.TwilioAllowedCallers = value);
    partial void OnTwilioAutoTunnelChanged(bool value) => Save(s => s.TwilioAutoTunnel = value);
    partial void OnTwilioCustomPromptChanged(string value) => Save(s => s.TwilioCustomPrompt = value);
    partial void OnTwilioEnabledChanged(bool value) => Save(s => s.TwilioEnabled = value);
    partial void OnTwilioMaxCallDurationChanged(int value) => Save(s => s.TwilioMaxCallDuration = value);
    partial void OnTwilioPhoneNumberChanged(string value) => Save(s => s.TwilioPhoneNumber = value);
    partial void OnTwilioRecordCallsChanged(bool value) => Save(s => s.TwilioRecordCalls = value);
    partial void OnTwilioRecordingsFolderChanged(string value) => Save(s => s.TwilioRecordingsFolder = value);
    partial void OnTwilioSendCallSummaryChanged(bool value) => Save(s => s.TwilioSendCallSummary = value);
    partial void OnTwilioVoiceChanged(string value) => Save(s => s.TwilioVoice = value);
    partial void OnTwilioVoiceModeChanged(string value) => Save(s => s.TwilioVoiceMode = value);
    partial void OnTwilioWebhookPortChanged(int value) => Save(s => s.TwilioWebhookPort = value);
    partial void OnVlcEnabledChanged(bool value) => Save(s => s.VlcEnabled = value);
    partial void OnVlcPathChanged(string value) => Save(s => s.VlcPath = value);
    partial void OnVoiceLanguageChanged(string value) => Save(s => s.VoiceLanguage = value);
    partial void OnVoicePushToTalkHotkeyChanged(string value) => Save(s => s.VoicePushToTalkHotkey = value);
    partial void OnVsCodeEnabledChanged(bool value) => Save(s => s.VsCodeEnabled = value);
    partial void OnWhatsAppEnabledChanged(bool value) => Save(s => s.WhatsAppEnabled = value);
    partial void OnWhatsAppOwnerNumberChanged(string value) => Save(s => s.WhatsAppOwnerNumber = value);
    partial void OnWhatsAppPhoneNumberIdChanged(string value) => Save(s => s.WhatsAppPhoneNumberId = value);
    partial void OnWhatsAppVerifyTokenChanged(string value) => Save(s => s.WhatsAppVerifyToken = value);
    partial void OnWhatsAppWebhookPortChanged(int value) => Save(s => s.WhatsAppWebhookPort = value);
    partial void OnWhisperUseGpuChanged(bool value) => Save(s => s.WhisperUseGpu = value);

    // Tokens are kept protected, as the API keys are.
    partial void OnDiscordBotTokenChanged(string value) => Save(s => s.DiscordBotToken = _protector.Protect(value));
    /// <summary>
    /// As with the Discord token above, the saved field receives the protector's output rather than
    /// the typed text. Code that later reads MicrosoftGraphToken from AppSettings therefore gets
    /// the protected form, while the view-model property keeps the value as entered.
    /// </summary>
    partial void OnMicrosoftGraphTokenChanged(string value) => Save(s => s.MicrosoftGraphToken = _protector.Protect(value));
    partial void OnTelegramBotTokenChanged(string value) => Save(s => s.TelegramBotToken = _protector.Protect(value));
    partial void OnTwilioAccountSidChanged(string value) => Save(s => s.TwilioAccountSid = _protector.Protect(value));
    partial void OnTwilioAuthTokenChanged(string value) => Save(s => s.TwilioAuthToken = _protector.Protect(value));
    partial void OnWhatsAppAccessTokenChanged(string value) => Save(s => s.WhatsAppAccessToken = _protector.Protect(value));

    /// <summary>
    /// A null selection leaves the stored model id untouched, and only a real choice overwrites it,
    /// saving its Id rather than the whole AiModelInfo. For example, selecting a model whose Id is
    /// "x" stores "x", and clearing the selection afterwards keeps "x".
    /// </summary>
    partial void OnSelectedOpenAiModelChanged(AiModelInfo? value)
    {
        if (value is not null) Save(s => s.OpenAiModel = value.Id);
    }

    partial void OnSelectedAnthropicModelChanged(AiModelInfo? value)
    {
        if (value is not null) Save(s => s.AnthropicModel = value.Id);
    }

    /// <summary>
    /// Same null guard as the OpenAI picker, applied here to the Google model and below to the
    /// local model.
    /// </summary>
    partial void OnSelectedGoogleModelChanged(AiModelInfo? value)
    {
        if (value is not null) Save(s => s.GoogleModel = value.Id);
    }

    partial void OnSelectedLocalAiModelChanged(AiModelInfo? value)
    {
        if (value is not null) Save(s => s.LocalAiModel = value.Id);
    }

    // ── Settings that also act at once ──

    partial void OnSelectedProviderChanged(string value)
    {
        // The provider string is saved first. The notifications that follow make bindings on the
        // derived Is…ProviderSelected and IsLocalAiNotReady properties re-read them after the
        // provider switches, since only SelectedProvider itself was set.
        Save(s => s.SelectedProvider = value);
        OnPropertyChanged(nameof(IsOpenAiProviderSelected));
        OnPropertyChanged(nameof(IsAnthropicProviderSelected));
        OnPropertyChanged(nameof(IsGoogleProviderSelected));
        OnPropertyChanged(nameof(IsLocalAiProviderSelected));
        OnPropertyChanged(nameof(IsLocalAiNotReady));
    }

    partial void OnTtsProviderChanged(string value)
    {
        Save(s => s.TtsProvider = value);
        // HasVoicePicker is raised after the save so that a binding on it re-reads its value for
        // the new TTS provider.
        OnPropertyChanged(nameof(HasVoicePicker));
    }

    partial void OnLanguageChanged(string value)
    {
        // Runs in three steps: store the choice, have the running App apply it, then rebuild the
        // localized collections after the switch. If Application.Current is not this app's App
        // type, the cast gives null and ApplyLanguage is skipped, but the save and the rebuild
        // still run.
        Save(s => s.Language = value);
        (Application.Current as global::Selrilix.App.App)?.ApplyLanguage(value);
        RebuildLocalizedCollections();
    }

    partial void OnOverlayAccentColorChanged(string value)
    {
        Save(s => s.OverlayAccentColor = value);
        // ApplyAccentColor is static on App, so it runs without the Application.Current lookup
        // used for the language.
        global::Selrilix.App.App.ApplyAccentColor(value);
    }

    partial void OnAutoStartChanged(bool value)
    {
        Save(s => s.AutoStart = value);
        // The flag is stored before the startup registration changes, and then true calls Enable
        // while false calls Disable. Because the generated setter calls this hook only when the
        // value actually changes, setting the same value again does not repeat the call.
        if (value)
            _startupService.Enable();
        else
            _startupService.Disable();
    }

    partial void OnPreventSleepChanged(bool value)
    {
        // Sleep prevention is switched through static SleepPrevention calls, so that state lives
        // in the SleepPrevention class rather than in this view model.
        Save(s => s.PreventSleep = value);
        if (value)
            SleepPrevention.PreventSleep();
        else
            SleepPrevention.AllowSleep();
    }

    partial void OnEnableContextMenuChanged(bool value)
    {
        // Register and Unregister are static calls on ContextMenuService, made right after the
        // flag is saved each time it changes value.
        Save(s => s.EnableContextMenu = value);
        if (value)
            ContextMenuService.Register();
        else
            ContextMenuService.Unregister();
    }

    partial void OnWhisperLocalModelPathChanged(string value)
    {
        Save(s => s.WhisperLocalModelPath = value);
        // WhisperModelInstalled is raised after the path is saved so that bindings re-read it for
        // the new path.
        OnPropertyChanged(nameof(WhisperModelInstalled));
    }
}
