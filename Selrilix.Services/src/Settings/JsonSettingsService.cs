/*
 * Holds the app settings in Current, loads them from a JSON file and writes them back. Defaults
 * are used when the file is missing or cannot be read. Saves are debounced: calls close together
 * share one background loop that writes only after requests stop arriving for 150 ms. Each write
 * goes to a temporary file that is then moved over the settings file, and SettingsChanged is
 * raised only after that move succeeds.
 */
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Settings;

public class JsonSettingsService : ISettingsService
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const int SaveDebounceMs = 150;
    private readonly object _saveStateLock = new();
    private Task _pendingSaveTask = Task.CompletedTask;
    private int _saveRequestVersion;

    public AppSettings Current { get; private set; } = new();
    public event EventHandler? SettingsChanged;

    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(Constants.SettingsFilePath))
            {
                var json = await File.ReadAllTextAsync(Constants.SettingsFilePath);
                // A file that holds a JSON null yields fresh defaults here, but unlike the
                // fallback below, those defaults are not saved.
                Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                EnsureDefaultFolders();
                return;
            }
        }
        catch { }

        // Reached when the file is missing or fails to read or parse; the defaults are then
        // written, replacing whatever file was there.
        Current = new AppSettings();
        EnsureDefaultFolders();
        await SaveAsync();
    }
    
    private void EnsureDefaultFolders()
    {
        var pluginsFolder = Constants.PluginsFolder;
        // The plugins folder is always added to the allowed folders, compared without regard to
        // case, so it is never added twice.
        if (!Current.AllowedFolders.Any(f => f.Equals(pluginsFolder, StringComparison.OrdinalIgnoreCase)))
        {
            Current.AllowedFolders.Add(pluginsFolder);
        }
    }

    public Task SaveAsync()
    {
        lock (_saveStateLock)
        {
            _saveRequestVersion++;
            // A loop that has ended, whether it succeeded or failed, counts as completed, so a
            // save after a failed write starts a fresh loop rather than returning the old error.
            if (_pendingSaveTask.IsCompleted)
                _pendingSaveTask = SaveLoopAsync();

            // Every caller during one loop receives the same task, which completes only when the
            // settings have been written with no newer request outstanding.
            return _pendingSaveTask;
        }
    }

    private async Task SaveLoopAsync()
    {
        while (true)
        {
            int requestedVersion;
            lock (_saveStateLock)
            {
                requestedVersion = _saveRequestVersion;
            }

            await Task.Delay(SaveDebounceMs).ConfigureAwait(false);

            lock (_saveStateLock)
            {
                // If a new request arrived during the wait, the wait starts again. For example,
                // calls at 0 ms and 100 ms write once, at about 250 ms.
                if (requestedVersion != _saveRequestVersion)
                    continue;
            }

            await PersistCurrentSettingsAsync().ConfigureAwait(false);

            lock (_saveStateLock)
            {
                // If SaveAsync was called again while the file was being written, the loop runs
                // once more so that the later change is also written.
                if (requestedVersion == _saveRequestVersion)
                {
                    _pendingSaveTask = Task.CompletedTask;
                    break;
                }
            }
        }
    }

    private async Task PersistCurrentSettingsAsync()
    {
        Directory.CreateDirectory(Constants.AppDataFolder);
        var json = JsonSerializer.Serialize(Current, JsonOptions);

        var tempPath = Constants.SettingsFilePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tempPath, json).ConfigureAwait(false);
            // The move replaces the settings file in one step, so a crash during the write leaves
            // the old file whole.
            File.Move(tempPath, Constants.SettingsFilePath, overwrite: true);
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // The temporary file remains only when the write or the move failed, and it is removed
            // without hiding the original exception.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }
}
