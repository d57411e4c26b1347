namespace Selrilix.Core.Services;

/// <summary>Validates file/dir paths against the allowed folders whitelist.
/// All path security checks must go through this interface.</summary>
public interface IPathValidator
{
    /// <summary>Normalize path then verify it's within allowed folders. Throws UnauthorizedAccessException on violation.</summary>
    string ValidateAndNormalize(string path);
    /// <summary>Normalize path without allowed-folder check (for paths that are inputs, like user-selected file to read).</summary>
    string NormalizePath(string path);
    /// <summary>Checks if a path is within allowed folders.</summary>
    bool IsInAllowedFolders(string path);
}
