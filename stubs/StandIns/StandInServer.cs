namespace Selrilix.StandIns;

/// <summary>
/// One ASP.NET Core app, listening on 127.0.0.1, that stands in for the web APIs Selrilix calls.
/// The APIs' paths do not overlap, so a client whose requests are sent here with the path kept
/// reaches the matching stand-in.
/// </summary>
public static class StandInServer
{
    /// <summary>
    /// Builds the app; with port 0 the system picks a free port, read from app.Urls after start.
    /// </summary>
    public static WebApplication Create(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        AiStandIn.Map(app);
        GraphStandIn.Map(app);
        LicenseStandIn.Map(app);
        TelegramStandIn.Map(app);
        WhatsAppStandIn.Map(app);
        TwilioStandIn.Map(app);
        VoiceStandIn.Map(app);
        OllamaStandIn.Map(app);
        return app;
    }
}
