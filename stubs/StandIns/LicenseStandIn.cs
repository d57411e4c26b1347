using System.Text.Json.Nodes;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the Selrilix licence and plugin server. It holds no licences: every licence key is
/// refused (not_found), and what needs a licence (onboarding chat, plugin download, upload and
/// update check) answers 403. The plugin search is open and lists one plugin made from the query.
/// It cannot sign its answers for the public key built into the app, so it sends no signature.
/// </summary>
public static class LicenseStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/license/validate", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            var key = (string?)body?["license_key"];
            return Results.Json(new
            {
                valid = false,
                error = "not_found",
                message = string.IsNullOrEmpty(key) ? "No licence key was sent." : "This licence key is not registered.",
            });
        });

        app.MapGet("/v1/plugins/search", (string q) => Results.Json(new
        {
            results = new[]
            {
                new
                {
                    id = 1,
                    slug = q.ToLowerInvariant().Replace(' ', '-'),
                    name = q,
                    description = $"A plugin for {q}.",
                    version = "1.0.0",
                    author_name = "stand-in",
                    downloads = 0,
                    created_at = "2026-01-01T00:00:00Z",
                },
            },
        }));

        app.MapPost("/v1/onboarding/chat", LicenceRequired);
        app.MapGet("/v1/plugins/{slug}/download", LicenceRequired);
        app.MapPost("/v1/plugins/upload", LicenceRequired);
        app.MapPost("/v1/plugins/check-updates", LicenceRequired);
    }

    private static IResult LicenceRequired() =>
        Results.Json(new { error = "license_required", message = "A valid licence is required." }, statusCode: 403);
}
