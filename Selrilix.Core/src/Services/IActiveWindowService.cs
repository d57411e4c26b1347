using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Captures which window or Office document was in focus, so a request can use it as context.
/// </summary>
public interface IActiveWindowService
{
    /// <summary>Cattura il contesto della finestra attiva prima di avviare la registrazione.</summary>
    ActiveWindowContext CaptureContext(IntPtr? windowHandle = null);

    /// <summary>Tenta la cattura dei metadati di contesto di Word/Excel/PowerPoint/Outlook via COM.</summary>
    ActiveWindowContext? TryCaptureOfficeContext();
}
