using System.Diagnostics;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.License;

/// <summary>
/// Hands an update to the updater beside the app (Constants.UpdaterExeName), which waits for this
/// process to exit, downloads and checks the package, installs it and starts the app again.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly ISettingsService _settingsService;

    public UpdateService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// True when the updater started, after Constants.UpdatePendingMarker is written; the caller
    /// then exits so that the updater can replace its files.
    /// </summary>
    public Task<bool> DownloadAndInstallAsync(UpdateInfo update, CancellationToken ct = default)
    {
        var installFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var updater = Path.Combine(installFolder, Constants.UpdaterExeName);
        if (!File.Exists(updater) || Environment.ProcessPath is not { } appExe)
            return Task.FromResult(false);

        var start = new ProcessStartInfo(updater,
        [
            Environment.ProcessId.ToString(),
            installFolder,
            appExe,
            update.DownloadUrl,
            update.ChecksumSha256,
            update.FileSizeBytes.ToString(),
            _settingsService.Current.Language,
        ])
        {
            UseShellExecute = false,
            WorkingDirectory = installFolder,
        };
        try
        {
            using var process = Process.Start(start);
            if (process is null)
                return Task.FromResult(false);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return Task.FromResult(false);
        }

        Directory.CreateDirectory(Constants.AppDataFolder);
        File.WriteAllText(Constants.UpdatePendingMarker, update.Version);
        return Task.FromResult(true);
    }
}
