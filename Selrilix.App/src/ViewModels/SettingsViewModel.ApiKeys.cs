/*
 * Reacts to edits of four provider API keys, each handler in the same order: it stores the
 * protected key on the shared settings, starts a save without awaiting it, re-announces the
 * matching Has...Key property, then revalidates in the background. Each provider has its own
 * cancellation source, so a new edit cancels only that provider's pending check.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    partial void OnOpenAiApiKeyChanged(string value)
    {
        _settingsService.Current.OpenAiApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        OnPropertyChanged(nameof(HasOpenAiKey));
        RefreshAvailablePluginCreationAgents();

        // Cancelling the old source before replacing it signals the check for the previous key
        // value to stop; the callback writes the result to OpenAiKeyValid.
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

        _googleValidationCts?.Cancel();
        _googleValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("google", value, v => GoogleKeyValid = v, _googleValidationCts);
    }

    /// <summary>
    /// Unlike the other three handlers, this one does not refresh the plugin-creation agent list.
    /// </summary>
    partial void OnElevenLabsApiKeyChanged(string value)
    {
        _settingsService.Current.ElevenLabsApiKey = _protector.Protect(value);
        _ = _settingsService.SaveAsync();
        OnPropertyChanged(nameof(HasElevenLabsKey));

        _elevenLabsValidationCts?.Cancel();
        _elevenLabsValidationCts = new CancellationTokenSource();
        _ = ValidateApiKeyAsync("elevenlabs", value, v => ElevenLabsKeyValid = v, _elevenLabsValidationCts);
    }
}
