/*
 * Plugin repository: search entries, install by slug, and upload a named plugin as private or not.
 * It can also update installed plugins, returning an int.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IPluginRepositoryService
{
    Task<IReadOnlyList<PluginRepositoryEntry>> SearchAsync(string query, CancellationToken ct = default);
    Task<PluginInfo> DownloadAndInstallAsync(string slug, CancellationToken ct = default);
    Task<bool> UploadAsync(string pluginName, bool isPrivate, CancellationToken ct = default);

    Task<int> CheckAndUpdatePluginsAsync(CancellationToken ct = default);
}
