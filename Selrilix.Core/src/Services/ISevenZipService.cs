namespace Selrilix.Core.Services;

/// <summary>
/// 7-Zip tools (zip_*): compress, list and extract archives.
/// </summary>
public interface ISevenZipService : IOfficeToolService
{
}
