/*
 * License check outcome: validity, optional error, message, tier, expiry and update info.
 */
namespace Selrilix.Core.Models;

public record LicenseValidationResult(
    bool IsValid,
    string? Error,
    string? Message,
    string? Tier,
    DateTime? ExpiryDate,
    UpdateInfo? AvailableUpdate);
