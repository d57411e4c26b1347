/*
 * File version store: SnapshotBeforeWriteAsync returns a nullable FileVersionInfo. Versions are
 * listed and restored by id, and CleanupAsync takes only a token.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IVersioningService
{
    Task<FileVersionInfo?> SnapshotBeforeWriteAsync(string filePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileVersionInfo>> GetVersionsAsync(CancellationToken cancellationToken = default);
    Task RestoreVersionAsync(string versionId, CancellationToken cancellationToken = default);
    Task CleanupAsync(CancellationToken cancellationToken = default);
}
