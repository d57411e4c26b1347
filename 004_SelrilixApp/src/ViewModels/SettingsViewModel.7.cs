namespace Selrilix.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Selrilix.Core.Models;

/// <summary>
/// ViewModel for the Settings panel.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Status text of the Ollama check.
    /// </summary>
    [ObservableProperty]
    private string _ollamaStatusText = "Checking Ollama...";

    /// <summary>
    /// Hardware analysis result text.
    /// </summary>
    [ObservableProperty]
    private string _hardwareInfoText = "Click 'Analyze Hardware' to detect system capabilities.";

    /// <summary>
    /// True while hardware analysis is in progress.
    /// </summary>
    [ObservableProperty]
    private bool _isAnalyzingHardware;

    /// <summary>
    /// True while Ollama is being installed.
    /// </summary>
    [ObservableProperty]
    private bool _isInstallingOllama;

    /// <summary>
    /// Live status text during Ollama install.
    /// </summary>
    [ObservableProperty]
    private string _ollamaInstallStatus = string.Empty;

    /// <summary>
    /// Status text during model pull.
    /// </summary>
    [ObservableProperty]
    private string _modelPullStatus = string.Empty;

    /// <summary>
    /// Model pull progress (0-100). -1 for indeterminate.
    /// </summary>
    [ObservableProperty]
    private double _modelPullProgress;

    /// <summary>
    /// True while a model download is in progress.
    /// </summary>
    [ObservableProperty]
    private bool _isPullingModel;

    /// <summary>
    /// Gets or sets the Ollama HTTP endpoint URL. Setting fires endpoint-changed logic.
    /// </summary>
    [ObservableProperty]
    private string _ollamaEndpoint
    = "http://localhost:11434";

    /// <summary>
    /// Gets or sets whether Selrilix should auto-start Ollama at launch.
    /// </summary>
    [ObservableProperty]
    private bool _ollamaAutoStart;

    /// <summary>
    /// Gets or sets the selected local AI model for quick edits.
    /// </summary>
    [ObservableProperty]
    private AiModelInfo? _selectedLocalAiModel;

    /// <summary>
    /// Gets or sets whether messaging intake channels are enabled.
    /// </summary>
    [ObservableProperty]
    private bool _enableMessaging;

    // ---- Telegram ---------------------------------------------------------

    /// <summary>Gets or sets whether the Telegram bot adapter is enabled.</summary>
    [ObservableProperty]
    private bool _telegramEnabled;

    /// <summary>Gets or sets the Telegram bot token.</summary>
    [ObservableProperty]
    private string _telegramBotToken = string.Empty;

    /// <summary>
    /// Gets or sets the Telegram chat ID of the owner.
    /// </summary>
    [ObservableProperty]
    private string _telegramOwnerChatId = string.Empty;

    // ---- Discord ----------------------------------------------------------

    /// <summary>Gets or sets whether the Discord bot adapter is enabled.</summary>
    [ObservableProperty]
    private bool _discordEnabled;

    /// <summary>Gets or sets the Discord bot token.</summary>
    [ObservableProperty]
    private string _discordBotToken = string.Empty;

    /// <summary>Gets or sets the Discord user ID of the primary owner.</summary>
    [ObservableProperty]
    private string _discordOwnerUserId = string.Empty;

    // ---- Signal -----------------------------------------------------------

    /// <summary>Gets or sets whether the Signal REST adapter is enabled.</summary>
    [ObservableProperty]
    private bool _signalEnabled;

    /// <summary>Gets or sets the phone number registered on signal-cli-rest-api.</summary>
    [ObservableProperty]
    private string _signalPhoneNumber = string.Empty;

    /// <summary>Gets or sets the owner's phone number for Signal.</summary>
    [ObservableProperty]
    private string _signalOwnerNumber = string.Empty;

    // ---- WhatsApp (Cloud API) --------------------------------------------

    /// <summary>Gets or sets whether the WhatsApp Cloud API adapter is enabled.</summary>
    [ObservableProperty]
    private bool _whatsAppEnabled;

    /// <summary>Gets or sets the WhatsApp Cloud API access token.</summary>
    [ObservableProperty]
    private string _whatsAppAccessToken = string.Empty;

    /// <summary>Gets or sets the WhatsApp Cloud API phone number ID.</summary>
    [ObservableProperty]
    private string _whatsAppPhoneNumberId = string.Empty;

    /// <summary>Gets or sets the owner's phone number for WhatsApp.</summary>
    [ObservableProperty]
    private string _whatsAppOwnerNumber = string.Empty;

    /// <summary>Gets or sets the port on which the embedded webhook listener binds.</summary>
    [ObservableProperty]
    private int _whatsAppWebhookPort = 5680;

    /// <summary>Gets or sets the Meta-configured verify token shared with the webhook.</summary>
    [ObservableProperty]
    private string _whatsAppVerifyToken = string.Empty;

    // ---- Status display text (UI-bound read-only strings) -----------------

    /// <summary>Gets a UI-bindable Telegram configuration status message.</summary>
    [ObservableProperty]
    private string _telegramStatusText = "Not configured.";

    /// <summary>Gets whether the Telegram channel currently has a bot token saved.</summary>
    [ObservableProperty]
    private bool _telegramIsConfigured;

    /// <summary>Gets a UI-bindable Discord configuration status message.</summary>
    [ObservableProperty]
    private string _discordStatusText = "Not configured.";

    /// <summary>Gets whether the Discord channel currently has a bot token saved.</summary>
    [ObservableProperty]
    private bool _discordIsConfigured;

    /// <summary>Gets a UI-bindable Signal configuration status message.</summary>
    [ObservableProperty]
    private string _signalStatusText = "Not configured.";

    /// <summary>Gets whether the Signal channel currently has base URL + phone saved.</summary>
    [ObservableProperty]
    private bool _signalIsConfigured;
}
