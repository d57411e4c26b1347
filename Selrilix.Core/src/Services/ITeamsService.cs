namespace Selrilix.Core.Services;

/// <summary>
/// Microsoft Teams tools (teams_*), through Microsoft Graph.
/// </summary>
public interface ITeamsService : IOfficeToolService
{
}
