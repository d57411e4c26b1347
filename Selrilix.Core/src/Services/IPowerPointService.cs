/*
 * Office tool service that adds an IsAvailable check to tool execution.
 */
namespace Selrilix.Core.Services;

public interface IPowerPointService : IOfficeToolService
{
    bool IsAvailable();
}
