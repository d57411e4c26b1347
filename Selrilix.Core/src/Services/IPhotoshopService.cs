namespace Selrilix.Core.Services;

/// <summary>
/// Adobe Photoshop tools (photoshop_*).
/// </summary>
public interface IPhotoshopService : IOfficeToolService
{
}
