using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Dispatches a ToolCall by name to the matching service. Each confirmation callback that is set is
/// invoked before the action runs, and a false result blocks it. When ConfirmWriteCallback is null,
/// writes run without asking. Set the callbacks with ScopeConfirmCallbacks inside a using block, so
/// that Dispose restores the previous handlers and resolves any pending prompts, instead of
/// assigning the properties directly.
/// </summary>
public interface IToolExecutor
{
    /// <summary>
    /// Returns a ToolResult for the AI. Denials and failures are reported in the result.
    /// </summary>
    Task<ToolResult> ExecuteAsync(ToolCall toolCall, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callback invocato prima di ogni scrittura (write_file, excel_*, word_*, powerpoint_*).
    /// path = percorso target (o descrizione chiara se non c'è path), tool = nome del tool.
    /// Se null, le scritture passano senza conferma (comportamento di test/retrocompatibile).
    /// </summary>
    Func<string, string, Task<bool>>? ConfirmWriteCallback { get; set; }

    /// <summary>
    /// Callback invocato prima di ogni azione di sistema (launch_app, kill_process, install_package).
    /// path = descrizione dell'azione (es. "launch_app: notepad"), tool = nome del tool.
    /// </summary>
    Func<string, string, Task<bool>>? ConfirmSystemActionCallback { get; set; }

    /// <summary>
    /// Callback di conferma prima dell'esecuzione di un tool di plugin:
    /// restituisce (risultato dialog, keepAsking).
    /// </summary>
    Func<string, string, Task<(bool ok, bool keepAsking)>>? ConfirmPluginExecuteCallback { get; set; }

    /// <summary>
    /// Callback invocato in streaming quando un tool (es. run_cli_agent) produce
    /// un output progressivo. Se null, l'output viene mostrato solo al termine.
    /// </summary>
    Action<string>? OnCliAgentOutput { get; set; }

    /// <summary>
    /// Applica conferme scritture/sistema/progresso CLI per UNA sessione di chat
    /// come risorsa ambient. Dispose forza invocazioni pending a false/null e
    /// ripristina lo stato precedente (niente leak cross-conversazione).
    /// confirmPluginExecute restituisce (risultato dialog, keepAskingForRuntime):
    /// il secondo valore (checkbox "non chiederlo più" spuntata) persiste in
    /// allowedPlugins/deniedPlugins prima di terminare l'hold — gestito a monte
    /// in ToolExecutor, non nel MessagingService che chiama questo metodo.
    /// Default null per retrocompatibilità.
    /// </summary>
    IDisposable ScopeConfirmCallbacks(
        Func<string, string, Task<bool>>? confirmWrite,
        Func<string, string, Task<bool>>? confirmSystem,
        Func<string, string[], Task<string>>? askUser,
        Func<string, string, Task<(bool ok, bool keepAsking)>>? confirmPluginExecute = null);

    /// <summary>
    /// Dialog modale file picker: path virgolato se scelta, null se annullata
    /// (callback UI agganciata da App, stesso schema di ConfirmWriteCallback).
    /// </summary>
    Func<string, string, Task<string?>>? PickFileCallback { get; set; }

    /// <summary>
    /// Dialog modale domanda-con-scelte per plugin tipo login (richiesto dalle procedure
    /// host HostAskUserFunc): restituisce la risposta o null.
    /// </summary>
    Func<string, string[], Task<string?>>? AskUserCallback { get; set; }

    /// <summary>
    /// Aggiorna la barra di caricamento delle azioni del plugin nel bottone attività:
    /// (testo dello stato corrente, percentuale opzionale 0-100 o null se a progresso
    /// indeterminato). App la aggancia a OverlayViewModel.ToolStatusText; nessuna chiamata
    /// verso la chat: lo stato fa parte dell'interfaccia utente, non della conversazione.
    /// </summary>
    Action<string, int?>? PluginProgressCallback { get; set; }

    /// <summary>
    /// Aggiorna la descrizione live dell'attività bloccante sopra la chat (mentre il tool
    /// gira davanti al CLI, es. "Modifica PowerPoint...", "Cerca..."): progresso indeterminato,
    /// niente percentuale, niente bottone annulla. App la aggancia a OverlayViewModel.ToolStatusText.
    /// </summary>
    Action<string>? ToolProgressCallback { get; set; }
}
