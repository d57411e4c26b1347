using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Base tool contract: a ToolPrefix and ExecuteToolAsync mapping a ToolCall to a ToolResult.
/// </summary>
public interface IOfficeToolService
{
    string ToolPrefix { get; }
    Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default);
}
