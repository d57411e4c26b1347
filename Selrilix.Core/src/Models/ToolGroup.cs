namespace Selrilix.Core.Models;

/// <summary>
/// Gruppi di tool selezionabili per turno di conversazione.
/// Riduce i token passati all'AI includendo solo i gruppi rilevanti.
/// </summary>
[Flags]
public enum ToolGroup
{
    /// <summary>
    /// Zero value. With [Flags], HasFlag(None) is always true, so test for it with equality.
    /// </summary>
    None = 0,
    Core = 1 << 0,       // Sempre: read_file, list_files, write_file, search_files
    Notifications = 1 << 1,       // send_notification
    Scheduler = 1 << 2,       // scheduler_*
    Memory = 1 << 3,       // get_memory, save_memory, search_memory
    Office = 1 << 4,       // excel_*, word_*, powerpoint_*, outlook_*
    Browser = 1 << 5,       // browser_*
    System = 1 << 6,       // launch_app, close_app, list_processes, kill_process, search_package, install_package
    Media = 1 << 7,       // search_pexels_*
    Creative = 1 << 8,       // generate_image
    Productivity = 1 << 9,       // misc_get_weather
    Developer = 1 << 10,      // run_cli_agent, delegate_task
    Plugins = 1 << 11,      // plugin_*, plugin_create_*
    Messaging = 1 << 12,      // send_telegram_message, list_telegram_chats (bridge OpenClaw)
    /// <summary>
    /// Groups always sent to the AI regardless of the classifier. Value 1|2|4|8 = 15.
    /// </summary>
    AlwaysOn = Core | Notifications | Scheduler | Memory,
    /// <summary>
    /// Gruppi che il classificatore di intenti può decidere di iniettare
    /// (system prompt adattivo): tutti tranne quelli sempre attivi.
    /// </summary>
    ClassifierDecided = Office | Browser | System | Media | Creative | Productivity | Developer | Plugins | Messaging,
    /// <summary>
    /// Union of every single-bit member, 1&lt;&lt;0 through 1&lt;&lt;12, which equals 8191. It also
    /// equals AlwaysOn | ClassifierDecided. Any new group needs adding here and to one of those two
    /// sets.
    /// </summary>
    All = Core | Notifications | Scheduler | Memory | Office | Browser | System | Media | Creative | Productivity | Developer | Plugins | Messaging
}
