using Selrilix.Core.Services;

namespace Selrilix.Services.Files;

/// <summary>
/// The file tools' operations, limited to the allowed folders. A file about to be overwritten is
/// first snapshotted by the versioning service, so the rollback window can restore it.
/// </summary>
public class FileService : IFileService
{
    private readonly IPathValidator _pathValidator;
    private readonly IVersioningService _versioningService;
    private readonly ISettingsService _settingsService;

    public FileService(IPathValidator pathValidator, IVersioningService versioningService, ISettingsService settingsService)
    {
        _pathValidator = pathValidator;
        _versioningService = versioningService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Reads a text file of at most AppSettings.MaxFileSizeBytes; a file with a zero byte is
    /// refused as binary.
    /// </summary>
    public async Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = _pathValidator.ValidateAndNormalize(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
            throw new FileNotFoundException($"File not found: {fullPath}", fullPath);

        var maxBytes = _settingsService.Current.MaxFileSizeBytes;
        if (info.Length > maxBytes)
            throw new InvalidOperationException($"File is too large ({info.Length} bytes, limit {maxBytes}).");

        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        if (Array.IndexOf(bytes, (byte)0) >= 0)
            throw new InvalidOperationException($"'{info.Name}' is a binary file and cannot be read as text.");

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    public async Task WriteFileAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        var fullPath = _pathValidator.ValidateAndNormalize(path);
        if (File.Exists(fullPath))
            await _versioningService.SnapshotBeforeWriteAsync(fullPath, cancellationToken);

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await File.WriteAllTextAsync(fullPath, content, cancellationToken);
    }

    /// <summary>
    /// Folders first, each ending in a directory separator, then files, both by name.
    /// </summary>
    public Task<IReadOnlyList<string>> ListFilesAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = _pathValidator.ValidateAndNormalize(path);
        if (!Directory.Exists(fullPath))
            throw new DirectoryNotFoundException($"Directory not found: {fullPath}");

        var dir = new DirectoryInfo(fullPath);
        var entries = dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => d.FullName + Path.DirectorySeparatorChar)
            .Concat(dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => f.FullName))
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(entries);
    }

    /// <summary>
    /// Searches below the directory for file names matching the wildcard pattern, ignoring case
    /// and skipping folders that cannot be read.
    /// </summary>
    public Task<IReadOnlyList<string>> SearchFilesAsync(string directory, string pattern, int maxResults = 200, CancellationToken cancellationToken = default)
    {
        var fullPath = _pathValidator.ValidateAndNormalize(directory);
        if (!Directory.Exists(fullPath))
            throw new DirectoryNotFoundException($"Directory not found: {fullPath}");

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };
        var matches = Directory.EnumerateFiles(fullPath, pattern, options).Take(maxResults).ToList();
        return Task.FromResult<IReadOnlyList<string>>(matches);
    }
}
