/*
 * Async file access: read and write string content, list a path, and search a directory by
 * pattern. Searches are capped at maxResults, 200 by default, and every call takes an optional
 * cancellation token.
 */
namespace Selrilix.Core.Services;

public interface IFileService
{
    Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default);
    Task WriteFileAsync(string path, string content, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListFilesAsync(string path, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> SearchFilesAsync(string directory, string pattern, int maxResults = 200, CancellationToken cancellationToken = default);
}
