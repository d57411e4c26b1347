using Selrilix.Core.Services;

namespace Selrilix.Services.Files;

/// <summary>
/// Checks paths against AppSettings.AllowedFolders, read at each call so a folder added in the
/// settings applies at once. A path is allowed when it is an allowed folder or lies below one.
/// </summary>
public class PathValidator : IPathValidator
{
    private readonly ISettingsService _settingsService;

    public PathValidator(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string ValidateAndNormalize(string path)
    {
        var normalized = NormalizePath(path);
        if (!IsUnderAllowedFolder(normalized))
            throw new UnauthorizedAccessException(
                $"Access denied: '{normalized}' is outside the allowed folders. The user can add the folder in Settings.");
        return normalized;
    }

    /// <summary>
    /// Expands environment variables and a leading "~", drops surrounding quotes and makes the
    /// path absolute (relative paths are taken from the current directory).
    /// </summary>
    public string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is empty.", nameof(path));

        var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        if (expanded == "~" || expanded.StartsWith("~/") || expanded.StartsWith("~\\"))
            expanded = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + expanded[1..];

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded));
    }

    public bool IsInAllowedFolders(string path) => IsUnderAllowedFolder(NormalizePath(path));

    private bool IsUnderAllowedFolder(string normalized)
    {
        foreach (var folder in _settingsService.Current.AllowedFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;
            var allowed = NormalizePath(folder);
            // A root such as "C:\" or "/" keeps its separator after normalizing.
            var prefix = Path.EndsInDirectorySeparator(allowed) ? allowed : allowed + Path.DirectorySeparatorChar;
            if (normalized.Equals(allowed, StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
