/*
 * Holds every user preference as a mutable property whose default comes from an initializer, so a
 * freshly constructed instance is a complete default configuration. Several defaults are copied
 * from Constants at construction. The groups cover general behaviour, plugins, AI providers and
 * keys, files, browser, voice, messaging channels, telephony, app integrations, overlay and chat
 * appearance, and the local model server.
 */
namespace Selrilix.Core.Models;

public class AppSettings
{
    public bool AutoStart { get; set; } = true;
    public string Theme { get; set; } = "System";
    /// <summary>
    /// Copied from Constants.DoubleCtrlMaxIntervalMs when the object is built. Changing that
    /// constant affects only instances built afterwards, not values already assigned.
    /// </summary>
    public int DoubleCtrlIntervalMs { get; set; } = Constants.DoubleCtrlMaxIntervalMs;
    public string AgentName { get; set; } = "Selrilix";
    public string Language { get; set; } = "en";
    public bool PreventSleep { get; set; } = true;
    public bool EnableLongTermMemory { get; set; } = true;
    public int ConversationRetentionDays { get; set; } = 60;
    public bool EnableRequestCategorization { get; set; } = true;
    public bool EnableCliAgents { get; set; } = true;
    public bool EnablePlugins { get; set; } = true;
    public bool EnableApiLogging { get; set; } = false;
    public bool WatchPluginCreation { get; set; } = false;
    public bool RequireConfirmationForScheduledActions { get; set; } = false;
    public bool EnableProactiveAssistant { get; set; } = false;
    /// <summary>
    /// Both lists start empty rather than null, so callers can add to or search them on a fresh
    /// instance.
    /// </summary>
    public List<string> TrustedPlugins { get; set; } = new();
    public List<string> ApprovedPluginCredentials { get; set; } = new();
    public string PluginCreationAgent { get; set; } = "auto";
    /// <summary>
    /// Measured in megabytes, unlike MaxFileSizeBytes, which is in bytes.
    /// </summary>
    public int PluginMemoryLimitMB { get; set; } = 512;
    public bool EnablePluginRepository { get; set; } = true;
    public bool AutoUploadPlugins { get; set; } = true;
    public string LicenseKey { get; set; } = string.Empty;
    public bool EnableNotifications { get; set; } = true;
    public bool EnableScheduler { get; set; } = true;
    /// <summary>
    /// Selects the provider by a lowercase string id. OpenAI, Anthropic and Google each have their
    /// own key and model property below.
    /// </summary>
    public string SelectedProvider { get; set; } = "openai";
    public string OpenAiApiKey { get; set; } = string.Empty;
    public string AnthropicApiKey { get; set; } = string.Empty;
    public string GoogleApiKey { get; set; } = string.Empty;
    public string ElevenLabsApiKey { get; set; } = string.Empty;
    public string OpenAiModel { get; set; } = "gpt-4.1";
    public string AnthropicModel { get; set; } = "claude-sonnet-4-6";
    public string GoogleModel { get; set; } = "gemini-2.5-flash";
    public int MaxContextMessages { get; set; } = 15;
    public List<string> AllowedFolders { get; set; } = new();
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. Using long allows limits above about 2 GB, which an int
    /// could not hold.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;
    public bool EnableActiveWindowContext { get; set; } = true;
    public bool EnableOfficeIntegration { get; set; } = true;
    public bool RequireConfirmationBeforeWrite { get; set; } = false;
    public bool RequireConfirmationBeforeEmail { get; set; } = true;
    public bool EnableSystemManagement { get; set; } = true;
    public bool RequireConfirmationBeforeSystemAction { get; set; } = true;
    public bool EnableContextMenu { get; set; } = false;
    public string BrowserEngine { get; set; } = "webview2";
    public int ChromeDebuggingPort { get; set; } = 9222;
    public string DefaultSearchEngine { get; set; } = "google";
    public bool BrowserRequireConfirmationForJs { get; set; } = true;
    public bool EnableBrowserIntegration { get; set; } = false;
    public bool EnableVoiceInput { get; set; } = true;
    public bool EnableVoiceOutput { get; set; } = false;
    /// <summary>
    /// Speech-to-text and text-to-speech providers are chosen by string id. The speech output
    /// default "none" fits with EnableVoiceOutput being false by default.
    /// </summary>
    public string SttProvider { get; set; } = "whisper-cloud";
    public string TtsProvider { get; set; } = "none";
    public string TtsVoiceId { get; set; } = string.Empty;
    public string TtsVoiceName { get; set; } = string.Empty;
    public string VoiceLanguage { get; set; } = string.Empty;
    public bool AutoSubmitAfterVoice { get; set; } = true;
    public string WhisperLocalModelPath { get; set; } = string.Empty;
    public bool WhisperUseGpu { get; set; } = false;
    public string VoicePushToTalkHotkey { get; set; } = "Alt+V";
    public bool EnableWakeWord { get; set; } = false;
    public bool EnableMessaging { get; set; } = true;
    public int MessagingRateLimitPerMinute { get; set; } = 10;
    public bool TelegramEnabled { get; set; } = false;
    public string TelegramBotToken { get; set; } = string.Empty;
    public string TelegramOwnerChatId { get; set; } = string.Empty;
    public bool DiscordEnabled { get; set; } = false;
    public string DiscordBotToken { get; set; } = string.Empty;
    public string DiscordOwnerUserId { get; set; } = string.Empty;
    public bool SignalEnabled { get; set; } = false;
    public string SignalPhoneNumber { get; set; } = string.Empty;
    public string SignalOwnerNumber { get; set; } = string.Empty;
    public bool WhatsAppEnabled { get; set; } = false;
    public string WhatsAppAccessToken { get; set; } = string.Empty;
    public string WhatsAppPhoneNumberId { get; set; } = string.Empty;
    public string WhatsAppOwnerNumber { get; set; } = string.Empty;
    /// <summary>
    /// The default WhatsApp and Twilio ports, 5050 and 5060, are distinct.
    /// </summary>
    public int WhatsAppWebhookPort { get; set; } = 5050;
    public string WhatsAppVerifyToken { get; set; } = string.Empty;
    public bool TwilioEnabled { get; set; } = false;
    public string TwilioAccountSid { get; set; } = string.Empty;
    public string TwilioAuthToken { get; set; } = string.Empty;
    public string TwilioPhoneNumber { get; set; } = string.Empty;
    public bool TwilioAllowOutgoing { get; set; } = false;
    public int TwilioWebhookPort { get; set; } = 5060;
    public string TwilioAllowedCallers { get; set; } = string.Empty;
    public bool TwilioAutoTunnel { get; set; } = true;
    public bool TwilioRecordCalls { get; set; } = false;
    public string TwilioVoiceMode { get; set; } = "personal";
    public string TwilioCustomPrompt { get; set; } = string.Empty;
    public string TwilioVoice { get; set; } = "alloy";
    public bool TwilioSendCallSummary { get; set; } = true;
    public int TwilioMaxCallDuration { get; set; } = 120;
    public string TwilioRecordingsFolder { get; set; } = "";
    public bool EnableAppsIntegration { get; set; } = true;
    public bool VlcEnabled { get; set; } = false;
    public bool SevenZipEnabled { get; set; } = false;
    public bool FfmpegEnabled { get; set; } = false;
    public bool VsCodeEnabled { get; set; } = false;
    public bool PhotoshopEnabled { get; set; } = false;
    public bool IllustratorEnabled { get; set; } = false;
    public bool MicrosoftToDoEnabled { get; set; } = false;
    public bool TeamsEnabled { get; set; } = false;
    public string MicrosoftGraphToken { get; set; } = string.Empty;
    public string ChatFontFamily { get; set; } = "Segoe UI";
    public int ChatFontSize { get; set; } = 17;
    public string PreferredUiMode { get; set; } = "panel";
    public string OverlayAccentColor { get; set; } = "#FF6600";
    public int OverlayFontSize { get; set; } = 18;
    public int OverlayHideDelayMs { get; set; } = Constants.DefaultOverlayHideDelayMs;
    /// <summary>
    /// Constants.OverlayWidth is a double and this cast truncates it, so 600.0 becomes 600.
    /// </summary>
    public int OverlayWidth { get; set; } = (int)Constants.OverlayWidth;
    /// <summary>
    /// 1.0 means fully opaque.
    /// </summary>
    public double OverlayOpacity { get; set; } = 1.0;
    public string LocalAiModel { get; set; } = "";
    /// <summary>
    /// Defaults to the local model server address from Constants.
    /// </summary>
    public string OllamaEndpoint { get; set; } = Constants.OllamaDefaultEndpoint;
    public bool OllamaAutoStart { get; set; } = true;
    public string VlcPath { get; set; } = string.Empty;
    public string SevenZipPath { get; set; } = string.Empty;
    public string FfmpegPath { get; set; } = string.Empty;
}
