namespace Selrilix.Core.Models;

/// <summary>
/// One plugin listed by the plugin repository's search.
/// </summary>
public class PluginRepositoryEntry
{
    public long Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0.0";
    public string AuthorName { get; set; } = string.Empty;
    public long Downloads { get; set; }
    public DateTime CreatedAt { get; set; }
}
