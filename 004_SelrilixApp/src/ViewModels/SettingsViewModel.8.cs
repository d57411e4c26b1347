using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using Selrilix.App.Dialogs;
using Selrilix.App.Features.Startup;
using Selrilix.App.Services;
using Selrilix.Core.Models;
using Selrilix.Core.Models.Agents;
using Selrilix.Core.Plugins;
using Selrilix.Plugins.Rpc;
using Selrilix.Services;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // ── WhatsApp ────────────────────────────────────────────────────────────

    [ObservableProperty] private string _whatsAppStatusText = string.Empty;
    [ObservableProperty] private bool _whatsAppIsConfigured;

    // ── Twilio ─────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _twilioEnabled;
    [ObservableProperty] private string _twilioAccountSid = string.Empty;
    [ObservableProperty] private string _twilioAuthToken = string.Empty;
    [ObservableProperty] private string _twilioPhoneNumber = string.Empty;
    [ObservableProperty] private int _twilioWebhookPort = 5050;
    [ObservableProperty] private bool _twilioAllowOutgoing;
    [ObservableProperty] private string _twilioAllowedCallers = string.Empty;
    [ObservableProperty] private bool _twilioAutoTunnel = true;
    /// <summary>
    /// The default voice mode is "realtime"; other values are interpreted elsewhere.
    /// </summary>
    [ObservableProperty] private string _twilioVoiceMode = "realtime";
    [ObservableProperty] private string _twilioCustomPrompt = string.Empty;
    [ObservableProperty] private string _twilioVoice = "cedar";
    [ObservableProperty] private bool _twilioSendCallSummary;
    [ObservableProperty] private int _twilioMaxCallDuration;
    [ObservableProperty] private bool _twilioRecordCalls;
    [ObservableProperty] private string _twilioRecordingsFolder = string.Empty;
    [ObservableProperty] private string _twilioStatusText = string.Empty;
    [ObservableProperty] private bool _twilioIsConfigured;

    // ── Features ───────────────────────────────────────────────────────────

    [ObservableProperty] private bool _enableCliAgents;
    [ObservableProperty] private bool _enableNotifications;
    [ObservableProperty] private bool _enableScheduler;
    [ObservableProperty] private bool _requireConfirmationForScheduledActions;
    [ObservableProperty] private bool _enableProactiveAssistant;
    [ObservableProperty] private bool _enablePlugins;

    partial void OnOpenAiApiKeyChanged(string value)
    {
        // The key is stored only in protected form; the plain value stays on the view-model
        // property. The save is fire-and-forget, so a failed save is not reported here.
        _settingsService.Current.OpenAiApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        // HasOpenAiKey has no backing field of its own, so bindings must be told it changed.
        OnPropertyChanged(nameof(HasOpenAiKey));
        // Which plugin-creation agents are offered depends on which provider keys exist, so the
        // list is rebuilt on every key change.
        RefreshAvailablePluginCreationAgents();

        // Cancel the previous validation first so a slower check of an older key cannot finish
        // last and overwrite OpenAiKeyValid. Each change gets its own token source, which the
        // validation receives.
        _openAiValidationCts?.Cancel();
        _openAiValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("openai", value, v => OpenAiKeyValid = v, _openAiValidationCts);
    }

    partial void OnAnthropicApiKeyChanged(string value)
    {
        _settingsService.Current.AnthropicApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        OnPropertyChanged(nameof(HasAnthropicKey));
        RefreshAvailablePluginCreationAgents();

        // Same cancel-then-replace pattern as for OpenAI: only the latest key's check may set
        // AnthropicKeyValid.
        _anthropicValidationCts?.Cancel();
        _anthropicValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("anthropic", value, v => AnthropicKeyValid = v, _anthropicValidationCts);
    }

    partial void OnGoogleApiKeyChanged(string value)
    {
        _settingsService.Current.GoogleApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        OnPropertyChanged(nameof(HasGoogleKey));
        RefreshAvailablePluginCreationAgents();

        // Only the most recent Google key's check is allowed to set GoogleKeyValid.
        _googleValidationCts?.Cancel();
        _googleValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("google", value, v => GoogleKeyValid = v, _googleValidationCts);
    }

    /// <summary>
    /// ElevenLabs does not refresh the plugin-creation agents, unlike the other three keys, so it
    /// is not one of the agents offered.
    /// </summary>
    partial void OnElevenLabsApiKeyChanged(string value)
    {
        _settingsService.Current.ElevenLabsApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        OnPropertyChanged(nameof(HasElevenLabsKey));

        // Cancelling the prior token keeps an older, slower ElevenLabs check from overwriting the
        // result for the current key.
        _elevenLabsValidationCts?.Cancel();
        _elevenLabsValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("elevenlabs", value, v => ElevenLabsKeyValid = v, _elevenLabsValidationCts);
    }

    // ── Plugins ─────────────────────────────────────────────────────────────

    [ObservableProperty] private string _pluginCreationAgent = "openai";
    [ObservableProperty] private bool _watchPluginCreation;

    // ── Repo Plugin Search ──────────────────────────────────────────────────

    [ObservableProperty] private string _repoSearchQuery = string.Empty;
    [ObservableProperty] private bool _isRepoSearching;
    [ObservableProperty] private string _repoInstallStatus = string.Empty;
}
