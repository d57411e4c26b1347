using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Local plugins: create, build, run, ping and remove, each addressed by name.
/// </summary>
public interface IPluginService
{
    Task<IReadOnlyList<PluginInfo>> DiscoverPluginsAsync(CancellationToken ct = default);
    /// <summary>
    /// files maps relative paths to their content.
    /// </summary>
    Task<PluginInfo> CreatePluginAsync(string name, PluginManifest manifest, Dictionary<string, string> files, CancellationToken ct = default);
    Task<PluginInfo> BuildPluginAsync(string name, CancellationToken ct = default);
    /// <summary>
    /// localToolName is the tool name inside the plugin, without any prefix. toolCallId is passed
    /// along so the result can be matched to its call.
    /// </summary>
    Task<ToolResult> ExecuteToolAsync(string pluginName, string localToolName, string argumentsJson, string toolCallId, CancellationToken ct = default);
    /// <summary>
    /// On failure, ok is false and error holds the reason.
    /// </summary>
    Task<(bool ok, string? error)> PingPluginAsync(string name, CancellationToken ct = default);
    Task RemovePluginAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Restituisce le ToolDefinition di TUTTI i plugin installati (enabled).
    /// Usato dall'orchestratore per iniettare tool-awareness nel catalogo del
    /// classificatore senza hardcodare i tool.
    /// </summary>
    IReadOnlyList<ToolDefinition> GetAllPluginToolDefinitions();

    /// <summary>
    /// Restituisce le ToolDefinition dei soli plugin richiesti dal classificatore
    /// (per nome). Usata dal turno principale per iniettare dinamicamente le tool
    /// definition dei plugin necessari (solo quelli utili, niente
    /// iniezione di tutte le tool definition). Plugin non trovati/disabilitati vengono
    /// ignorati (tolleranza di ID invalidi nel JSON del classificatore).
    /// </summary>
    IReadOnlyList<ToolDefinition> GetPluginToolDefinitions(IEnumerable<string> pluginNames);

    /// <summary>
    /// Applica callback di una chat come risorsa ambient (come IToolExecutor.ScopeConfirmCallbacks):
    /// procedure host del PluginHost restano cablate per la durata di un turno e ripristinano lo
    /// stato precedente (niente leak cross-conversazione). confirmAiUsage ha default null
    /// (backward-compatible con chiamanti che non lo passano).
    /// </summary>
    IDisposable ScopePluginCallbacks(
        Func<string, string[], Task<string>> askUser,
        Func<string, string, Task<bool>> confirmSecretAccess,
        Func<string, Task<Credential?>> createCredential,
        Func<string, Task<bool>>? confirmAiUsage = null);
}
