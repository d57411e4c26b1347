/*
 * Downloads and installs the given UpdateInfo, returning the outcome as a bool.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IUpdateService
{
    Task<bool> DownloadAndInstallAsync(UpdateInfo update, CancellationToken ct = default);
}
