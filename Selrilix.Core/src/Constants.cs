/*
 * Central values shared across the app: timings, limits, service endpoints, a PEM public key and
 * the per-user folder layout. Each const member is copied into any code that references it, so
 * changing one means rebuilding those callers. The static readonly paths are computed once, when
 * the class is first used, from the current user's roaming application data folder. Unit suffixes
 * in the names (Ms, Seconds, Minutes, Hours, Bytes, Mb) carry the only unit information, so check
 * them before comparing or combining two values.
 */
namespace Selrilix.Core;

public static class Constants
{
    /// <summary>
    /// Upper bound on the gap between two Ctrl presses. AppSettings copies it as the default of
    /// DoubleCtrlIntervalMs, so the user's setting can differ from this value.
    /// </summary>
    public const int DoubleCtrlMaxIntervalMs = 400;
    /// <summary>
    /// Kept as a double. AppSettings.OverlayWidth casts it to int, so a fractional value here would
    /// be truncated there; for example, 600.7 would become 600.
    /// </summary>
    public const double OverlayWidth = 600;
    public const double OverlayTopMargin = 0;
    public const int SlideDownDurationMs = 200;
    public const int SlideUpDurationMs = 150;
    public const int DefaultOverlayHideDelayMs = 300;

    public const string AppName = "Selrilix";
    public const string RegistryRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public const string OpenAiChatCompletionsUrl = "https://api.openai.com/v1/chat/completions";
    public const string AnthropicMessagesUrl = "https://api.anthropic.com/v1/messages";
    public const int AiRequestTimeoutSeconds = 60;
    public const int DefaultMaxTokens = 4096;
    public const int MaxToolCallLoopIterations = 20;
    /// <summary>
    /// 3600 seconds is one hour, far longer than the 60-second AiRequestTimeoutSeconds.
    /// </summary>
    public const int ToolCallTimeoutSeconds = 3600;
    public const int AiRetryMaxAttempts = 3;
    public const int AiRetryBaseDelayMs = 2000;

    public const int ClassificationCacheTtlMinutes = 10;
    public const int ClassificationCacheMaxSize = 100;

    public const int AudioSampleRate = 16000;
    public const int VoiceTimeoutMs = 15000;
    public const int VoiceMinDurationMs = 300;
    public const string WhisperModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin";
    public const string WhisperModelFileName = "ggml-base.bin";

    public const int MemoryExtractionInterval = 20;

    public const int MaxMessagingHistoryMessages = 100;
    public const int MessagingConversationSaveDebounceMs = 5000;

    public const string CredentialKeyPrefix = "cred:";

    public const int PluginToolTimeoutMs = 30_000;
    public const int PluginPingTimeoutMs = 10_000;
    /// <summary>
    /// 120,000 ms is two minutes for a whole multi-turn exchange, against 30,000 ms for a single
    /// turn.
    /// </summary>
    public const int PluginMultiTurnTimeoutMs = 120_000;
    public const int PluginTurnTimeoutMs = 30_000;
    public const int PluginMaxTurns = 20;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. PluginHttpMaxResponseBytes uses the same figure.
    /// </summary>
    public const int PluginStateMaxSizeBytes = 5 * 1024 * 1024;
    public const int PluginStateKeyMaxLength = 256;
    public const int PluginHttpMaxRequestsPerExecution = 20;
    public const int PluginHttpMaxResponseBytes = 5 * 1024 * 1024;
    public const int PluginHttpDefaultTimeoutMs = 30_000;
    public const int PluginAiMaxCallsPerExecution = 5;
    public const int PluginMaxUserQuestions = 5;
    /// <summary>
    /// 300,000 ms is five minutes.
    /// </summary>
    public const int PluginAskUserTimeoutMs = 300_000;
    public const int PluginMaxCrossPluginCalls = 10;
    public const int PluginMaxCallDepth = 3;
    public const int PluginEventDebounceMs = 2000;
    public const int PluginMaxConcurrentEvents = 3;

    public const int SchedulerTickIntervalMs = 15_000;
    public const int SchedulerMaxTasksPerPlugin = 50;

    public const int NotificationRateLimitPerMinute = 10;

    public const string ApiBaseUrl = "https://api.selrilix.example/v1";
    public const int LicenseCheckIntervalHours = 6;
    public const int ApiRequestTimeoutSeconds = 30;
    public const string ApiCertificateThumbprint = "TODO";
    public const int ApiSignatureMaxAgeSeconds = 300;

    /// <summary>
    /// This is a raw string literal, so the indentation of the closing quotes is stripped from
    /// every line and the PEM header and footer end up at column zero. Every content line must be
    /// indented at least as far as the closing quotes, or the code does not compile.
    /// </summary>
    public const string ApiPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuS6Kkq7JjQ1zz2JwHJUL
        WxAicLWLnfspDFP9IOyqDfe9DDM3ebOZIiU37TmfiaiM77SyxfEWKRbmFEBlZ5uR
        cehaFgd3D9PU+iKfk7cD6MlHrvAaBjm0hB1XKqbBLzgQfFYShkDRcVPNQdqXeVTn
        1kwj9MLCgPq0kk0FENFr0Jtl69PCiwi/6jVENaVcNPVhfhjyTyk21AXSmrEu7boy
        MXRCj0rrNGX3pp8X9PVE2mTkESw42y5E0QzsqfDwqfroxeCq6J9AFejlNMm5Z9UE
        KUFLdM1BK9jlgr868zpsvqxdt/w09MEIpu6WUhnCZVGd3oq56/P38i3lQS1hCA2J
        lQIDAQAB
        -----END PUBLIC KEY-----
        """;
    public const string UpdaterExeName = "SelrilixUpdater.exe";
    public const int PluginUploadMaxSizeMb = 50;
    public const int PluginSearchMinQueryLength = 3;

    public const string CloudflaredDownloadUrl = "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-amd64.exe";
    public const int CloudflaredStartTimeoutMs = 30_000;

    public const string OllamaDefaultEndpoint = "http://localhost:11434";
    public const int OllamaStartTimeoutSeconds = 30;
    public const int OllamaModelPullTimeoutSeconds = 3600;

    /// <summary>
    /// Resolved at run time from the current user's application data folder plus AppName. Every
    /// path field below is built on it.
    /// </summary>
    public static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppName);

    /// <summary>
    /// Static fields initialize in textual order, so each path must stay below the field it
    /// combines. If one were moved above its base, it would read null, and Path.Combine would throw
    /// during type initialization.
    /// </summary>
    public static readonly string SettingsFilePath = Path.Combine(AppDataFolder, "settings.json");
    public static readonly string VersionsFolder = Path.Combine(AppDataFolder, "versions");
    public static readonly string VersionsSnapshotFolder = Path.Combine(VersionsFolder, "snapshots");
    public static readonly string VersionsIndexPath = Path.Combine(VersionsFolder, "index.json");
    public static readonly string ModelsFolder = Path.Combine(AppDataFolder, "models");
    public static readonly string MemoryFilePath = Path.Combine(AppDataFolder, "memory.json");
    public static readonly string SecretsFilePath = Path.Combine(AppDataFolder, "secrets.enc");
    public static readonly string ConversationsFolder = Path.Combine(AppDataFolder, "conversations");
    /// <summary>
    /// Resolves to the messaging subfolder inside ConversationsFolder, even though it is built
    /// directly from AppDataFolder.
    /// </summary>
    public static readonly string MessagingConversationsFolder = Path.Combine(AppDataFolder, "conversations", "messaging");
    public static readonly string FontsFolder = Path.Combine(AppDataFolder, "fonts");
    public static readonly string PluginsFolder = Path.Combine(AppDataFolder, "plugins");
    public static readonly string NotificationsFilePath = Path.Combine(AppDataFolder, "notifications.json");
    public static readonly string SchedulesFilePath = Path.Combine(AppDataFolder, "schedules.json");
    public static readonly string UpdateTempFolder = Path.Combine(AppDataFolder, "update_temp");
    public static readonly string UpdatePendingMarker = Path.Combine(AppDataFolder, "update_pending");
    public static readonly string SignalCliFolder = Path.Combine(AppDataFolder, "signal-cli");
    public static readonly string SignalCliDataFolder = Path.Combine(SignalCliFolder, "data");
    public static readonly string ToolsFolder = Path.Combine(AppDataFolder, "tools");
    public static readonly string CloudflaredPath = Path.Combine(ToolsFolder, "cloudflared.exe");
    /// <summary>
    /// Entries include the leading dot, the form Path.GetExtension returns. They compare
    /// case-insensitively, so "README.MD" matches ".md".
    /// </summary>
    public static readonly HashSet<string> SupportedTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".cs", ".js", ".ts", ".py", ".json", ".xml", ".html", ".css", ".md", ".csv", ".log",
        ".yaml", ".yml", ".toml", ".ini", ".cfg", ".conf", ".sql", ".sh", ".bat", ".ps1",
        ".xaml", ".csproj", ".sln", ".java", ".cpp", ".c", ".h", ".go", ".rs", ".rb", ".php",
        ".swift", ".kt", ".r", ".m"
    };
}
