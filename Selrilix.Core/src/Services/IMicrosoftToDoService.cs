namespace Selrilix.Core.Services;

/// <summary>
/// Microsoft To Do tools (todo_*), through Microsoft Graph.
/// </summary>
public interface IMicrosoftToDoService : IOfficeToolService
{
}
