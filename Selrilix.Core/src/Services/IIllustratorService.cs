namespace Selrilix.Core.Services;

/// <summary>
/// Adobe Illustrator tools (illustrator_*).
/// </summary>
public interface IIllustratorService : IOfficeToolService
{
}
