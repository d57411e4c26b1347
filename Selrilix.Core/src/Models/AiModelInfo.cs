/*
 * An immutable model description. ToString returns DisplayName, so list controls show the friendly
 * name.
 */
namespace Selrilix.Core.Models;

public record AiModelInfo(string Id, string DisplayName, bool IsReasoning, int DefaultMaxTokens, bool SupportsToolCalling = true)
{
    public override string ToString() => DisplayName;
}
