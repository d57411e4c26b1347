namespace Selrilix.Core.Services;

/// <summary>
/// Visual Studio Code tools (vscode_*).
/// </summary>
public interface IVsCodeService : IOfficeToolService
{
}
