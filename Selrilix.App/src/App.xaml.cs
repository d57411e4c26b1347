/*
 * Runs the desktop app's whole lifetime. A named mutex keeps a single instance, and a second
 * launch hands its arguments to the first over a named pipe and then exits. OnStartup builds the
 * dependency-injection host, loads settings, validates the license, may install a forced update,
 * and registers UI callbacks that let background services show modal dialogs on the UI thread. It
 * then creates the overlay, chat and tray windows and starts background services. The window
 * fields are reused by several callbacks. OnExit stops and disposes the services in a fixed order
 * before disposing the host.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.App.ViewModels;
using Selrilix.App.ViewModels.MessagingSetup;
using Selrilix.App.Views;
using Selrilix.App.Helpers;
using Selrilix.Services.Ai;
using Selrilix.Services.Apps;
using Selrilix.Services.Audit;
using Selrilix.Services.Browser;
using Selrilix.Services.Credentials;
using Selrilix.Services.Files;
using Selrilix.Services.Hotkey;
using Selrilix.Services.License;
using Selrilix.Services.SystemManagement;
using Selrilix.Services.Memory;
using Selrilix.Services.Office;
using Selrilix.Services.Plugins;
using Selrilix.Services.Settings;
using Selrilix.Services.Notifications;
using Selrilix.Services.Scheduling;
using Selrilix.Services.Security;
using Selrilix.Services.Tools;
using Selrilix.Services.Messaging;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Versioning;
using Selrilix.Services.Voice;
using Selrilix.Services.Window;
using Selrilix.Services.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Selrilix.App;

public partial class App : Application
{
    /// <summary>
    /// Valid only after OnStartup has built the host; before that _host is null and reading this
    /// property throws.
    /// </summary>
    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// The "Global\" prefix places the mutex in the machine-wide kernel namespace, so instances in
    /// any session are detected.
    /// </summary>
    private const string MutexName = "Global\\SelrilixAppMutex";
    /// <summary>
    /// The same name is used by SendArgsToPipe on the client side and by StartPipeServer on the
    /// server side; they must match.
    /// </summary>
    private const string PipeName = "SelrilixAppPipe";
    /// <summary>
    /// Assigned in OnStartup once the single-instance check has passed; code that can run earlier
    /// checks it with ?. instead.
    /// </summary>
    private IHost _host = null!;
    private TaskbarIcon? _trayIcon;
    private OverlayWindow? _overlayWindow;
    private ChatWindow? _chatWindow;
    private SettingsWindow? _settingsWindow;
    private RollbackWindow? _rollbackWindow;
    private Mutex? _singleInstanceMutex;
    private CancellationTokenSource? _pipeCts;

    /// <summary>
    /// Deletes conversation JSON files older than the configured retention period.
    /// Based on the in-JSON LastMessageAt timestamp (via a lightweight peek), falling
    /// back to the file's last-write time if the field cannot be read. Runs on a
    /// background thread — safe to call before the host is built.
    /// </summary>
    private static void PruneOldConversations(int retentionDays)
    {
        // Zero or a negative retention disables pruning entirely, so no file is touched.
        if (retentionDays <= 0)
            return;

        var folder = Constants.ConversationsFolder;
        if (!Directory.Exists(folder))
            return;

        // Example: with 30 days of retention, a conversation whose last message was 45 days ago
        // falls before the cutoff and is deleted, while one from 10 days ago is kept.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var pruned = 0;
        // Only *.json files directly in the folder are considered; subfolders are not searched.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            // Errors are handled per file, so a locked or unreadable file is skipped and the loop
            // continues with the next one.
            try
            {
                var last = GetConversationLastMessageAt(file);
                if (last < cutoff)
                {
                    File.Delete(file);
                    pruned++;
                }
            }
            catch (Exception)
            {
            }
        }
        // The count is discarded, so nothing reports how many files were removed.
        _ = pruned; // informational only
    }

    /// <summary>
    /// Returns the conversation's LastMessageAt value when the file parses as JSON and that root
    /// property holds a readable date; a missing property, a non-date value or a parse failure
    /// falls back to the file's last write time in UTC.
    /// </summary>
    private static DateTime GetConversationLastMessageAt(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var doc = System.Text.Json.JsonDocument.Parse(stream);
            // TryGetDateTime accepts only ISO 8601 date strings; any other shape takes the
            // fallback path.
            if (doc.RootElement.TryGetProperty("LastMessageAt", out var prop) &&
                prop.TryGetDateTime(out var dt))
            {
                return dt;
            }
        }
        catch { /* fall back to file time */ }
        return File.GetLastWriteTimeUtc(filePath);
    }

    /// <summary>
    /// Relaunches the application. When openSettings is true, passes --open-settings
    /// so the new process starts straight in the settings window.
    /// </summary>
    public void RestartApp(bool openSettings = false)
    {
        // Resolve the current executable path. ProcessPath is the most reliable on
        // .NET 5+; fall back to MainModule.FileName for compatibility.
        var exePath = System.Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        // If no executable path can be resolved, the method returns without starting a new process
        // and without shutting down.
        if (string.IsNullOrEmpty(exePath))
            return;

        // No arguments are passed unless the settings flag is requested; OnStartup reads
        // "--open-settings" to open the settings window at launch.
        var extraArgs = openSettings ? "--open-settings" : "";

        // The new process is started before this instance shuts down, so both run briefly at the
        // same time.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exePath,
            Arguments = extraArgs,
            UseShellExecute = true
        });

        Shutdown();
    }

    /// <summary>
    /// Picks the owner for modal dialogs: the chat window while it is visible, otherwise the
    /// overlay window (null if the overlay has not been created yet).
    /// </summary>
    private Window? GetActiveOwnerWindow()
    {
        if (_chatWindow?.IsVisible == true)
            return _chatWindow;
        if (_overlayWindow?.IsShowing == true)
            return _overlayWindow;
        return _overlayWindow;
    }

    /// <summary>
    /// The method is async void, so each await hands control back to the dispatcher; startup
    /// continues on the UI thread afterwards, and everything below runs in the order written.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Single-instance check via named mutex
        try
        {
            // Passing true tries to take ownership at once; createdNew is false when another
            // process already created the mutex.
            _singleInstanceMutex = new Mutex(true, MutexName, out var createdNew);
            // A second instance forwards its command line, for example a "--file" path, to the
            // running instance and then exits without building a host.
            if (!createdNew)
            {
                // Another instance is running: pass args via pipe and exit
                SendArgsToPipe(e.Args);
                Shutdown();
                return;
            }
        }
        catch (Exception)
        {
            // Continue anyway if mutex fails
        }

        // First-run flags: open settings/onboarding on launch
        var startInOnboarding = e.Args.Contains("--onboarding");
        // When both flags are present, onboarding wins further down and the plain settings window
        // is not opened.
        var startInSettings = e.Args.Contains("--open-settings");

        // These handlers are attached before the host is built, so failures during the rest of
        // startup are also caught.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // The ConfigureServices callback runs synchronously inside Build on the startup UI thread;
        // registrations only describe how to build services, and most instances are created the
        // first time they are resolved below.
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                // Settings are a single shared instance; many other services and the callbacks
                // below read the same Current object.
                services.AddSingleton<ISettingsService, JsonSettingsService>();
                // This factory reads Dispatcher.CurrentDispatcher when the hotkey service is first
                // resolved, which happens on the UI thread in OnStartup.
                services.AddSingleton<IHotkeyService>(sp => new DoubleCtrlHotkeyService(Dispatcher.CurrentDispatcher, sp.GetRequiredService<ISettingsService>()));

                // Startup service
                services.AddSingleton<WindowsStartupService>();

                // Named HttpClient for API calls with logging
                services.AddTransient<Services.Ai.ApiLoggingHandler>();
                // Each provider gets its own named client, built through IHttpClientFactory; the
                // first three route requests through the logging handler, while the local one has
                // no extra handler.
                services.AddHttpClient("OpenAI").AddHttpMessageHandler<Services.Ai.ApiLoggingHandler>();
                services.AddHttpClient("Anthropic").AddHttpMessageHandler<Services.Ai.ApiLoggingHandler>();
                services.AddHttpClient("Google").AddHttpMessageHandler<Services.Ai.ApiLoggingHandler>();
                services.AddHttpClient("Ollama");

                // AI Provider
                services.AddSingleton<DpapiProtector>();
                // The DPAPI protector is registered as a singleton and is later passed to the
                // license window.
                services.AddSingleton<IAiProviderFactory, AiProviderFactory>();
                services.AddSingleton<IOllamaService, OllamaService>();
                services.AddSingleton<IHardwareAnalyzer, HardwareAnalyzer>();

                // File Service
                services.AddSingleton<IPathValidator, PathValidator>();
                services.AddSingleton<IFileService, FileService>();

                // Versioning Service
                services.AddSingleton<IVersioningService, VersioningService>();

                // Window management
                services.AddSingleton<IActiveWindowService, ActiveWindowService>();

                // Excel
                services.AddSingleton<ExcelService>();
                // Each concrete integration service below is registered once and then exposed
                // under two interfaces by forwarding, so its specific interface and
                // IOfficeToolService share one instance. Resolving IEnumerable<IOfficeToolService>
                // yields every forwarded service in registration order; resolving a single
                // IOfficeToolService yields the last one registered, the browser router.
                services.AddSingleton<IExcelService>(sp => sp.GetRequiredService<ExcelService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<ExcelService>());

                // Word
                services.AddSingleton<WordService>();
                services.AddSingleton<IWordService>(sp => sp.GetRequiredService<WordService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<WordService>());

                // Outlook
                services.AddSingleton<OutlookService>();
                services.AddSingleton<IOutlookService>(sp => sp.GetRequiredService<OutlookService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<OutlookService>());

                // PowerPoint
                services.AddSingleton<PowerPointService>();
                services.AddSingleton<IPowerPointService>(sp => sp.GetRequiredService<PowerPointService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<PowerPointService>());

                // VLC
                services.AddSingleton<VlcService>();
                services.AddSingleton<IVlcService>(sp => sp.GetRequiredService<VlcService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<VlcService>());

                // 7-Zip
                services.AddSingleton<SevenZipService>();
                services.AddSingleton<ISevenZipService>(sp => sp.GetRequiredService<SevenZipService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<SevenZipService>());

                // FFmpeg
                services.AddSingleton<FfmpegService>();
                services.AddSingleton<IFfmpegService>(sp => sp.GetRequiredService<FfmpegService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<FfmpegService>());

                // VS Code
                services.AddSingleton<VsCodeService>();
                services.AddSingleton<IVsCodeService>(sp => sp.GetRequiredService<VsCodeService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<VsCodeService>());

                // Photoshop
                services.AddSingleton<PhotoshopService>();
                services.AddSingleton<IPhotoshopService>(sp => sp.GetRequiredService<PhotoshopService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<PhotoshopService>());

                // Illustrator
                services.AddSingleton<IllustratorService>();
                services.AddSingleton<IIllustratorService>(sp => sp.GetRequiredService<IllustratorService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<IllustratorService>());

                // Microsoft To Do
                services.AddSingleton<MicrosoftToDoService>();
                services.AddSingleton<IMicrosoftToDoService>(sp => sp.GetRequiredService<MicrosoftToDoService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<MicrosoftToDoService>());

                // Teams
                services.AddSingleton<TeamsService>();
                services.AddSingleton<ITeamsService>(sp => sp.GetRequiredService<TeamsService>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<TeamsService>());

                // Browser (WebView2 + Chrome). UI-thread-bound:
                // WebView2 must be instantiated on the STA UI thread. The factory
                // captures the App's current dispatcher so it works regardless
                // of where DI is resolved from.
                var uiDispatcher = Dispatcher.CurrentDispatcher;
                // The dispatcher was captured when this callback ran on the UI thread, so the
                // browser service is handed the UI dispatcher even if it is resolved from a worker
                // thread later.
                services.AddSingleton(sp => new WebView2BrowserService(
                    uiDispatcher,
                    sp.GetRequiredService<ISettingsService>()));
                services.AddSingleton<ChromeBrowserService>();
                services.AddSingleton<BrowserServiceRouter>();
                // Callers that ask for IBrowserService receive the router, which owns both browser
                // backends registered above.
                services.AddSingleton<IBrowserService>(sp => sp.GetRequiredService<BrowserServiceRouter>());
                services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<BrowserServiceRouter>());

                // System Management (processes, uninstall, autostart)
                services.AddSingleton<Selrilix.Core.Services.ISystemService, SystemService>();

                // Tool Executor
                services.AddSingleton<IToolExecutor, ToolExecutor>();

                // Memory
                services.AddSingleton<SecureMemoryStore>();
                // The memory service is registered as a singleton next to SecureMemoryStore.
                services.AddSingleton<IMemoryService, MemoryService>();

                // Credentials (Password Manager)
                services.AddSingleton<ICredentialService, CredentialService>();

                // Request Classifier (for task chain orchestration)
                services.AddSingleton<IRequestClassifier, RequestClassifier>();

                // CLI Agent Service
                services.AddSingleton<Selrilix.Core.Services.ICliAgentService, Selrilix.Services.CliAgents.CliAgentService>();

                // Audit Log
                services.AddSingleton<IAuditLogService, AuditLogService>();

                // Plugin System
                services.AddSingleton<IPluginService, PluginService>();
                // Both plugin services are singletons; PluginService is later cast to its concrete
                // type to receive UI callbacks, and the event service is started only when plugins
                // are enabled.
                services.AddSingleton<IPluginEventService, PluginEventService>();

                // License & Updates: HttpClient names
                services.AddTransient<SignatureVerificationHandler>();

                // SelrilixApi uses a pinned primary handler plus signature verification
                services.AddHttpClient("SelrilixApi")
                    .ConfigurePrimaryHttpMessageHandler(_ => CertificatePinningHandler.Create())
                    .AddHttpMessageHandler<SignatureVerificationHandler>();

                // License & Updates
                services.AddSingleton<ILicenseService, LicenseService>();
                // The update and plugin-repository services are registered here; the "SelrilixApi"
                // client defined just above uses the pinned primary handler together with the
                // signature-verification handler.
                services.AddSingleton<IUpdateService, UpdateService>();
                services.AddSingleton<IPluginRepositoryService, PluginRepositoryService>();

                // Notifications
                services.AddSingleton<INotificationService, ToastNotificationService>();

                // Scheduler
                services.AddSingleton<ISchedulerService, SchedulerService>();

                // Voice / Audio
                services.AddSingleton<IAudioCaptureService, AudioCaptureService>();
                services.AddSingleton<VoiceProviderFactory>();
                services.AddSingleton<IWakeWordService, WakeWordService>();

                // Localization
                services.AddSingleton<ILocalizationService, WpfLocalizationService>();

                // Messaging Bridge
                services.AddSingleton<MessagingService>();
                // Several IMessagingProvider registrations sit side by side, so a consumer that
                // resolves IEnumerable<IMessagingProvider> receives all five providers in this
                // order.
                services.AddSingleton<IMessagingProvider, TelegramProvider>();
                services.AddSingleton<IMessagingProvider, DiscordProvider>();
                services.AddSingleton<IMessagingProvider, SignalProvider>();
                services.AddSingleton<IMessagingProvider, WhatsAppProvider>();
                services.AddSingleton<CloudflaredTunnelService>();
                services.AddSingleton<IMessagingProvider, TwilioVoiceProvider>();

                // Messaging Setup Services (transient — each wizard gets fresh copy)
                services.AddTransient<TelegramSetupService>();
                services.AddTransient<DiscordSetupService>();
                // SignalSetupService is registered as a singleton, so every wizard that resolves
                // it shares one instance.
                services.AddSingleton<SignalSetupService>();
                services.AddTransient<WhatsAppSetupService>();
                services.AddTransient<TwilioSetupService>();

                // Messaging Setup ViewModels (transient — opening a window = fresh ViewModel)
                services.AddTransient<TelegramSetupViewModel>();
                services.AddTransient<DiscordSetupViewModel>();
                services.AddTransient<SignalSetupViewModel>();
                services.AddTransient<WhatsAppSetupViewModel>();
                services.AddTransient<TwilioSetupViewModel>();

                // ViewModels
                services.AddSingleton<OverlayViewModel>();
                // The overlay and settings view models are singletons shared by the overlay
                // window, the chat window, the tray and the callbacks; the rollback and onboarding
                // view models are new on each resolve.
                services.AddSingleton<SettingsViewModel>();
                services.AddTransient<RollbackViewModel>();
                services.AddTransient<OnboardingChatViewModel>();
            })
            .Build();

        // Init agent prompts with localized strings
        CategoryPrompts.Initialize(_host.Services.GetRequiredService<ILocalizationService>());

        // Settings must be loaded before any code below reads Current; the autostart check, theme,
        // language and all callback flags depend on it.
        var settingsService = _host.Services.GetRequiredService<ISettingsService>();
        await settingsService.LoadAsync();

        // Ensure Windows autostart matches the persisted AutoStart setting.
        var startupService = _host.Services.GetRequiredService<WindowsStartupService>();
        // This only turns autostart on when the setting asks for it; an enabled entry is not
        // removed here when the setting is off.
        if (settingsService.Current.AutoStart && !startupService.IsEnabled)
        {
            startupService.Enable();
        }

        // Discover plugins
        var pluginService = _host.Services.GetRequiredService<IPluginService>();
        // Plugins are discovered before the theme and language are applied and before the license
        // check runs.
        await pluginService.DiscoverPluginsAsync();
        // The theme comes first because ApplyAccentColor may fall back to the AccentColor value
        // defined by the theme dictionary.
        ApplyTheme();
        ApplyAccentColor(settingsService.Current.OverlayAccentColor);
        ApplyLanguage(settingsService.Current.Language);
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // License validation
        var licenseService = _host.Services.GetRequiredService<ILicenseService>();
        var protector = _host.Services.GetRequiredService<DpapiProtector>();
        // The result carries both validity and any forced update; both are checked below.
        var licenseResult = await licenseService.ValidateAsync();

        // An invalid license blocks startup behind a modal window; only a true dialog result lets
        // startup continue.
        if (!licenseResult.IsValid)
        {
            // Show license window (required)
            var licenseWindow = new LicenseWindow(licenseService, settingsService, protector, licenseResult.Message);
            // ShowDialog blocks here until the window closes, and no overlay or tray exists yet.
            var licenseAccepted = licenseWindow.ShowDialog();
            // A false or null result, meaning cancelled or closed, shuts the app down.
            if (licenseAccepted != true)
            {
                Shutdown();
                return;
            }
            // Re-validate after license entry / device reset
            licenseResult = await licenseService.ValidateAsync();
        }

        // Force-install update: download and install, then exit
        if (licenseResult.AvailableUpdate != null)
        {
            var updateService = _host.Services.GetRequiredService<IUpdateService>();
            try
            {
                // When the install succeeds the app exits so the update can take over; a false
                // result or an exception lets startup continue with the current version.
                var success = await updateService.DownloadAndInstallAsync(licenseResult.AvailableUpdate);
                if (success)
                {
                    Shutdown();
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        // If a force-install update was applied (marker file present), refresh plugin
        // repositories once in the background and remove the marker.
        if (File.Exists(Constants.UpdatePendingMarker))
        {
            try
            {
                // The marker is deleted first, so the repository refresh runs at most once per
                // update, even if the refresh then fails.
                File.Delete(Constants.UpdatePendingMarker);
                // The refresh needs both plugins and the plugin repository enabled.
                if (settingsService.Current.EnablePlugins && settingsService.Current.EnablePluginRepository)
                {
                    var repoService = _host.Services.GetRequiredService<IPluginRepositoryService>();
                    // The refresh is fire-and-forget on the thread pool and swallows its own
                    // errors, so it can neither delay nor break startup.
                    _ = Task.Run(async () =>
                    {
                        try { await repoService.CheckAndUpdatePluginsAsync(); }
                        catch (Exception) { }
                    });
                }
            }
            catch
            {
            }
        }

        // Prune conversation files older than the configured retention period.
        // Runs off the UI thread to avoid startup latency.
        _ = Task.Run(() =>
        {
            // The retention setting is read when the task runs, from the settings object loaded
            // above.
            try { PruneOldConversations(settingsService.Current.ConversationRetentionDays); }
            catch (Exception) { }
        });

        // Wire tool executor callbacks for destructive operations
        var toolExecutor = _host.Services.GetRequiredService<IToolExecutor>();
        // The callbacks below keep a reference to this settings object and read their flags each
        // time they run, not once when they are wired.
        var settings = settingsService.Current;
        // This callback returns true without a dialog when write confirmation is off; otherwise it
        // shows a modal dialog on the UI thread and returns the user's choice.
        toolExecutor.ConfirmWriteCallback = async (path, content) =>
        {
            if (!settings.RequireConfirmationBeforeWrite)
                return true;

            // Dispatcher.InvokeAsync moves dialog creation onto the UI thread, because the tool
            // executor may call this callback from a worker thread.
            return await Dispatcher.InvokeAsync(() =>
            {
                var dialog = new ConfirmWriteDialog(path, content, settings.AgentName)
                {
                    Owner = GetActiveOwnerWindow()
                };
                dialog.ShowDialog();
                return dialog.IsAllowed;
            });
        };

        toolExecutor.PickFileCallback = async (modeAndFilter, title) =>
        {
            // modeAndFilter: "folder" → folder picker; "save|<filter>" → SaveFileDialog; "<filter>" → OpenFileDialog
            return await Dispatcher.InvokeAsync(() =>
            {
                if (modeAndFilter == "folder")
                {
                    // Native Windows folder picker
                    using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                    if (!string.IsNullOrEmpty(title))
                        folderDialog.Description = title;
                    folderDialog.UseDescriptionForTitle = true; // use Description as the title bar
                    var folderResult = folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                    return folderResult ? folderDialog.SelectedPath : null;
                }

                // The string is split into at most two parts, so pipes inside the filter are kept.
                // Example: "save|Text files|*.txt" gives mode "save" and filter "Text
                // files|*.txt".
                var parts = modeAndFilter.Split('|', 2);
                var mode = parts[0];
                // An empty or missing filter part, as in "save|" or "save", falls back to the
                // all-files filter.
                var fileFilter = parts.Length > 1 && !string.IsNullOrEmpty(parts[1])
                    ? parts[1] : "All files|*.*";

                // Any mode other than "save" opens a file-open dialog; a cancelled dialog in any
                // mode returns null.
                if (mode == "save")
                {
                    // "Save as" → SaveFileDialog
                    var saveDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = fileFilter,
                        Title = !string.IsNullOrEmpty(title) ? title : "Save file"
                    };
                    var dialogResult = saveDialog.ShowDialog();
                    return dialogResult != true ? null : saveDialog.FileName;
                }
                else
                {
                    // "Open" → OpenFileDialog
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = fileFilter,
                        Title = !string.IsNullOrEmpty(title) ? title : "Open file"
                    };
                    var dialogResult = dialog.ShowDialog();
                    return dialogResult != true ? null : dialog.FileName;
                }
            });
        };

        var outlookService = _host.Services.GetRequiredService<IOutlookService>();
        // The e-mail service's send confirmation follows the same pattern as write confirmation,
        // gated by its own setting.
        outlookService.ConfirmEmailCallback = async (to, subject, body) =>
        {
            if (!settings.RequireConfirmationBeforeEmail)
                return true;

            return await Dispatcher.InvokeAsync(() =>
            {
                var dialog = new ConfirmEmailDialog(to, subject, body, settings.AgentName)
                {
                    Owner = GetActiveOwnerWindow()
                };
                dialog.ShowDialog();
                return dialog.IsAllowed;
            });
        };

        // System actions are confirmed with the action type and a detail text, gated by
        // RequireConfirmationBeforeSystemAction.
        toolExecutor.ConfirmSystemActionCallback = async (actionType, detail) =>
        {
            if (!settings.RequireConfirmationBeforeSystemAction)
                return true;

            return await Dispatcher.InvokeAsync(() =>
            {
                var dialog = new ConfirmSystemActionDialog(actionType, detail, settings.AgentName)
                {
                    Owner = GetActiveOwnerWindow()
                };
                dialog.ShowDialog();
                return dialog.IsAllowed;
            });
        };

        // Plugin callbacks
        toolExecutor.ConfirmPluginExecuteCallback = async (pluginName, toolName) =>
        {
            // Plugin execution is confirmed on every call without a settings check here; the
            // result is a pair (allowed, don't-ask-again) so the executor can remember the choice.
            return await Dispatcher.InvokeAsync(() =>
            {
                var loc = _host.Services.GetRequiredService<ILocalizationService>();
                var dialog = new ConfirmSystemActionDialog(
                    loc.Get("S.Confirm.PluginExecute"),
                    loc.Get("S.Confirm.PluginExecuteDetail", pluginName, toolName),
                    settings.AgentName,
                    showDontAskAgain: true)
                {
                    Owner = GetActiveOwnerWindow()
                };
                dialog.ShowDialog();
                // DontAskAgain is returned alongside IsAllowed, so the dialog's checkbox value is
                // reported even when the user denies.
                return (dialog.IsAllowed, dialog.DontAskAgain);
            });
        };

        // Shows a question dialog with the given options and returns the answer, or an empty
        // string when the dialog is cancelled or leaves no answer.
        toolExecutor.AskUserCallback = async (question, options) =>
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                var dialog = new PluginInputDialog(question, options)
                {
                    Owner = GetActiveOwnerWindow()
                };
                if (dialog.ShowDialog() == true && dialog.Answer is not null)
                    return dialog.Answer;
                return "";
            });
        };

        // Progress is posted with BeginInvoke and not awaited, so the plugin is not blocked by UI
        // updates. Example: message "Indexing" with percent 40 shows "Indexing (40%)"; a null
        // percent shows the message alone.
        toolExecutor.PluginProgressCallback = (message, percent) =>
        {
            var overlayVmLocal = _host.Services.GetRequiredService<OverlayViewModel>();
            Dispatcher.BeginInvoke(() =>
            {
                var display = percent.HasValue ? $"{message} ({percent}%)" : message;
                overlayVmLocal.ToolStatusText = display;
            });
        };

        // Built-in tool status
        toolExecutor.ToolProgressCallback = (message) =>
        {
            // The overlay view model is resolved on each call; as a singleton it is the same
            // instance the overlay and chat windows display.
            var overlayVmLocal = _host.Services.GetRequiredService<OverlayViewModel>();
            Dispatcher.BeginInvoke(() => overlayVmLocal.ToolStatusText = message);
        };

        // These extra callbacks exist only on the concrete PluginService, so they are wired only
        // when the registered service is that type; the ask-user and progress callbacks are shared
        // with the tool executor.
        if (pluginService is PluginService ps)
        {
            ps.AskUserCallback = toolExecutor.AskUserCallback;
            ps.PluginProgressCallback = toolExecutor.PluginProgressCallback;

            // Asks whether a plugin may use the AI provider; there is no don't-ask-again option,
            // so the question is put each time the plugin service invokes this callback.
            ps.ConfirmAiUsageCallback = async (pluginName) =>
            {
                return await Dispatcher.InvokeAsync(() =>
                {
                    var loc = _host.Services.GetRequiredService<ILocalizationService>();
                    var dialog = new ConfirmSystemActionDialog(
                        loc.Get("S.Confirm.PluginAiUsage"),
                        loc.Get("S.Confirm.PluginAiUsageDetail", pluginName),
                        settings.AgentName,
                        showDontAskAgain: false)
                    {
                        Owner = GetActiveOwnerWindow()
                    };
                    dialog.ShowDialog();
                    return dialog.IsAllowed;
                });
            };

            ps.ConfirmSecretAccessCallback = async (pluginName, credentialName) =>
            {
                return await Dispatcher.InvokeAsync(() =>
                {
                    var loc = _host.Services.GetRequiredService<ILocalizationService>();
                    var dialog = new ConfirmSystemActionDialog(
                        loc.Get("S.Confirm.PluginSecretAccess"),
                        loc.Get("S.Confirm.PluginSecretAccessDetail", pluginName, credentialName),
                        settings.AgentName,
                        showDontAskAgain: false)
                    {
                        Owner = GetActiveOwnerWindow()
                    };
                    dialog.ShowDialog();
                    return dialog.IsAllowed;
                });
            };

            // Lets the user pick an existing credential or create one for the requested name;
            // returns null when the picker is cancelled.
            ps.CreateCredentialCallback = async (credentialName) =>
            {
                return await Dispatcher.InvokeAsync(() =>
                {
                    var credSvc = _host.Services.GetRequiredService<ICredentialService>();
                    var existing = credSvc.GetAll();
                    var picker = new CredentialPickerDialog(credentialName, existing)
                    {
                        Owner = GetActiveOwnerWindow()
                    };
                    var dialogResult = picker.ShowDialog();
                    return dialogResult != true ? null : picker.Result;
                });
            };
        }

        var browserService = _host.Services.GetRequiredService<BrowserServiceRouter>();
        // JavaScript execution in the browser is confirmed with the script text unless
        // BrowserRequireConfirmationForJs is off.
        browserService.ConfirmJsCallback = async (script) =>
        {
            if (!settings.BrowserRequireConfirmationForJs)
                return true;

            return await Dispatcher.InvokeAsync(() =>
            {
                var dialog = new ConfirmJsDialog(script, settings.AgentName)
                {
                    Owner = GetActiveOwnerWindow()
                };
                dialog.ShowDialog();
                return dialog.IsAllowed;
            });
        };

        // Overlay (hidden, shown via hotkey)
        var overlayVm = _host.Services.GetRequiredService<OverlayViewModel>();
        var hotkeyService = _host.Services.GetRequiredService<IHotkeyService>();
        var activeWindowService = _host.Services.GetRequiredService<IActiveWindowService>();
        // Both windows are built on the same overlay view model, so the conversation stays the
        // same when switching between panel and window mode.
        _overlayWindow = new OverlayWindow(overlayVm, hotkeyService, activeWindowService, settingsService);
        // Only the overlay is shown further down; the chat window stays hidden until a mode
        // switch, the hotkey path or the wake word shows it.
        _chatWindow = new ChatWindow(overlayVm, settingsService);

        // Always-current font settings for every chat document.
        _host.Services.GetRequiredService<Selrilix.App.ViewModels.SettingsViewModel>()
            .PropertyChanged += (_, args) =>
            {
                // Only changes to these two properties trigger a refresh, which is posted to the
                // UI thread.
                if (args.PropertyName is "ChatFontFamily" or "ChatFontSize")
                    Dispatcher.BeginInvoke(() => overlayVm.RefreshFontSettings());
            };

        // Switch UI mode (panel ↔ window)
        overlayVm.SwitchModeCallback = (mode) =>
        {
            // Mode "window" moves from the panel to the chat window; any other value hides the
            // chat window and shows the panel.
            Dispatcher.BeginInvoke(() =>
            {
                if (mode == "window")
                {
                    // Panel → Window: hide panel, show window
                    _overlayWindow!.AnimateHide();
                    _chatWindow!.Show();
                    _chatWindow.Activate();
                    _chatWindow.FocusInput();
                }
                else
                {
                    // Window → Panel: hide window, show panel
                    _chatWindow!.Hide();
                    _overlayWindow!.AnimateShow();
                }
            });
        };

        // Wire settings button via callback
        overlayVm.OpenSettingsCallback = () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The settings window is reused while it is loaded; after it closes, the Closed
                // handler clears the field and a new window is built on the next request.
                if (_settingsWindow == null || !_settingsWindow.IsLoaded)
                {
                    var settingsVm = _host.Services.GetRequiredService<SettingsViewModel>();
                    _settingsWindow = new SettingsWindow(settingsVm);
                    _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                }
                if (_settingsWindow.IsVisible)
                    _settingsWindow.Activate();
                else
                    _settingsWindow.Show();
            });
        };

        // Wire notifications button → open persistent history window
        overlayVm.ShowNotificationsCallback = () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A new history window opens on each click; earlier ones are not reused.
                var historyWindow = new NotificationHistoryWindow(
                    _host.Services.GetRequiredService<INotificationService>());
                historyWindow.Show();
            });
        };

        // The overlay must be shown, and _overlayWindow set, before SetupTrayIcon, whose overlay
        // factory dereferences the field.
        _overlayWindow.Show();

        // The hotkey service starts before its event is subscribed on the next line.
        hotkeyService.Start();
        hotkeyService.HotkeyTriggered += (_, _) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                // When the hotkey fires while the chat window is open, the app falls back to panel
                // mode and saves that choice without awaiting; the overlay is then toggled.
                // Example: chat visible and panel hidden leads to chat hidden and panel shown.
                if (_chatWindow!.IsVisible)
                {
                    _chatWindow.Hide();
                    overlayVm.CurrentUiMode = "panel";
                    settingsService.Current.PreferredUiMode = "panel";
                    _ = settingsService.SaveAsync();
                }

                // IsShowing decides the direction, so each press flips the panel between shown and
                // hidden.
                if (_overlayWindow!.IsShowing)
                    _overlayWindow.AnimateHide();
                else
                    _overlayWindow.AnimateShow();
            });
        };

        // Wake Word (if enabled)
        if (settings.EnableWakeWord)
        {
            var wakeWordService = _host.Services.GetRequiredService<IWakeWordService>();
            // On detection the preferred UI is brought up and then recording is toggled, so speech
            // after the wake word is captured.
            wakeWordService.WakeWordDetected += (_, _) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (settingsService.Current.PreferredUiMode == "window")
                    {
                        _chatWindow!.Show();
                        _chatWindow.Activate();
                        _chatWindow.FocusInput();
                    }
                    else
                    {
                        _overlayWindow!.AnimateShow();
                    }
                    overlayVm.ToggleRecordingCommand.Execute(null);
                });
            };
            wakeWordService.Start();
        }

        // Tray icon
        SetupTrayIcon();

        // The host starts its hosted services only after the windows, tray and callbacks are in
        // place.
        await _host.StartAsync();

        // Prevent sleep if configured
        if (settings.PreventSleep)
        {
            Selrilix.Services.SystemManagement.SleepPrevention.PreventSleep();
        }

        // Start Ollama for the local provider — fire-and-forget to avoid blocking startup
        if (settings.OllamaAutoStart && settings.SelectedProvider.Equals("local", StringComparison.OrdinalIgnoreCase))
        {
            // The local model service is started only when auto-start is on and the selected
            // provider is "local" (case-insensitive), and only if it reports as installed.
            var ollamaService = _host.Services.GetRequiredService<IOllamaService>();
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await ollamaService.CheckInstalledAsync())
                        await ollamaService.StartAsync();
                }
                catch (Exception)
                {
                }
            });
        }

        // Start messaging bridge — fire-and-forget to avoid blocking startup
        if (settings.EnableMessaging)
        {
            var messagingService = _host.Services.GetRequiredService<MessagingService>();
            _ = Task.Run(async () =>
            {
                try { await messagingService.StartAsync(); }
                catch (Exception) { }
            });
        }

        // Start scheduler
        if (settings.EnableScheduler)
        {
            var schedulerService = _host.Services.GetRequiredService<ISchedulerService>();
            // The scheduler receives a Task<bool> per fired task and can await the outcome.
            // InvokeAsync with an async delegate yields a DispatcherOperation whose Task is
            // Task<Task<bool>>; Unwrap turns it into a task that completes when
            // HandleScheduledTaskAsync itself finishes on the UI thread.
            schedulerService.TaskFired += (_, args) =>
            {
                args.RegisterHandler(Dispatcher.InvokeAsync(() => HandleScheduledTaskAsync(args.Task, overlayVm, toolExecutor)).Task.Unwrap());
            };
            // The scheduler starts after the TaskFired handler is attached, so no fired task lacks
            // a handler.
            _ = Task.Run(async () =>
            {
                try { await schedulerService.StartAsync(); }
                catch (Exception) { }
            });
        }

        // Start plugin system
        if (settings.EnablePlugins)
        {
            var pluginEventService = _host.Services.GetRequiredService<IPluginEventService>();
            _ = Task.Run(async () =>
            {
                try { await pluginEventService.StartAsync(); }
                catch (Exception) { }
            });
        }

        // Wire toast notification activation (user clicks on a Selrilix toast)
        try
        {
            // Toast activation events are marshalled to the UI thread; registration errors are
            // ignored, leaving toast clicks without effect.
            Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated +=
                args => Dispatcher.BeginInvoke(() =>
                {
                    // HandleActivated exists only on the concrete toast service, so it is called
                    // only when the registered service is that type.
                    var notifSvc = _host?.Services.GetService(typeof(INotificationService))
                        as Selrilix.Services.Notifications.ToastNotificationService;
                    notifSvc?.HandleActivated(args.Argument);

                    // Open history window on any toast click (body click or action button)
                    var notificationService = _host?.Services.GetRequiredService<INotificationService>();
                    // Any toast click opens a new history window, whether the body or an action
                    // button was clicked.
                    if (notificationService != null)
                    {
                        var historyWin = new NotificationHistoryWindow(notificationService);
                        historyWin.Show();
                        historyWin.Activate();
                    }
                });
        }
        catch
        {
        }

        // Load notification history and copy Selrilix logo to AppData for toasts
        var notifService = _host.Services.GetService(typeof(INotificationService)) as Selrilix.Services.Notifications.ToastNotificationService;
        // History loading, the display name and the logo path apply only to the concrete toast
        // service.
        if (notifService != null)
        {
            notifService.LoadHistory();
            notifService.UpdateDisplayName(settings.AgentName);
            try
            {
                var appDataDir = Constants.AppDataFolder;
                Directory.CreateDirectory(appDataDir);
                var logoDest = Path.Combine(appDataDir, "logo.png");
                // The logo is copied out of the application resources only once; an existing file
                // is kept as it is.
                if (!File.Exists(logoDest))
                {
                    var logoSrc = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icons/logo.png"))?.Stream;
                    if (logoSrc != null)
                    {
                        using var fs = File.Create(logoDest);
                        logoSrc.CopyTo(fs);
                    }
                }
                // The path is set whether or not a copy happened in this run; any I/O error skips
                // it.
                notifService.SetAppLogoPath(logoDest);
            }
            catch (Exception)
            {
            }
        }

        // First-run onboarding via command-line flag (after tray icon is ready)
        if (startInOnboarding)
        {
            // Onboarding opens the settings window and starts the onboarding flow in it, after the
            // tray and services are running.
            var settingsVm = _host.Services.GetRequiredService<SettingsViewModel>();
            _settingsWindow = new SettingsWindow(settingsVm);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
            _settingsWindow.StartOnboarding();
        }
        else if (startInSettings)
        {
            // This path serves "--open-settings", for example after RestartApp(true).
            var settingsVm = _host.Services.GetRequiredService<SettingsViewModel>();
            _settingsWindow = new SettingsWindow(settingsVm);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }

        // Start periodic license check
        licenseService.StartPeriodicCheck();
        // A license that becomes invalid while running shows the license window again; anything
        // but acceptance shuts the app down.
        licenseService.LicenseInvalidated += (_, _) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                var licenseWindow = new LicenseWindow(licenseService, settingsService, protector,
                    Selrilix.App.Helpers.Loc.Get("S.License.Invalid"));
                if (licenseWindow.ShowDialog() != true)
                    Shutdown();
            });
        };

        // Wire force-install update callback
        licenseService.UpdateAvailable += async (_, update) =>
        {
            // The event handler is async void, so all failures are caught here; on a successful
            // install, Shutdown is marshalled to the UI thread.
            try
            {
                var svc = _host.Services.GetRequiredService<IUpdateService>();
                var success = await svc.DownloadAndInstallAsync(update);
                if (success) await Dispatcher.InvokeAsync(() => Shutdown());
            }
            catch (Exception) { }
        };

        // Register Windows Explorer "Send to Selrilix" context menu
        if (settings.EnableContextMenu)
        {
            // Registration happens only when enabled and not yet registered; turning the setting
            // off does not unregister here.
            if (!ContextMenuService.IsRegistered())
                ContextMenuService.Register();
        }

        // Handle command-line file arguments (for initial launch)
        HandleFileArgument(e.Args, overlayVm);

        // Start named pipe server to receive files from other processes
        StartPipeServer(overlayVm);
    }

    /// <summary>
    /// Builds the tray view model with factories for the overlay and settings windows. It must be
    /// called after _overlayWindow is assigned, because the overlay factory dereferences that
    /// field.
    /// </summary>
    private void SetupTrayIcon()
    {
        // The settings factory shares the reuse rule of OpenSettingsCallback: return the loaded
        // window, or create a new one when it is null or was never loaded.
        var trayVm = new TrayIconViewModel(
            overlayFactory: () => _overlayWindow!,
            settingsFactory: () =>
            {
                if (_settingsWindow == null || !_settingsWindow.IsLoaded)
                {
                    var settingsVm = _host.Services.GetRequiredService<SettingsViewModel>();
                    _settingsWindow = new SettingsWindow(settingsVm);
                    _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                }
                return _settingsWindow;
            }
        );

        // Wire up show overlay action
        trayVm.SetShowOverlayAction(() =>
        {
            var settings = _host.Services.GetRequiredService<ISettingsService>();
            if (settings.Current.PreferredUiMode == "window")
            {
                _chatWindow?.Show();
                _chatWindow?.Activate();
                _chatWindow?.FocusInput();
            }
            else
            {
                _overlayWindow?.AnimateShow();
            }
        });

        // Manual context menu
        var contextMenu = CreateTrayContextMenu(trayVm);

        // If the icon resource is missing, the tray icon is still created, only without an image.
        var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icons/selrilix-tray.ico"))?.Stream;
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "Selrilix",
            ContextMenu = contextMenu,
            DataContext = trayVm
        };
        if (iconStream != null)
        {
            _trayIcon.Icon = new System.Drawing.Icon(iconStream);
        }
        // A double click on the tray icon runs the same command as the Show Panel menu item.
        _trayIcon.TrayMouseDoubleClick += (_, _) => trayVm.ShowPanelCommand.Execute(null!);
        // A TaskbarIcon made in code (not in XAML) is only shown once it is created explicitly;
        // without Efficiency Mode, which would lower the priority of the app and all it starts.
        _trayIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>
    /// Menu headers are read from the localization service when the menu is built, so ApplyLanguage
    /// rebuilds the menu to pick up a new language.
    /// </summary>
    private System.Windows.Controls.ContextMenu CreateTrayContextMenu(TrayIconViewModel vm)
    {
        var menu = new System.Windows.Controls.ContextMenu();

        // Each item forwards to a command on the tray view model, except version history, which
        // opens the rollback window directly.
        var showItem = new System.Windows.Controls.MenuItem { Header = Loc.Get("S.Tray.ShowPanel") };
        showItem.Click += (_, _) => vm.ShowPanelCommand.Execute(null!);
        menu.Items.Add(showItem);

        var settingsItem = new System.Windows.Controls.MenuItem { Header = Loc.Get("S.Tray.Settings") };
        settingsItem.Click += (_, _) => vm.OpenSettingsCommand.Execute(null!);
        menu.Items.Add(settingsItem);

        var historyItem = new System.Windows.Controls.MenuItem { Header = Loc.Get("S.Tray.VersionHistory") };
        historyItem.Click += (_, _) => OpenRollbackWindow();
        menu.Items.Add(historyItem);

        menu.Items.Add(new System.Windows.Controls.Separator());

        var exitItem = new System.Windows.Controls.MenuItem { Header = Loc.Get("S.Tray.Exit") };
        exitItem.Click += (_, _) => vm.ExitCommand.Execute(null!);
        menu.Items.Add(exitItem);

        return menu;
    }

    private void OpenRollbackWindow()
    {
        // The rollback window follows the same reuse rule as the settings window; a new window
        // also gets a fresh transient view model.
        if (_rollbackWindow == null || !_rollbackWindow.IsLoaded)
        {
            var rollbackVm = _host.Services.GetRequiredService<RollbackViewModel>();
            _rollbackWindow = new RollbackWindow(rollbackVm);
            _rollbackWindow.Closed += (_, _) => _rollbackWindow = null;
        }
        _rollbackWindow.Show();
        _rollbackWindow.Activate();
    }

    /// <summary>
    /// Swaps the string dictionary for the given language code. Example: "de" loads
    /// "Resources/Strings/Strings.de.xaml" after every merged dictionary whose source contains
    /// "Strings/Strings." has been removed.
    /// </summary>
    public void ApplyLanguage(string langCode)
    {
        // Find and remove old strings dictionary, add new one
        var uri = new Uri($"Resources/Strings/Strings.{langCode}.xaml", UriKind.Relative);
        // The removal list is copied with ToList before removing, so the merged collection is not
        // changed while it is being enumerated.
        var toRemove = Resources.MergedDictionaries.Where(d => d.Source?.OriginalString.Contains("Strings/Strings.") == true).ToList();
        foreach (var d in toRemove)
            Resources.MergedDictionaries.Remove(d);
        // The new dictionary is appended last, so its keys take precedence over earlier merged
        // dictionaries.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = uri });

        // Refresh tray menu (static items)
        if (_trayIcon?.ContextMenu != null && _trayIcon.DataContext is TrayIconViewModel vm)
        {
            _trayIcon.ContextMenu = CreateTrayContextMenu(vm);
        }
    }

    /// <summary>
    /// Chooses the dark or light theme file from the Windows app theme setting and replaces the
    /// current theme dictionary.
    /// </summary>
    private void ApplyTheme()
    {
        var isDark = IsSystemDarkTheme();
        var newSource = isDark
            ? new Uri("Resources/Themes/ThemeDark.xaml", UriKind.Relative)
            : new Uri("Resources/Themes/ThemeLight.xaml", UriKind.Relative);

        // Remove existing theme dictionaries
        var toRemove = Resources.MergedDictionaries
            .Where(d => d.Source?.OriginalString.Contains("Theme") == true)
            .ToList();
        // Every merged dictionary whose source path contains "Theme" is removed, not only the two
        // theme files.
        foreach (var dict in toRemove)
            Resources.MergedDictionaries.Remove(dict);

        var newDict = new ResourceDictionary { Source = newSource };
        Resources.MergedDictionaries.Add(newDict);
    }

    /// <summary>
    /// Sets the application-level AccentColor brush from a color string such as "#FF3366", or
    /// restores the theme's AccentColor when the string is empty or cannot be parsed.
    /// </summary>
    public static void ApplyAccentColor(string hex)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                // ColorConverter accepts hex forms and named colors; an invalid string throws and
                // falls through to the theme reset below.
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var newBrush = new System.Windows.Media.SolidColorBrush(color);
                // A key set directly on Application.Resources takes precedence over the same key
                // in merged dictionaries, so this overrides the theme's accent.
                Current.Resources["AccentColor"] = newBrush;
                return;
            }
            catch { }
        }

        // Reset to theme default
        var themeDicts = Current.Resources.MergedDictionaries.Where(d => d.Source?.OriginalString.Contains("Theme") == true).ToList();
        // The first theme dictionary that defines AccentColor supplies the default; if none
        // defines it, the existing value is left unchanged.
        foreach (var d in themeDicts)
        {
            if (d.Contains("AccentColor"))
            {
                Current.Resources["AccentColor"] = d["AccentColor"];
                break;
            }
        }
    }

    /// <summary>
    /// Reads the Windows setting AppsUseLightTheme; a missing key, a non-integer value or any
    /// registry error counts as light.
    /// </summary>
    private static bool IsSystemDarkTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // Only an integer 0 means dark; any other value means light.
            return value is int v && v == 0; // 0 = dark, 1 = light
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends this process's arguments as one line to the running instance's pipe server and returns
    /// silently on any failure, including the connect timeout.
    /// </summary>
    private static void SendArgsToPipe(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 3000 ms for the server; on timeout an exception is thrown and
            // swallowed, and the caller then shuts down anyway.
            client.Connect(3000);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            // Arguments containing a space are wrapped in quotes so ParseCommandLine can rebuild
            // them. Example: ["--file", "C:\My Docs\a.txt"] becomes --file "C:\My Docs\a.txt".
            writer.WriteLine(string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs a loop on the thread pool that accepts one client at a time, reads one line, parses it
    /// and hands the arguments to HandleFileArgument on the UI thread; OnExit cancels the loop
    /// through _pipeCts.
    /// </summary>
    private void StartPipeServer(OverlayViewModel overlayVm)
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;

        // A new server stream is created on each pass and disposed at the end of it, so exactly
        // one connection is served per pass.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The limit of one server instance means a second server with this name cannot
                    // be opened while this one exists.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(token);

                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // Only the first line is read; anything the client sends after it is ignored.
                    var commandLine = await reader.ReadLineAsync(token);

                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        // Parse the received command line args
                        var args = ParseCommandLine(commandLine);
                        // HandleFileArgument touches the view model and windows, so it runs on the
                        // UI thread, and the loop waits for it before accepting the next client.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            HandleFileArgument(args, overlayVm);
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from OnExit ends the loop; other errors wait 500 ms and then
                    // open a new server.
                    break;
                }
                catch (Exception)
                {
                    // Brief delay before retry
                    try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
                }
            }
        }, token);
    }

    /// <summary>
    /// Splits on spaces outside quotes and drops the quote characters. Example: --file "a b.txt"
    /// gives ["--file", "a b.txt"]; repeated spaces produce no empty arguments.
    /// </summary>
    private static string[] ParseCommandLine(string commandLine)
    {
        // Simple parser: split by spaces, respecting quotes
        var args = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in commandLine)
        {
            // A quote only toggles the in-quotes state; it is never copied into the argument.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (ch == ' ' && !inQuotes)
            {
                // An empty builder is not added, which skips runs of spaces and empty quoted
                // strings.
                if (sb.Length > 0)
                {
                    args.Add(sb.ToString());
                    sb.Clear();
                }
            }
            else
            {
                sb.Append(ch);
            }
        }

        // The last argument has no trailing space, so it is flushed here.
        if (sb.Length > 0)
            args.Add(sb.ToString());

        return args.ToArray();
    }

    /// <summary>
    /// Only the first "--file" is used, and it must be followed by another argument; a trailing
    /// "--file" with no path is ignored.
    /// </summary>
    private void HandleFileArgument(string[] args, OverlayViewModel overlayVm)
    {
        var fileArgIndex = Array.IndexOf(args, "--file");
        // An index equal to the last position means the flag has no value after it.
        if (fileArgIndex < 0 || fileArgIndex >= args.Length - 1)
            return;

        var filePath = args[fileArgIndex + 1];
        HandleFileFromPath(filePath, overlayVm);
    }

    /// <summary>
    /// Attaches the file to the active conversation as pending context and shows the preferred UI.
    /// Large or binary files are referenced only by name and path, while text files are inlined.
    /// </summary>
    private void HandleFileFromPath(string filePath, OverlayViewModel overlayVm)
    {
        try
        {
            // A path that does not exist returns without showing any window.
            if (!File.Exists(filePath))
                return;

            var fileInfo = new FileInfo(filePath);
            // The limit comes from settings; 10_485_760 bytes (10 × 1024 × 1024) is used only when
            // the host is not available.
            var maxBytes = _host?.Services.GetRequiredService<ISettingsService>().Current.MaxFileSizeBytes ?? 10_485_760;

            string contextText;
            // Files over the limit are not read at all. Example: with the 10 MiB limit, a 12 MiB
            // file becomes just a name-and-path line.
            if (fileInfo.Length > maxBytes)
            {
                contextText = $"[File: {fileInfo.Name}] ({filePath})";
            }
            else
            {
                var bytes = File.ReadAllBytes(filePath);
                // Any zero byte marks the file as binary, so it is referenced by name and path
                // only and not inlined.
                if (Array.Exists(bytes, b => b == 0))
                {
                    contextText = $"[File: {fileInfo.Name}] ({filePath})";
                }
                else
                {
                    // Text is decoded as UTF-8 and placed inside a fenced block under the file
                    // name.
                    var text = Encoding.UTF8.GetString(bytes);
                    contextText = $"[File: {fileInfo.Name}]\n```\n{text}\n```";
                }
            }

            // Setting PendingFileContext replaces any context attached earlier and not yet sent.
            var conversation = overlayVm.ActiveConversation;
            conversation.PendingFileContext = contextText;
            // The bubble shows only a localized attachment notice with the file name; the full
            // content stays in PendingFileContext.
            conversation.Bubbles.Add(new ChatBubble
            {
                Role = "user",
                Content = Selrilix.App.Helpers.Loc.Get("S.Chat.FileAttached", fileInfo.Name),
                Timestamp = DateTime.Now,
                IsFileAttachment = true,
                FileName = fileInfo.Name
            });

            ShowOverlayOrChatWindow();
        }
        catch (Exception)
        {
            // Silently fail — don't disrupt the running instance
            ShowOverlayOrChatWindow();
        }
    }

    /// <summary>
    /// Shows the chat window when the preferred mode is "window" and the overlay panel otherwise;
    /// without a host it falls back to the panel.
    /// </summary>
    private void ShowOverlayOrChatWindow()
    {
        var settings = _host?.Services.GetRequiredService<ISettingsService>();
        if (settings?.Current.PreferredUiMode == "window")
        {
            _chatWindow?.Show();
            _chatWindow?.Activate();
            _chatWindow?.FocusInput();
        }
        else
        {
            _overlayWindow?.AnimateShow();
        }
    }

    /// <summary>
    /// Theme and accent are reapplied on the UI thread after a General-category preference change,
    /// so a Windows dark/light switch is followed while the app runs.
    /// </summary>
    private void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Changes in other categories are ignored.
        if (e.Category == Microsoft.Win32.UserPreferenceCategory.General)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ApplyTheme();
                if (_host != null)
                {
                    ApplyAccentColor(_host.Services.GetRequiredService<ISettingsService>().Current.OverlayAccentColor);
                }
            });
        }
    }

    /// <summary>
    /// Dispatcher exceptions show a message box with the message and type name only.
    /// </summary>
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            MessageBox.Show($"Unexpected error: {e.Exception.Message}\n\n{e.Exception.GetType().Name}", "Selrilix – Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
        // Marking the exception handled keeps the app running after a UI-thread exception.
        e.Handled = true;
    }

    /// <summary>
    /// A message box is shown for non-UI-thread exceptions; this handler does not stop the process
    /// from terminating.
    /// </summary>
    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        try
        {
            MessageBox.Show($"Critical error: {ex?.Message ?? "Unknown"}\n\n{ex?.GetType().Name}", "Selrilix – Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marking unobserved task exceptions as observed keeps fire-and-forget tasks from escalating
    /// their failures.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
    }

    /// <summary>
    /// Stops work in order: pipe and mutex first, then license checks, agent processes, hotkey,
    /// scheduler, plugins, toasts, messaging, browser, voice and tray. Settings are saved last, and
    /// the host is stopped and disposed only then. Each step is wrapped so that one failure does
    /// not skip the others.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Unregister user preference handler to prevent memory leak
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

        // Dispose synchronous resources immediately
        try { _pipeCts?.Cancel(); _pipeCts?.Dispose(); } catch { }
        // The mutex was acquired on the UI thread, and ReleaseMutex must run on the owning thread,
        // which this method stays on. If this instance never owned the mutex, the call throws and
        // the catch absorbs it.
        try { _singleInstanceMutex?.ReleaseMutex(); _singleInstanceMutex?.Dispose(); } catch { }

        // Stop periodic license checks
        var licenseService = _host?.Services.GetService(typeof(ILicenseService)) as ILicenseService;
        // GetService is used instead of GetRequiredService because _host may be null if startup
        // ended early, for example in a second instance.
        if (licenseService != null)
        {
            licenseService.StopPeriodicCheck();
            (licenseService as IDisposable)?.Dispose();
        }

        // Kill all CLI agent processes immediately
        var cliAgents = _host?.Services.GetService(typeof(Selrilix.Core.Services.ICliAgentService))
            as Selrilix.Core.Services.ICliAgentService;
        // Agent processes are killed synchronously, so none outlive the app.
        if (cliAgents != null)
        {
            try { cliAgents.KillAllAgents(); } catch { }
        }

        // The hotkey service is stopped before it is disposed.
        var hotkeyService = _host?.Services.GetService(typeof(IHotkeyService)) as IHotkeyService;
        hotkeyService?.Stop();
        (hotkeyService as IDisposable)?.Dispose();

        // Stop background services. The dispatcher is shutting down and no await would resume, so
        // the asynchronous stops here and below are waited for on the thread pool.
        var schedulerService = _host?.Services.GetService(typeof(ISchedulerService)) as ISchedulerService;
        // Waiting on the thread pool keeps the async stop from needing the UI dispatcher, which is
        // shutting down.
        if (schedulerService != null)
        {
            try { Task.Run(() => schedulerService.StopAsync()).GetAwaiter().GetResult(); } catch { }
        }

        var pluginEventService = _host?.Services.GetService(typeof(IPluginEventService)) as IDisposable;
        if (pluginEventService != null)
        {
            try { pluginEventService.Dispose(); } catch { }
        }

        try { Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.Uninstall(); } catch { }

        // The messaging bridge is stopped the same way, blocking until StopAsync completes or
        // throws.
        var messagingService = _host?.Services.GetService(typeof(MessagingService)) as MessagingService;
        if (messagingService != null)
        {
            try { Task.Run(() => messagingService.StopAsync()).GetAwaiter().GetResult(); } catch { }
        }

        var browserRouter = _host?.Services.GetService(typeof(BrowserServiceRouter)) as BrowserServiceRouter;
        if (browserRouter != null)
        {
            try { browserRouter.ShutdownAll(); } catch { }
        }

        var wakeWordService = _host?.Services.GetService(typeof(IWakeWordService)) as IWakeWordService;
        wakeWordService?.Stop();
        (wakeWordService as IDisposable)?.Dispose();
        (_host?.Services.GetService(typeof(IAudioCaptureService)) as IAudioCaptureService)?.Dispose();

        // The tray icon is disposed explicitly, before the settings save and the host shutdown.
        _trayIcon?.Dispose();

        // Force final save before disposing host (may be unsaved if app closed too fast)
        if (_host != null)
        {
            var settings = _host.Services.GetService(typeof(ISettingsService)) as ISettingsService;
            if (settings != null)
            {
                // The final save runs before the host is disposed, since disposal releases the
                // singleton settings service.
                try { Task.Run(() => settings.SaveAsync()).GetAwaiter().GetResult(); } catch { }
            }

            // Host.StopAsync is waited for on the thread pool for the same dispatcher reason; the
            // host is disposed only after it returns.
            Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Runs one fired scheduled task on the UI thread and returns true when it was handled, false
    /// on failure, on a failed tool call or on an unknown action type.
    /// </summary>
    private async Task<bool> HandleScheduledTaskAsync(
        ScheduledTask task,
        OverlayViewModel overlayVm,
        IToolExecutor toolExecutor)
    {
        try
        {
            // Action types not listed here leave the switch and return false at the end.
            switch (task.ActionType)
            {
                // Title and message default to the task's name and description; the payload can
                // override them.
                case ScheduledActionType.Notify:
                    var notificationService = _host.Services.GetRequiredService<INotificationService>();
                    // Parse JSON payload for title/message, or use the plain payload as message
                    var schedTitle = task.Name;
                    var schedMessage = task.Description;
                    // A payload starting with "{" is read as JSON with optional "title" and
                    // "message"; any other payload becomes the message. Example: {"message":"Stand
                    // up"} keeps the task name as the title. Invalid JSON keeps both defaults.
                    if (!string.IsNullOrWhiteSpace(task.ActionPayload))
                    {
                        try
                        {
                            if (task.ActionPayload.TrimStart().StartsWith("{"))
                            {
                                var jp = System.Text.Json.JsonDocument.Parse(task.ActionPayload).RootElement;
                                if (jp.TryGetProperty("title", out var ti)) schedTitle = ti.GetString() ?? schedTitle;
                                if (jp.TryGetProperty("message", out var mi)) schedMessage = mi.GetString() ?? schedMessage;
                            }
                            else
                                schedMessage = task.ActionPayload;
                        }
                        catch
                        {
                        }
                    }
                    // A notify task always counts as handled once the notification is sent.
                    await notificationService.SendAsync(new NotificationRequest(
                        schedTitle, schedMessage, NotificationType.Reminder));
                    return true;

                // The payload is placed in the input box, and after a 100 ms wait the submit
                // command runs as if the user had sent it.
                case ScheduledActionType.AiPrompt:
                    overlayVm.InputText = task.ActionPayload;
                    await Task.Delay(100);
                    overlayVm.SubmitCommand.Execute(null);
                    return true;

                // The payload must be JSON with a "tool" name and optional "arguments"; a missing
                // "tool" throws and is reported as a failed task.
                case ScheduledActionType.ToolCall:
                    try
                    {
                        var payloadDoc = System.Text.Json.JsonDocument.Parse(task.ActionPayload);
                        var payloadRoot = payloadDoc.RootElement;
                        // A null tool name becomes an empty string and is passed on to the
                        // executor as it is.
                        var toolName = payloadRoot.GetProperty("tool").GetString() ?? "";
                        // The arguments are passed as raw JSON text; without an "arguments"
                        // property an empty object is used.
                        var argsJson = payloadRoot.TryGetProperty("arguments", out var argsElement)
                            ? argsElement.GetRawText()
                            : "{}";

                        // The call id is the first 12 of the 32 hex digits of a new GUID formatted
                        // with "N".
                        var toolCall = new ToolCall(Guid.NewGuid().ToString("N")[..12], toolName, argsJson);
                        var result = await toolExecutor.ExecuteAsync(toolCall);

                        var notificationSvc = _host.Services.GetRequiredService<INotificationService>();
                        await notificationSvc.SendAsync(new NotificationRequest(
                            $"Scheduled: {task.Name}",
                            result.IsError ? $"Error: {result.Content}" : result.Content,
                            result.IsError ? NotificationType.Error : NotificationType.Success));

                        // Both outcomes are notified; the return value reflects only whether the
                        // tool reported an error.
                        return !result.IsError;
                    }
                    catch (Exception ex)
                    {
                        // Parse and execution exceptions are reported as a notification and make
                        // the task count as failed.
                        var notificationSvc = _host.Services.GetRequiredService<INotificationService>();
                        await notificationSvc.SendAsync(new NotificationRequest(
                            $"Scheduled task failed: {task.Name}",
                            ex.Message,
                            NotificationType.Error));
                        return false;
                    }

                // Suggestions are shown only when the proactive assistant is enabled; when it is
                // off, the task still counts as handled and nothing is shown.
                case ScheduledActionType.Suggestion:
                    // Proactive assistant: show an actionable toast and, if accepted,
                    // submit the task description as a prompt.
                    var settings = _host.Services.GetRequiredService<ISettingsService>().Current;
                    // Returning true here means a disabled assistant does not mark the task as
                    // failed.
                    if (!settings.EnableProactiveAssistant)
                        return true;

                    var notifSvc = _host.Services.GetRequiredService<INotificationService>();
                    var proactiveTitle = !string.IsNullOrWhiteSpace(task.Name)
                        ? task.Name
                        : Loc.Get("S.Proactive.NotificationTitle");
                    var proactiveMessage = task.Description;
                    var acceptLabel = Loc.Get("S.Proactive.Accept");
                    var dismissLabel = Loc.Get("S.Proactive.Dismiss");

                    var notifRequest = new NotificationRequest(
                        proactiveTitle,
                        proactiveMessage,
                        NotificationType.Reminder,
                        Actions: new List<string> { acceptLabel, dismissLabel });

                    // Waits up to five minutes for a button choice on the toast.
                    var response = await notifSvc.SendWithActionsAsync(
                        notifRequest, TimeSpan.FromMinutes(5));

                    // Only the accept label triggers the prompt; dismissal, timeout or any other
                    // response leaves the input alone.
                    if (response == acceptLabel)
                    {
                        overlayVm.InputText = task.Description;
                        await Task.Delay(100);
                        overlayVm.SubmitCommand.Execute(null);
                    }
                    return true;
            }
        }
        catch (Exception)
        {
            // Task execution failure — return false, don't crash the app
        }
        // Reached for action types outside the switch and after any exception caught by the outer
        // handler.
        return false;
    }
}
