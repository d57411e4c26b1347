using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.Services.Apps;
using Selrilix.Services.CliAgents;
using Selrilix.Services.Credentials;
using Selrilix.Services.Files;
using Selrilix.Services.License;
using Selrilix.Services.Memory;
using Selrilix.Services.Notifications;
using Selrilix.Services.Office;
using Selrilix.Services.Plugins;
using Selrilix.Services.Scheduling;
using Selrilix.Services.Security;
using Selrilix.Services.Settings;
using Selrilix.Services.SystemManagement;
using Selrilix.Services.Tools;
using Selrilix.Services.Versioning;
using Selrilix.Services.Window;

namespace Selrilix.Tests.Tools;

/// <summary>
/// The services ToolExecutor runs on, registered as App.xaml.cs registers them (those written so
/// far), over settings that allow one fresh folder and point the app tools at Debian's programs.
/// HTTP clients reach the stand-ins.
/// </summary>
internal sealed class ToolSetup
{
    public required ServiceProvider Services { get; init; }
    public required IToolExecutor Executor { get; init; }
    public required string Folder { get; init; }

    /// <summary><paramref name="more"/> adds the registrations a test needs beyond these.</summary>
    public static async Task<ToolSetup> CreateAsync(Action<IServiceCollection>? more = null)
    {
        // A fresh temp folder per setup, and the only folder the settings allow, so tools cannot
        // reach files left by other tests.
        var folder = Directory.CreateTempSubdirectory("selrilix-tools-").FullName;
        var settingsService = new JsonSettingsService();
        // Load first so the changes below apply on top of what is stored, then SaveAsync persists
        // them.
        await settingsService.LoadAsync();
        var protector = new DpapiProtector();
        var settings = settingsService.Current;
        settings.AllowedFolders = [folder];
        settings.RequireConfirmationBeforeWrite = false;
        settings.SevenZipPath = "/usr/bin/7z";
        settings.FfmpegPath = "/usr/bin/ffmpeg";
        // The Guid makes the token differ on every setup. It is protected with the same protector
        // registered below, so services can unprotect it.
        settings.MicrosoftGraphToken = protector.Protect("graph-" + Guid.NewGuid().ToString("N"));
        settings.SelectedProvider = "openai";
        settings.OpenAiApiKey = protector.Protect("sk-openai-test");
        await settingsService.SaveAsync();

        var services = new ServiceCollection();
        services.AddSingleton<ISettingsService>(settingsService);
        services.AddSingleton(protector);
        services.AddHttpClient();
        // Every client the factory builds, named ones included, gets the redirect handler. The
        // lambda runs per handler chain, so each chain counts its requests on its own
        // RequestCounter.
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => StandIn.CreateRedirectHandler(new RequestCounter())));
        services.AddSingleton<IPathValidator, PathValidator>();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IVersioningService, VersioningService>();
        services.AddSingleton<IActiveWindowService, ActiveWindowService>();
        AddToolService<ExcelService>(services);
        AddToolService<WordService>(services);
        AddToolService<OutlookService>(services);
        AddToolService<PowerPointService>(services);
        AddToolService<VlcService>(services);
        AddToolService<SevenZipService>(services);
        AddToolService<FfmpegService>(services);
        AddToolService<VsCodeService>(services);
        AddToolService<PhotoshopService>(services);
        AddToolService<IllustratorService>(services);
        AddToolService<MicrosoftToDoService>(services);
        AddToolService<TeamsService>(services);
        services.AddSingleton<ISystemService, SystemService>();
        services.AddSingleton<IToolExecutor, ToolExecutor>();
        services.AddSingleton<SecureMemoryStore>();
        services.AddSingleton<IMemoryService, MemoryService>();
        services.AddSingleton<ICredentialService, CredentialService>();
        services.AddSingleton<IAiProviderFactory, AiProviderFactory>();
        services.AddSingleton<IPluginService, PluginService>();
        services.AddSingleton<IPluginEventService, PluginEventService>();
        services.AddTransient<SignatureVerificationHandler>();
        // The named client keeps its own primary handler and signature check, and the defaults
        // above still apply to it.
        services.AddHttpClient("SelrilixApi")
            .ConfigurePrimaryHttpMessageHandler(_ => CertificatePinningHandler.Create())
            .AddHttpMessageHandler<SignatureVerificationHandler>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IPluginRepositoryService, PluginRepositoryService>();
        services.AddSingleton<ICliAgentService, CliAgentService>();
        services.AddSingleton<INotificationService, ToastNotificationService>();
        services.AddSingleton<ISchedulerService, SchedulerService>();

        // Runs after every registration here, so a test's registration of the same service type is
        // the one GetRequiredService returns.
        more?.Invoke(services);
        var provider = services.BuildServiceProvider();
        return new ToolSetup { Services = provider, Executor = provider.GetRequiredService<IToolExecutor>(), Folder = folder };
    }

    private static void AddToolService<T>(IServiceCollection services) where T : class, IOfficeToolService
    {
        services.AddSingleton<T>();
        // Forwards to the instance registered as T, so resolving T and enumerating
        // IOfficeToolService give the same object rather than two singletons.
        services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<T>());
    }

    /// <summary>
    /// The call id is "call-" plus the tool name, and the arguments reach the executor as their
    /// JSON serialization.
    /// </summary>
    public Task<ToolResult> RunAsync(string tool, object arguments) =>
        Executor.ExecuteAsync(new ToolCall("call-" + tool, tool, System.Text.Json.JsonSerializer.Serialize(arguments)));

    /// <summary>
    /// Paths are built under Folder, the one allowed folder.
    /// </summary>
    public string PathOf(params string[] parts) => Path.Combine([Folder, .. parts]);
}
