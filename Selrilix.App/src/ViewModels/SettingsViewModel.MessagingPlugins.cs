/*
 * Mirrors the messaging-channel settings into bindable properties and manages plugins, repository
 * installs and stored credentials for the settings screen. Each messaging channel's status is
 * derived from `_settingsService.Current`, and each Disconnect method clears that channel's
 * fields, starts a save and then re-derives every status from the same in-memory settings.
 * Installing, removing and trust changes all lead back to `RefreshPluginsAsync`, which rebuilds
 * `InstalledPlugins` from plugin discovery and the trusted-name list in settings. Credential edits
 * go through the credential service and then reload `Credentials` in full.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// A channel counts as configured only when its enabled flag is on and every required field is
    /// non-empty. Telegram, Discord and Signal need two fields, while WhatsApp and Twilio need
    /// three. For example, Telegram enabled with a token but an empty chat ID shows NotConfigured.
    /// </summary>
    public void RefreshMessagingStatuses()
    {
        var s = _settingsService.Current;

        // Emptiness is tested on the stored values before `Unprotect` runs further down, so the
        // status depends only on whether something was saved.
        var tgToken = !string.IsNullOrEmpty(s.TelegramBotToken);
        var tgChat = !string.IsNullOrEmpty(s.TelegramOwnerChatId);
        TelegramIsConfigured = s.TelegramEnabled && tgToken && tgChat;
        TelegramStatusText = TelegramIsConfigured
            ? Helpers.Loc.Get("S.Wizard.Status.Connected") + " (Chat ID: " + s.TelegramOwnerChatId + ")"
            : Helpers.Loc.Get("S.Wizard.Status.NotConfigured");

        var dcToken = !string.IsNullOrEmpty(s.DiscordBotToken);
        var dcUser = !string.IsNullOrEmpty(s.DiscordOwnerUserId);
        DiscordIsConfigured = s.DiscordEnabled && dcToken && dcUser;
        DiscordStatusText = DiscordIsConfigured
            ? Helpers.Loc.Get("S.Wizard.Status.Connected") + " (User ID: " + s.DiscordOwnerUserId + ")"
            : Helpers.Loc.Get("S.Wizard.Status.NotConfigured");

        var sgPhone = !string.IsNullOrEmpty(s.SignalPhoneNumber);
        var sgOwner = !string.IsNullOrEmpty(s.SignalOwnerNumber);
        SignalIsConfigured = s.SignalEnabled && sgPhone && sgOwner;
        SignalStatusText = SignalIsConfigured
            ? Helpers.Loc.Get("S.Wizard.Status.Connected") + " (" + s.SignalPhoneNumber + ")"
            : Helpers.Loc.Get("S.Wizard.Status.NotConfigured");

        var waToken = !string.IsNullOrEmpty(s.WhatsAppAccessToken);
        var waPhoneId = !string.IsNullOrEmpty(s.WhatsAppPhoneNumberId);
        var waOwner = !string.IsNullOrEmpty(s.WhatsAppOwnerNumber);
        // The webhook port and verify token play no part in the WhatsApp status.
        WhatsAppIsConfigured = s.WhatsAppEnabled && waToken && waPhoneId && waOwner;
        WhatsAppStatusText = WhatsAppIsConfigured
            ? Helpers.Loc.Get("S.Wizard.Status.Connected") + " (" + s.WhatsAppOwnerNumber + ")"
            : Helpers.Loc.Get("S.Wizard.Status.NotConfigured");

        var twSid = !string.IsNullOrEmpty(s.TwilioAccountSid);
        var twToken = !string.IsNullOrEmpty(s.TwilioAuthToken);
        var twPhone = !string.IsNullOrEmpty(s.TwilioPhoneNumber);
        // Port, voice and recording options do not affect the Twilio status.
        TwilioIsConfigured = s.TwilioEnabled && twSid && twToken && twPhone;
        TwilioStatusText = TwilioIsConfigured
            ? Helpers.Loc.Get("S.Wizard.Status.Connected") + " (" + s.TwilioPhoneNumber + ")"
            : Helpers.Loc.Get("S.Wizard.Status.NotConfigured");

        // Property Bindings updaten
        EnableMessaging = s.EnableMessaging;

        // Token and account fields pass through `_protector.Unprotect` before reaching the bound
        // properties, while IDs, numbers and options are copied as stored.
        TelegramEnabled = s.TelegramEnabled;
        TelegramBotToken = _protector.Unprotect(s.TelegramBotToken);
        TelegramOwnerChatId = s.TelegramOwnerChatId;

        DiscordEnabled = s.DiscordEnabled;
        DiscordBotToken = _protector.Unprotect(s.DiscordBotToken);
        DiscordOwnerUserId = s.DiscordOwnerUserId;

        SignalEnabled = s.SignalEnabled;
        SignalPhoneNumber = s.SignalPhoneNumber;
        SignalOwnerNumber = s.SignalOwnerNumber;

        WhatsAppEnabled = s.WhatsAppEnabled;
        WhatsAppAccessToken = _protector.Unprotect(s.WhatsAppAccessToken);
        WhatsAppPhoneNumberId = s.WhatsAppPhoneNumberId;
        WhatsAppOwnerNumber = s.WhatsAppOwnerNumber;
        WhatsAppWebhookPort = s.WhatsAppWebhookPort;
        WhatsAppVerifyToken = s.WhatsAppVerifyToken;

        TwilioEnabled = s.TwilioEnabled;
        TwilioAccountSid = _protector.Unprotect(s.TwilioAccountSid);
        TwilioAuthToken = _protector.Unprotect(s.TwilioAuthToken);
        TwilioPhoneNumber = s.TwilioPhoneNumber;
        TwilioWebhookPort = s.TwilioWebhookPort;
        TwilioAllowOutgoing = s.TwilioAllowOutgoing;
        TwilioAllowedCallers = s.TwilioAllowedCallers;
        TwilioAutoTunnel = s.TwilioAutoTunnel;
        TwilioVoiceMode = s.TwilioVoiceMode;
        TwilioCustomPrompt = s.TwilioCustomPrompt;
        TwilioVoice = s.TwilioVoice;
        TwilioSendCallSummary = s.TwilioSendCallSummary;
        TwilioRecordCalls = s.TwilioRecordCalls;
        TwilioRecordingsFolder = s.TwilioRecordingsFolder;
    }

    /// <summary>
    /// The save is started but not awaited, so its failures are not seen here. The refresh reads
    /// the already-cleared in-memory settings, so the UI changes at once.
    /// </summary>
    public void DisconnectTelegram()
    {
        var s = _settingsService.Current;
        s.TelegramBotToken = string.Empty;
        s.TelegramOwnerChatId = string.Empty;
        s.TelegramEnabled = false;
        _ = _settingsService.SaveAsync();
        RefreshMessagingStatuses();
    }

    public void DisconnectDiscord()
    {
        var s = _settingsService.Current;
        s.DiscordBotToken = string.Empty;
        s.DiscordOwnerUserId = string.Empty;
        s.DiscordEnabled = false;
        _ = _settingsService.SaveAsync();
        RefreshMessagingStatuses();
    }

    public void DisconnectSignal()
    {
        var s = _settingsService.Current;
        s.SignalPhoneNumber = string.Empty;
        s.SignalOwnerNumber = string.Empty;
        s.SignalEnabled = false;
        _ = _settingsService.SaveAsync();
        RefreshMessagingStatuses();
    }

    /// <summary>
    /// The verify token is cleared as well, but the webhook port is kept.
    /// </summary>
    public void DisconnectWhatsApp()
    {
        var s = _settingsService.Current;
        s.WhatsAppAccessToken = string.Empty;
        s.WhatsAppPhoneNumberId = string.Empty;
        s.WhatsAppOwnerNumber = string.Empty;
        s.WhatsAppVerifyToken = string.Empty;
        s.WhatsAppEnabled = false;
        _ = _settingsService.SaveAsync();
        RefreshMessagingStatuses();
    }

    /// <summary>
    /// Allowed callers and the outgoing-call flag are reset too, while voice, tunnel and recording
    /// options stay as they were.
    /// </summary>
    public void DisconnectTwilio()
    {
        var s = _settingsService.Current;
        s.TwilioAccountSid = string.Empty;
        s.TwilioAuthToken = string.Empty;
        s.TwilioPhoneNumber = string.Empty;
        s.TwilioAllowedCallers = string.Empty;
        s.TwilioAllowOutgoing = false;
        s.TwilioEnabled = false;
        _ = _settingsService.SaveAsync();
        RefreshMessagingStatuses();
    }

    /// <summary>
    /// This is recomputed on each read, and the handler below raises the change notification so
    /// bindings read it again when the collection changes.
    /// </summary>
    public bool HasNoPlugins => InstalledPlugins.Count == 0;

    private void OnInstalledPluginsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasNoPlugins));
    }

    public bool HasRepoResults => RepoResults.Count > 0;

    public bool HasNoCredentials => Credentials.Count == 0;

    private void OnCredentialsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasNoCredentials));
    }

    /// <summary>
    /// The list is rebuilt with "auto" always first, followed by one entry per provider key that is
    /// present. For example, if only the OpenAI key is set, the list holds "auto" and "Codex".
    /// </summary>
    private void RefreshAvailablePluginCreationAgents()
    {
        var current = PluginCreationAgent;
        AvailablePluginCreationAgents.Clear();
        AvailablePluginCreationAgents.Add(new PluginCreationAgentOption(
            "auto", Helpers.Loc.Get("S.Plugins.CreationAgentAuto")));
        if (HasAnthropicKey)
            AvailablePluginCreationAgents.Add(new PluginCreationAgentOption("claude", "Claude"));
        if (HasOpenAiKey)
            AvailablePluginCreationAgents.Add(new PluginCreationAgentOption("codex", "Codex"));
        if (HasGoogleKey)
            AvailablePluginCreationAgents.Add(new PluginCreationAgentOption("gemini", "Gemini"));
        // A previously chosen agent whose key has since been removed falls back to "auto".
        // `current` is captured before Clear, which can make the bound ComboBox reset the
        // selection, so the old choice is set back while it is still offered.
        PluginCreationAgent = AvailablePluginCreationAgents.Any(a => a.Tag == current) ? current : "auto";
    }

    [RelayCommand]
    private async Task RefreshPluginsAsync()
    {
        // Without a plugin service, the current list is left as it is.
        if (_pluginService is null) return;
        // The list is cleared before discovery is awaited, so it is briefly empty and
        // `HasNoPlugins` reads true during that time.
        InstalledPlugins.Clear();
        var settings = _settingsService.Current;
        var lang = settings.Language;
        var list = await _pluginService.DiscoverPluginsAsync();
        foreach (var p in list)
        {
            p.Language = lang;
            // Trust is matched by plugin name against the settings list, and every item is given
            // the current language.
            p.IsTrusted = settings.TrustedPlugins.Contains(p.Name);
            InstalledPlugins.Add(p);
        }
    }

    /// <summary>
    /// The visible item is updated first so its binding reflects the change right away. The
    /// settings list then gains the name only if it is missing, which avoids duplicates. The save
    /// is awaited, so its exceptions reach the caller.
    /// </summary>
    public async Task TogglePluginTrustAsync(string name, bool trusted)
    {
        var plugin = InstalledPlugins.FirstOrDefault(p => p.Name == name);
        if (plugin is not null) plugin.IsTrusted = trusted;

        var list = _settingsService.Current.TrustedPlugins;
        if (trusted && !list.Contains(name))
            list.Add(name);
        else if (!trusted)
            list.Remove(name);

        await _settingsService.SaveAsync();
    }

    [RelayCommand]
    private async Task RemovePluginAsync(string name)
    {
        // An empty name does nothing, which avoids a service call for a blank selection.
        if (_pluginService is null || string.IsNullOrEmpty(name)) return;
        try
        {
            await _pluginService.RemovePluginAsync(name);
            await RefreshPluginsAsync();
        }
        catch (Exception ex)
        {
            // The list is reloaded to show what is really installed, and the failure is shown.
            await RefreshPluginsAsync();
            MessageBox.Show(ex.Message, "Selrilix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SearchRepoAsync()
    {
        if (_pluginRepositoryService is null) return;
        // The query is trimmed and must keep at least three characters. For example, "ab " becomes
        // "ab" with length 2, so the method returns and leaves the earlier results and status
        // untouched.
        var query = (RepoSearchQuery ?? "").Trim();
        if (query.Length < 3) return;

        IsRepoSearching = true;
        RepoInstallStatus = string.Empty;
        try
        {
            // Results are cleared inside the try, so a failed search leaves the list empty rather
            // than stale, with the failure in the status line.
            RepoResults.Clear();
            var entries = await _pluginRepositoryService.SearchAsync(query);
            foreach (var e in entries)
                RepoResults.Add(e);
        }
        catch (Exception ex)
        {
            RepoInstallStatus = $"Failed: {ex.Message}";
        }
        finally
        {
            // Resetting the flag in finally means a thrown search still ends the busy state.
            IsRepoSearching = false;
        }
    }

    [RelayCommand]
    private async Task InstallFromRepoAsync(string slug)
    {
        if (_pluginRepositoryService is null || string.IsNullOrEmpty(slug)) return;
        // Progress and outcome are reported through `RepoInstallStatus` instead of a dialog.
        RepoInstallStatus = $"Installing {slug}...";
        try
        {
            await _pluginRepositoryService.DownloadAndInstallAsync(slug);
            RepoInstallStatus = $"{slug} installed ✓";
            // A failure while reloading is caught below as well, so "Failed" can replace the
            // "installed" message even after the install succeeded.
            await RefreshPluginsAsync();
        }
        catch (Exception ex)
        {
            RepoInstallStatus = $"Failed: {ex.Message}";
        }
    }

    /// <summary>
    /// ok is true only when the build reports ready. Otherwise the error is the build's
    /// `LastError`, or the exception message if the build threw.
    /// </summary>
    public async Task<(bool ok, string? error)> RebuildPluginWithResultAsync(string name)
    {
        if (_pluginService is null) return (false, "Plugin service unavailable");
        try
        {
            var info = await _pluginService.BuildPluginAsync(name);
            return info.IsReady ? (true, null) : (false, info.LastError);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Plugins are discovered again to learn whether this one has a build step. An unknown name
    /// gives null, which skips the build but still pings. `buildOk` is true whenever the build was
    /// skipped or reported ready, and `pingOk` and the message come from the ping.
    /// </summary>
    public async Task<(bool buildOk, bool pingOk, string? message)> RebuildOrTestPluginAsync(string name)
    {
        if (_pluginService is null) return (false, false, "Plugin service unavailable");
        try
        {
            var plugins = await _pluginService.DiscoverPluginsAsync();
            var plugin = plugins.FirstOrDefault(p => p.Name == name);

            if (plugin?.HasBuildStep == true)
            {
                // A failed build returns before pinging, reporting `pingOk` as false.
                var info = await _pluginService.BuildPluginAsync(name);
                if (!info.IsReady)
                    return (false, false, info.LastError);
            }

            var (pingOk, output) = await _pluginService.PingPluginAsync(name);
            return (true, pingOk, output);
        }
        catch (Exception ex) { return (false, false, ex.Message); }
    }

    public void RefreshCredentials()
    {
        // Clearing comes before the service check, so a missing service leaves an empty list.
        Credentials.Clear();
        if (_credentialService is null) return;
        foreach (var c in _credentialService.GetAll())
            Credentials.Add(c);
    }

    public void SaveCredential(Credential credential)
    {
        // When no service exists nothing is stored, but the list is still reloaded.
        _credentialService?.Save(credential);
        RefreshCredentials();
    }

    [RelayCommand]
    private void RemoveCredential(string name)
    {
        _credentialService?.Delete(name);
        // Approvals are stored as entries ending in a colon plus the credential name, so every
        // plugin's approval of this credential is dropped. For example, name "github" removes
        // "myplugin:github" but keeps "myplugin:gitlab".
        _settingsService.Current.ApprovedPluginCredentials.RemoveAll(k =>
            k.EndsWith(":" + name));
        // The save is not awaited, matching the Disconnect methods, and the list is reloaded right
        // after.
        _ = _settingsService.SaveAsync();
        RefreshCredentials();
    }
}
