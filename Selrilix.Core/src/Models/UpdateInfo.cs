namespace Selrilix.Core.Models;

/// <summary>
/// Represents the metadata of a software update.
/// </summary>
/// <param name="Version">The target version string (semantic versioning preferred).</param>
/// <param name="DownloadUrl">The direct link to the update package (.zip, .exe, etc.).</param>
/// <param name="ChecksumSha256">SHA-256 checksum to verify file integrity.</param>
/// <param name="FileSizeBytes">The file size in bytes.</param>
/// <param name="IsMandatory">If true, the application must update before continuing.</param>
/// <param name="ReleaseNotes">Human-readable release notes or changelog.</param>
public record UpdateInfo(
    string Version,
    string DownloadUrl,
    string ChecksumSha256,
    long FileSizeBytes,
    bool IsMandatory,
    string ReleaseNotes
);
