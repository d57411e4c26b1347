using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Classifica una richiesta utente: decide categoria, se serve un piano,
/// quali gruppi di tool abilitare e quale modello/provider/effort consigliare.
/// Usa l'AI stessa (turno leggero) e non viene mai chiamato per i tap button
/// (approval azioni, focus Joiny) che passano per strada deterministica.
/// </summary>
public interface IRequestClassifier
{
    /// <summary>
    /// Classifica il messaggio utente. <paramref name="settings"/> fornisce il
    /// modello/provider di classificazione (<see cref="AppSettings.ClassificationModel"/>,
    /// <see cref="AppSettings.ClassificationReadOnly"/>). <paramref name="plugins"/>
    /// è il catalogo plugin (PluginInfo.AiEnabled) passato da
    /// ClassifierOrchestrationService come elenco esplicito.
    /// </summary>
    /// <param name="recentHistory">Opzionale: ultimi N turni user/assistant (globalmente sanitizzati,
    /// solo text-only) per dare al classificatore coerenza conversazionale (anche contro prompt injection).</param>
    /// <param name="activeWindowProcess">Opzionale: nome processo/finestra in primo piano ("word", "excel",
    /// "Explorer", "chrome"...) quando il task nasce da un trigger hotkey-app-triggered, per il routing
    /// default categoria→app concreta (Office/Code/Web/Creative/System) del prompt del classificatore.</param>
    Task<ClassificationResult> ClassifyAsync(
        string userMessage,
        AppSettings settings,
        IReadOnlyList<PluginInfo>? plugins,
        CancellationToken ct,
        IReadOnlyList<ChatMessage>? recentHistory = null,
        string? activeWindowProcess = null);
}
