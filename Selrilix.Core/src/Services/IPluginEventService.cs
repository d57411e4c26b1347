namespace Selrilix.Core.Services;

/// <summary>
/// Gestisce i subscriber SSE agli endpoint /events dei plugin Slim.
/// Riceve eventi server-push e li inietta come messaggio utente nella chat attiva.
/// </summary>
public interface IPluginEventService
{
    /// <summary>Avvia la gestione delle subscription (connetti a tutti i plugin abilitati).</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Disconnette tutte le subscription.</summary>
    Task StopAsync();

    /// <summary>Riconnette (o connette per i nuovi plugin). Chiamato da ScanPluginsCallback.</summary>
    Task ReloadSubscriptionsAsync();
}
