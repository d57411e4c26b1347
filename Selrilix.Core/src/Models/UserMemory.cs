namespace Selrilix.Core.Models;

/// <summary>
/// Long-term memory about the user; secrets are kept apart from it.
/// </summary>
public class UserMemory
{
    public string? UserName { get; set; }
    public string? Language { get; set; }
    public List<string> Preferences { get; set; } = [];
    public List<string> Facts { get; set; } = [];
    /// <summary>
    /// Project name to a short description.
    /// </summary>
    public Dictionary<string, string> Projects { get; set; } = [];
    /// <summary>
    /// Default until the memory is first saved.
    /// </summary>
    public DateTime LastUpdated { get; set; }
}
