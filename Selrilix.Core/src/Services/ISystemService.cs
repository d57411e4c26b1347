/*
 * System tool contract covering launching, closing, listing and killing processes, and searching
 * and installing packages. It also reports system, disk and network information.
 */
namespace Selrilix.Core.Services;

public interface ISystemService
{
    /// <summary>
    /// Unlike every other method here, returns an int rather than a string.
    /// </summary>
    Task<int> LaunchAppAsync(string appNameOrPath, string? arguments = null, CancellationToken ct = default);
    Task<string> CloseAppAsync(string processNameOrId, CancellationToken ct = default);
    Task<string> ListProcessesAsync(string? filter = null, CancellationToken ct = default);
    Task<string> KillProcessAsync(string processNameOrId, CancellationToken ct = default);
    Task<string> SearchPackageAsync(string query, CancellationToken ct = default);
    Task<string> InstallPackageAsync(string packageId, CancellationToken ct = default);
    Task<string> GetSystemInfoAsync(CancellationToken ct = default);
    Task<string> GetDiskInfoAsync(CancellationToken ct = default);
    Task<string> GetNetworkInfoAsync(CancellationToken ct = default);
}
