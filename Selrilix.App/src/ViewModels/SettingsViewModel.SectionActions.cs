/*
 * Implements the settings screen's section actions. It rebuilds the voice option lists after a
 * language change, downloads a local speech model and shows or replaces the license key. It also
 * edits the stored user memory, keeps the allowed-folder list and drives local AI setup through
 * _ollamaService. Most long commands set a busy flag before awaiting a service and clear it in a
 * finally block, so bound controls can show progress. Memory edits change observable string lists
 * first, then write them back by reloading the stored memory and overwriting its lists. Local AI
 * state comes from RefreshOllamaStatusCoreAsync and RefreshInstalledModelsAsync, which raise
 * change notifications for the computed readiness properties.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.App.Helpers;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.Services.Security;
using Selrilix.Services.Voice;
using System.Net.Http;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Refreshes the localized option-label collections after a language switch. The free-form
    /// properties (SttProvider, TtsProvider…) can stay as IDs, but the underlying *Providers
    /// collections must be rebuilt so the visible label matches the current language.
    /// </summary>
    public void RebuildLocalizedCollections()
    {
        // STT
        var sttProvider = SttProvider;
        // Selections are read before the lists are cleared so they can be reassigned afterwards.
        // Only the Whisper file name is kept, because the rebuild throws away the old option
        // objects.
        var ttsProvider = TtsProvider;
        var currentWhisper = SelectedWhisperModel?.FileName;

        // Option IDs stay fixed while only some labels come from Loc.Get, so a stored provider ID
        // still matches an entry after the rebuild.
        SttProviders.Clear();
        SttProviders.Add(new ProviderOption("whisper-cloud", "Whisper Cloud (OpenAI)"));
        SttProviders.Add(new ProviderOption("whisper-local", Loc.Get("S.Voice.SttWhisperLocal")));

        TtsProviders.Clear();
        TtsProviders.Add(new ProviderOption("none", Loc.Get("S.Voice.TtsNone")));
        TtsProviders.Add(new ProviderOption("openai", "OpenAI TTS"));
        TtsProviders.Add(new ProviderOption("elevenlabs", "ElevenLabs"));
        TtsProviders.Add(new ProviderOption("windows", "Windows TTS"));

        // Whisper options are created as new objects, so the old SelectedWhisperModel instance is
        // no longer in the list; it is matched back by FileName below.
        WhisperModels.Clear();
        WhisperModels.Add(new WhisperModelOption("ggml-base.bin", Loc.Get("S.Voice.WhisperBase")));
        WhisperModels.Add(new WhisperModelOption("ggml-small.bin", Loc.Get("S.Voice.WhisperSmall")));
        WhisperModels.Add(new WhisperModelOption("ggml-medium.bin", Loc.Get("S.Voice.WhisperMedium")));
        WhisperModels.Add(new WhisperModelOption("ggml-large-v3.bin", Loc.Get("S.Voice.WhisperLarge")));

        // Setter'ları tetikle (selection ListBox'ı güncellesin)
        SttProvider = sttProvider;
        TtsProvider = ttsProvider;
        // With no previous model the selection is left untouched; a file name missing from the new
        // list makes FirstOrDefault return null.
        if (currentWhisper is not null)
            SelectedWhisperModel = WhisperModels.FirstOrDefault(m => m.FileName == currentWhisper);
    }

    /// <summary>
    /// Downloads the selected model file into Constants.ModelsFolder, stores its path and then
    /// calls RestartApp on the running App. The flag check makes a second call during a download
    /// return at once.
    /// </summary>
    [RelayCommand]
    private async Task DownloadWhisperModelAsync()
    {
        if (IsDownloadingWhisperModel) return;

        var model = SelectedWhisperModel;
        if (model is null) return;

        IsDownloadingWhisperModel = true;
        WhisperDownloadProgress = 0;

        try
        {
            var downloader = new WhisperModelDownloader(_httpClientFactory);
            var url = $"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{model.FileName}";
            var targetPath = Path.Combine(Constants.ModelsFolder, model.FileName);

            // Progress<double> posts each report to the context captured when it is created, so
            // WhisperDownloadProgress is set on the thread that started the command, on whatever
            // scale the downloader reports.
            var progress = new Progress<double>(p => WhisperDownloadProgress = p);

            await downloader.DownloadAsync(url, targetPath, progress, CancellationToken.None);

            WhisperLocalModelPath = targetPath;
            // WhisperModelInstalled is computed from the path and the disk and has no setter, so
            // its notification is raised by hand.
            OnPropertyChanged(nameof(WhisperModelInstalled));

            ((App)Application.Current).RestartApp(true);
        }
        catch (Exception ex)
        {
            // Any failure is shown in a dialog and the restart call is skipped; the finally block
            // clears the busy flag in both cases.
            MessageBox.Show(ex.Message, "Selrilix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsDownloadingWhisperModel = false;
        }
    }

    /// <summary>
    /// Sets the voice ID and its display name together so the pair stays consistent.
    /// </summary>
    public void SetVoice(string voiceId, string voiceName)
    {
        TtsVoiceId = voiceId;
        TtsVoiceName = voiceName;
    }

    /// <summary>
    /// True only for the openai and elevenlabs IDs; none and windows get no picker.
    /// </summary>
    public bool HasVoicePicker => TtsProvider == "openai" || TtsProvider == "elevenlabs";

    /// <summary>
    /// Checks the disk on every read, so a file deleted after download reads as not installed the
    /// next time this is evaluated.
    /// </summary>
    public bool WhisperModelInstalled =>
        !string.IsNullOrEmpty(WhisperLocalModelPath) && File.Exists(WhisperLocalModelPath);

    /// <summary>
    /// Matches a stored path to an option by file name only, so a path ending in ggml-medium.bin
    /// selects the medium option from any folder. An empty path or an unknown name falls back to
    /// ggml-small.bin, and First throws if that entry is not in WhisperModels.
    /// </summary>
    private WhisperModelOption ResolveWhisperModel(string modelPath)
    {
        if (!string.IsNullOrEmpty(modelPath))
        {
            var fileName = Path.GetFileName(modelPath);
            var match = WhisperModels.FirstOrDefault(m => m.FileName == fileName);
            if (match is not null) return match;
        }
        return WhisperModels.First(m => m.FileName == "ggml-small.bin");
    }

    /// <summary>
    /// Only openai IDs are looked up in TtsVoiceInfo.OpenAiVoices. For any other provider, or an
    /// unknown openai ID, the ID itself is the name, and an empty ID gives an empty name.
    /// </summary>
    private static string ResolveVoiceName(string provider, string voiceId)
    {
        if (string.IsNullOrEmpty(voiceId)) return string.Empty;
        return provider switch
        {
            "openai" => TtsVoiceInfo.OpenAiVoices.FirstOrDefault(v => v.Id == voiceId)?.Name ?? voiceId,
            _ => voiceId
        };
    }

    /// <summary>
    /// Fills the license panel with the hardware ID, the app version and a masked key. With a
    /// stored key it sets a checking status and starts ValidateLicenseAsync without awaiting it, so
    /// the panel shows at once and the status changes when validation ends.
    /// </summary>
    private void RefreshLicenseInfo()
    {
        LicenseHwid = _licenseService?.GetHardwareId() ?? string.Empty;
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        AppVersion = version is not null
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "0.0.0";

        var encryptedKey = _settingsService.Current.LicenseKey;
        if (!string.IsNullOrEmpty(encryptedKey))
        {
            // The key is kept protected in settings and is unprotected here only to build the
            // mask.
            var key = _protector.Unprotect(encryptedKey);
            // Keys longer than 8 keep their first and last four characters: a 20-character key
            // shows 4 characters, 12 asterisks, then 4. Keys of 8 or fewer are fully masked, and
            // an empty result gives an empty mask.
            MaskedLicenseKey = string.IsNullOrEmpty(key)
                ? ""
                : key.Length > 8
                    ? key[..4] + new string('*', key.Length - 8) + key[^4..]
                    : new string('*', key.Length);
        }
        else
        {
            // Without a stored key, tier and expiry are cleared and no validation starts.
            MaskedLicenseKey = "";
            LicenseStatus = Loc.Get("S.License.NotActivated");
            LicenseTier = "";
            LicenseExpiryDate = "";
            return;
        }

        LicenseStatus = Loc.Get("S.License.Checking");
        _ = ValidateLicenseAsync();
    }

    /// <summary>
    /// Turns a validation result into status, tier and expiry text. The codes expired and
    /// network_error get localized text, and other failures prefer the service's message. An
    /// exception sets the network error status and leaves tier and expiry unchanged.
    /// </summary>
    private async Task ValidateLicenseAsync()
    {
        if (_licenseService is null) return;
        try
        {
            var result = await _licenseService.ValidateAsync();

            if (result.IsValid)
            {
                LicenseStatus = Loc.Get("S.License.Valid");
                LicenseTier = result.Tier ?? "";
                // A missing expiry shows the no-expiry label; a present one uses the current
                // culture's short date pattern.
                LicenseExpiryDate = result.ExpiryDate?.ToString("d") ?? Loc.Get("S.License.NoExpiry");
            }
            else
            {
                LicenseStatus = result.Error switch
                {
                    "expired" => Loc.Get("S.License.Expired"),
                    "network_error" => Loc.Get("S.License.NetworkError"),
                    _ => result.Message ?? Loc.Get("S.License.Invalid")
                };
                LicenseTier = "";
                LicenseExpiryDate = "";
            }
        }
        catch
        {
            LicenseStatus = Loc.Get("S.License.NetworkError");
        }
    }

    /// <summary>
    /// Opens key-entry mode with empty input and no error; CancelChangeLicenseKey resets the same
    /// three properties and closes it.
    /// </summary>
    [RelayCommand]
    private void ChangeLicenseKey()
    {
        IsChangingLicenseKey = true;
        NewLicenseKey = "";
        LicenseChangeError = "";
    }

    [RelayCommand]
    private void CancelChangeLicenseKey()
    {
        IsChangingLicenseKey = false;
        NewLicenseKey = "";
        LicenseChangeError = "";
    }

    /// <summary>
    /// Stores the trimmed key in protected form and saves settings before calling ValidateAsync. On
    /// success, entry mode closes and RefreshLicenseInfo rebuilds the panel. On failure the new key
    /// remains in settings and only an error text is shown.
    /// </summary>
    [RelayCommand]
    private async Task SaveNewLicenseKeyAsync()
    {
        var key = NewLicenseKey.Trim();
        // Whitespace-only input trims to empty and is rejected before anything is saved.
        if (string.IsNullOrEmpty(key))
        {
            LicenseChangeError = Loc.Get("S.License.EmptyKey");
            return;
        }

        IsLicenseChangeSaving = true;
        LicenseChangeError = "";

        try
        {
            _settingsService.Current.LicenseKey = _protector.Protect(key);
            await _settingsService.SaveAsync();

            // Without a license service the key is saved, but entry mode stays open and no error
            // is shown.
            if (_licenseService is not null)
            {
                var result = await _licenseService.ValidateAsync();
                if (result.IsValid)
                {
                    IsChangingLicenseKey = false;
                    NewLicenseKey = "";
                    RefreshLicenseInfo();
                }
                else
                {
                    // not_found and hwid_mismatch share the generic invalid text. Here
                    // network_error prefers the service message, while ValidateLicenseAsync always
                    // uses the localized text.
                    LicenseChangeError = result.Error switch
                    {
                        "not_found" => Loc.Get("S.License.Invalid"),
                        "hwid_mismatch" => Loc.Get("S.License.Invalid"),
                        "expired" => Loc.Get("S.License.Expired"),
                        "network_error" => result.Message ?? Loc.Get("S.License.NetworkError"),
                        _ => result.Message ?? Loc.Get("S.License.Invalid")
                    };
                }
            }
        }
        catch
        {
            // Failures from protecting, saving or validating all show the network error text.
            LicenseChangeError = Loc.Get("S.License.NetworkError");
        }
        finally
        {
            IsLicenseChangeSaving = false;
        }
    }

    // --- Memory ---

    public bool HasMemoryItems => MemoryPreferences.Count > 0 || MemoryFacts.Count > 0 || MemoryProjects.Count > 0;

    /// <summary>
    /// Replaces the three lists with the stored memory. Projects become "name: description"
    /// strings, which SaveMemoryFromCollectionsAsync parses back. A default LastUpdated gives an
    /// empty label, and any exception is ignored.
    /// </summary>
    public async Task LoadMemoryAsync()
    {
        if (_memoryService is null) return;
        try
        {
            var memory = await _memoryService.LoadMemoryAsync();
            MemoryPreferences.Clear();
            foreach (var p in memory.Preferences) MemoryPreferences.Add(p);
            MemoryFacts.Clear();
            foreach (var f in memory.Facts) MemoryFacts.Add(f);
            MemoryProjects.Clear();
            foreach (var kv in memory.Projects) MemoryProjects.Add($"{kv.Key}: {kv.Value}");
            MemoryLastUpdated = memory.LastUpdated != default
                ? Loc.Get("S.Memory.LastUpdated", memory.LastUpdated.ToLocalTime().ToString("g"))
                : string.Empty;
            // HasMemoryItems is computed from the list counts, so it is raised after they change.
            OnPropertyChanged(nameof(HasMemoryItems));
        }
        catch { }
    }

    /// <summary>
    /// Loads the stored memory so other fields keep their loaded values, then overwrites
    /// preferences, facts and projects from the lists. Each project string is split at its first
    /// colon: "Site: blog: draft" becomes key "Site" with value "blog: draft". Strings with no
    /// colon, or a colon at index 0, are dropped, and a repeated name keeps the last value.
    /// </summary>
    private async Task SaveMemoryFromCollectionsAsync()
    {
        if (_memoryService is null) return;
        var memory = await _memoryService.LoadMemoryAsync();
        memory.Preferences = [.. MemoryPreferences];
        memory.Facts = [.. MemoryFacts];
        memory.Projects.Clear();
        foreach (var item in MemoryProjects)
        {
            var idx = item.IndexOf(':');
            if (idx > 0)
                memory.Projects[item[..idx].Trim()] = item[(idx + 1)..].Trim();
        }
        await _memoryService.SaveMemoryAsync(memory);
        OnPropertyChanged(nameof(HasMemoryItems));
        // The label uses the local clock, not a value read back from storage.
        MemoryLastUpdated = Loc.Get("S.Memory.LastUpdated", DateTime.Now.ToString("g"));
    }

    /// <summary>
    /// Each remove command deletes the selected entry, clears the selection and then rewrites the
    /// whole stored memory from the lists.
    /// </summary>
    [RelayCommand]
    private async Task RemoveMemoryPreferenceAsync()
    {
        if (SelectedMemoryPreference is null) return;
        MemoryPreferences.Remove(SelectedMemoryPreference);
        SelectedMemoryPreference = null;
        await SaveMemoryFromCollectionsAsync();
    }

    [RelayCommand]
    private async Task RemoveMemoryFactAsync()
    {
        if (SelectedMemoryFact is null) return;
        MemoryFacts.Remove(SelectedMemoryFact);
        SelectedMemoryFact = null;
        await SaveMemoryFromCollectionsAsync();
    }

    [RelayCommand]
    private async Task RemoveMemoryProjectAsync()
    {
        if (SelectedMemoryProject is null) return;
        MemoryProjects.Remove(SelectedMemoryProject);
        SelectedMemoryProject = null;
        await SaveMemoryFromCollectionsAsync();
    }

    /// <summary>
    /// Each add method ignores blank input, then saves all three lists, not only the one that
    /// changed.
    /// </summary>
    public async Task AddMemoryPreferenceAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        MemoryPreferences.Add(text);
        await SaveMemoryFromCollectionsAsync();
    }

    public async Task AddMemoryFactAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        MemoryFacts.Add(text);
        await SaveMemoryFromCollectionsAsync();
    }

    public async Task AddMemoryProjectAsync(string name, string description)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // The description is not checked, so "name: " is stored with an empty value. A name that
        // contains a colon is split at that colon when saved.
        MemoryProjects.Add($"{name}: {description}");
        await SaveMemoryFromCollectionsAsync();
    }

    /// <summary>
    /// Asks the memory service to rebuild memory with the current AI provider, then reloads the
    /// lists from storage. It does nothing if either service or the provider is missing, and shows
    /// errors in a dialog.
    /// </summary>
    [RelayCommand]
    private async Task RegenerateMemoryAsync()
    {
        if (_memoryService is null || _aiProviderFactory is null) return;
        var provider = _aiProviderFactory.GetProvider();
        if (provider is null) return;

        IsRegeneratingMemory = true;
        try
        {
            var memory = await _memoryService.LoadMemoryAsync();
            await _memoryService.RegenerateMemoryAsync(memory, provider, CancellationToken.None);
            await LoadMemoryAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Selrilix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsRegeneratingMemory = false;
        }
    }

    /// <summary>
    /// Saves a new UserMemory without loading the old one, then empties the lists to match.
    /// </summary>
    [RelayCommand]
    private async Task ClearAllMemoryAsync()
    {
        if (_memoryService is null) return;
        var empty = new UserMemory();
        await _memoryService.SaveMemoryAsync(empty);
        MemoryPreferences.Clear();
        MemoryFacts.Clear();
        MemoryProjects.Clear();
        MemoryLastUpdated = string.Empty;
        OnPropertyChanged(nameof(HasMemoryItems));
    }

    /// <summary>
    /// Skips blank paths and paths already listed, ignoring case. It copies the list into settings
    /// and starts a save without awaiting it.
    /// </summary>
    [RelayCommand]
    private void AddFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return;
        if (AllowedFolders.Contains(folderPath, StringComparer.OrdinalIgnoreCase)) return;
        AllowedFolders.Add(folderPath);
        _settingsService.Current.AllowedFolders = [.. AllowedFolders];
        _ = _settingsService.SaveAsync();
    }

    /// <summary>
    /// Copies the list into settings after the removal and starts the save without awaiting it; the
    /// selection is cleared last.
    /// </summary>
    [RelayCommand]
    private void RemoveFolder()
    {
        if (SelectedAllowedFolder is null) return;
        AllowedFolders.Remove(SelectedAllowedFolder);
        _settingsService.Current.AllowedFolders = [.. AllowedFolders];
        _ = _settingsService.SaveAsync();
        SelectedAllowedFolder = null;
    }

    /// <summary>
    /// These properties are chained: IsLocalAiNotReady depends on IsLocalAiReady, which depends on
    /// IsOllamaRunning and HasLocalAiModels, so the refresh methods raise them together.
    /// </summary>
    public bool IsLocalAiProviderSelected => SelectedProvider == "local";

    public bool HasLocalAiModels => LocalAiModelOptions.Count > 0;

    public bool IsLocalAiReady => IsOllamaRunning && HasLocalAiModels;

    public bool IsLocalAiNotReady => IsLocalAiProviderSelected && !IsLocalAiReady;

    /// <summary>
    /// Runs one analysis at a time, keeps the result in _lastHardwareInfo and formats a three-line
    /// summary. VRAM and backend appear only when the reported VRAM is positive; with 0, only the
    /// GPU name shows. The same result then updates the compatibility labels.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeHardwareAsync()
    {
        if (_hardwareAnalyzer is null || IsAnalyzingHardware) return;
        IsAnalyzingHardware = true;
        HardwareInfoText = string.Empty;
        try
        {
            var hw = await _hardwareAnalyzer.AnalyzeAsync();
            _lastHardwareInfo = hw;
            var gpuInfo = hw.GpuVramMb > 0
                ? $"{hw.GpuName} ({hw.GpuVramMb} MB VRAM, {hw.GpuBackend})"
                : hw.GpuName;
            // N0 adds group separators for the current culture, so 16384 shows as 16,384 under an
            // English culture.
            HardwareInfoText = $"GPU: {gpuInfo}\n" +
                $"RAM: {hw.TotalRamMb:N0} MB ({hw.AvailableRamMb:N0} MB available)\n" +
                $"Disk: {hw.AvailableDiskMb:N0} MB available";

            UpdateModelCompatibility(hw);
        }
        catch (Exception ex)
        {
            HardwareInfoText = "Error: " + ex.Message;
        }
        finally
        {
            IsAnalyzingHardware = false;
        }
    }

    /// <summary>
    /// Installer status strings go straight into OllamaInstallStatus; after installing, the
    /// installed and running flags are checked again.
    /// </summary>
    [RelayCommand]
    private async Task InstallOllamaAsync()
    {
        if (_ollamaService is null || IsInstallingOllama) return;
        IsInstallingOllama = true;
        OllamaInstallStatus = string.Empty;
        try
        {
            var progress = new Progress<string>(status =>
            {
                OllamaInstallStatus = status;
            });
            await _ollamaService.InstallAsync(progress);
            await RefreshOllamaStatusCoreAsync();
        }
        catch (Exception ex)
        {
            OllamaInstallStatus = "Error: " + ex.Message;
        }
        finally
        {
            IsInstallingOllama = false;
        }
    }

    /// <summary>
    /// Start and stop re-read the status afterwards, so the flags come from the service's own check
    /// rather than from the command's outcome.
    /// </summary>
    [RelayCommand]
    private async Task StartOllamaAsync()
    {
        if (_ollamaService is null) return;
        try
        {
            await _ollamaService.StartAsync();
            await RefreshOllamaStatusCoreAsync();
        }
        catch (Exception ex)
        {
            OllamaStatusText = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task StopOllamaAsync()
    {
        if (_ollamaService is null) return;
        try
        {
            await _ollamaService.StopAsync();
            await RefreshOllamaStatusCoreAsync();
        }
        catch (Exception ex)
        {
            OllamaStatusText = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Concurrent runs let several models download at once. The per-model IsPulling flag blocks a
    /// second pull of the same tag, and IsPullingModel stays true while any model is pulling.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PullModelAsync(string? ollamaTag)
    {
        if (_ollamaService is null || string.IsNullOrEmpty(ollamaTag)) return;

        var modelVm = LocalAiModels.FirstOrDefault(m => m.OllamaTag == ollamaTag);
        if (modelVm is null || modelVm.IsPulling) return;

        modelVm.IsPulling = true;
        modelVm.PullProgress = 0;
        IsPullingModel = true;
        try
        {
            var progress = new Progress<double>(p =>
            {
                modelVm.PullProgress = p;
            });
            // The pull runs through Task.Run, and the Progress created above still posts its
            // updates to the captured context.
            await Task.Run(() => _ollamaService.PullModelAsync(ollamaTag, progress));
            await RefreshInstalledModelsAsync();
        }
        catch (Exception ex)
        {
            ModelPullStatus = $"Error pulling {ollamaTag}: {ex.Message}";
        }
        finally
        {
            modelVm.IsPulling = false;
            // Recomputed from all models instead of set to false, because other pulls may still be
            // running.
            IsPullingModel = LocalAiModels.Any(m => m.IsPulling);
        }
    }

    [RelayCommand]
    private async Task DeleteModelAsync(string? ollamaTag)
    {
        if (_ollamaService is null || string.IsNullOrEmpty(ollamaTag)) return;
        try
        {
            await _ollamaService.DeleteModelAsync(ollamaTag);
            await RefreshInstalledModelsAsync();
        }
        catch (Exception ex)
        {
            ModelPullStatus = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RefreshOllamaStatusAsync()
    {
        await RefreshOllamaStatusCoreAsync();
    }

    /// <summary>
    /// Loads Ollama status, model catalog, and compatibility info.
    /// </summary>
    public async Task InitializeLocalAiAsync()
    {
        if (_ollamaService is null) return;

        await RefreshOllamaStatusCoreAsync();

        // Load catalog
        var catalog = _ollamaService.GetModelCatalog();
        LocalAiModels.Clear();
        foreach (var entry in catalog)
        {
            // Every catalog entry starts as Recommended with empty text until AnalyzeHardwareAsync
            // runs UpdateModelCompatibility.
            LocalAiModels.Add(new LocalAiModelViewModel
            {
                OllamaTag = entry.OllamaTag,
                DisplayName = entry.DisplayName,
                Family = entry.Family,
                SizeText = FormatSize(entry.DiskSizeMb),
                Compatibility = ModelCompatibility.Recommended,
                CompatibilityText = ""
            });
        }

        // Installed flags and model options are matched against LocalAiModels, so this runs after
        // the catalog has filled it.
        await RefreshInstalledModelsAsync();
    }

    /// <summary>
    /// Has the service check install and running state, then copies its flags. The text is picked
    /// as not installed, running or stopped, in that order, and on error the flags keep their
    /// previous values.
    /// </summary>
    private async Task RefreshOllamaStatusCoreAsync()
    {
        if (_ollamaService is null) return;
        try
        {
            await _ollamaService.CheckInstalledAsync();
            await _ollamaService.CheckRunningAsync();
            IsOllamaInstalled = _ollamaService.IsInstalled;
            IsOllamaRunning = _ollamaService.IsRunning;

            if (!IsOllamaInstalled)
                OllamaStatusText = Loc.Get("S.LocalAi.NotInstalled");
            else if (IsOllamaRunning)
                OllamaStatusText = Loc.Get("S.LocalAi.Installed") + " — " + Loc.Get("S.LocalAi.Running");
            else
                OllamaStatusText = Loc.Get("S.LocalAi.Installed") + " — " + Loc.Get("S.LocalAi.Stopped");
        }
        catch
        {
            OllamaStatusText = "Error checking status";
        }
        // Raised outside the try so readiness bindings refresh even when the check throws.
        OnPropertyChanged(nameof(IsLocalAiReady));
        OnPropertyChanged(nameof(IsLocalAiNotReady));
    }

    /// <summary>
    /// Marks a catalog model installed when an installed tag equals its tag or starts with its tag
    /// plus a colon, ignoring case, so tag "abc" matches "abc:latest". It then rebuilds
    /// LocalAiModelOptions from AiProviderFactory.LocalAiModels, keeping only entries whose Id
    /// exactly equals an installed catalog tag.
    /// </summary>
    private async Task RefreshInstalledModelsAsync()
    {
        if (_ollamaService is null) return;
        try
        {
            var installed = await _ollamaService.ListInstalledModelsAsync();
            var installedTags = installed.Select(m => m.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var model in LocalAiModels)
            {
                model.IsInstalled = installedTags.Any(t =>
                    t.Equals(model.OllamaTag, StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith(model.OllamaTag + ":", StringComparison.OrdinalIgnoreCase));
            }

            // Update ComboBox options with installed models
            var available = AiProviderFactory.LocalAiModels
                .Where(m => LocalAiModels.Any(vm => vm.OllamaTag == m.Id && vm.IsInstalled))
                .ToList();
            LocalAiModelOptions.Clear();
            foreach (var m in available)
                LocalAiModelOptions.Add(m);

            // The saved LocalAiModel is reselected if it is still available, otherwise the first
            // option; with no options the selection becomes null.
            if (LocalAiModelOptions.Count > 0)
            {
                var current = LocalAiModelOptions.FirstOrDefault(m => m.Id == _settingsService.Current.LocalAiModel);
                SelectedLocalAiModel = current ?? LocalAiModelOptions[0];
            }
            else
            {
                SelectedLocalAiModel = null;
            }
        }
        catch { }
        // These notifications also run after the catch, so bindings refresh when listing fails.
        OnPropertyChanged(nameof(HasLocalAiModels));
        OnPropertyChanged(nameof(IsLocalAiReady));
        OnPropertyChanged(nameof(IsLocalAiNotReady));
    }

    /// <summary>
    /// Entries missing from the catalog keep their previous compatibility. Each result maps to
    /// localized text, and any other value gets empty text.
    /// </summary>
    private void UpdateModelCompatibility(HardwareInfo hw)
    {
        if (_ollamaService is null) return;
        var catalog = _ollamaService.GetModelCatalog();
        foreach (var vm in LocalAiModels)
        {
            var entry = catalog.FirstOrDefault(e => e.OllamaTag == vm.OllamaTag);
            if (entry is null) continue;
            vm.Compatibility = _ollamaService.CheckCompatibility(entry, hw);
            vm.CompatibilityText = vm.Compatibility switch
            {
                ModelCompatibility.Recommended => Loc.Get("S.LocalAi.Compatibility.Gpu"),
                ModelCompatibility.CpuOnly => Loc.Get("S.LocalAi.Compatibility.CpuOnly"),
                ModelCompatibility.NotEnough => Loc.Get("S.LocalAi.Compatibility.NotEnough"),
                _ => ""
            };
        }
    }

    /// <summary>
    /// Sizes below 1024 MB show as whole MB; larger ones are divided by 1024 and shown with one
    /// decimal, so 4700 shows 4.6 GB and 1024 shows 1.0 GB.
    /// </summary>
    private static string FormatSize(int sizeMb)
        => sizeMb < 1024 ? $"{sizeMb} MB" : $"{sizeMb / 1024.0:F1} GB";
}
