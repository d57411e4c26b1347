using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// License checks. StartPeriodicCheck revalidates over time and raises LicenseInvalidated when a
/// license is lost.
/// </summary>
public interface ILicenseService
{
    Task<LicenseValidationResult> ValidateAsync(CancellationToken ct = default);
    void StartPeriodicCheck();
    void StopPeriodicCheck();
    /// <summary>
    /// The hardware identifier used to bind the license to this machine.
    /// </summary>
    string GetHardwareId();
    /// <summary>Raised when a previously valid license becomes invalid</summary>
    event EventHandler? LicenseInvalidated;
    /// <summary>Raised when a newer version is available on the VPS</summary>
    event EventHandler<UpdateInfo>? UpdateAvailable;
}
