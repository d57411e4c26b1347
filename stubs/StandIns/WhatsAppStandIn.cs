using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the WhatsApp Cloud API (graph.facebook.com/v21.0) calls of WhatsAppProvider and
/// WhatsAppSetupService. An access token of Meta's form (starting "EAA") is accepted, any other
/// is refused as Graph does (OAuthException, code 190). Every numeric phone number id is a business
/// number whose display number is "+" and the id; messages sent from it and media uploaded to it
/// are kept in memory, the messages for <see cref="SentTo"/>. The inbound webhook is called by
/// whoever plays Meta's part, as Meta would.
/// </summary>
public static class WhatsAppStandIn
{
    private static readonly ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> Messages = new();
    private static readonly ConcurrentDictionary<string, (string MimeType, byte[] Content)> Media = new();

    public static void Map(WebApplication app)
    {
        var graph = app.MapGroup("/v21.0");

        graph.MapGet("/{id}", (HttpContext ctx, string id) => Authorized(ctx) ??
            (Media.TryGetValue(id, out var media)
                ? Results.Json(new { id, mime_type = media.MimeType, url = $"https://graph.facebook.com/v21.0/media-content/{id}" })
                : long.TryParse(id, out _)
                    ? Results.Json(new { id, display_phone_number = "+" + id, verified_name = $"Business {id}" })
                    : Error(100, $"Unsupported get request. Object with ID '{id}' does not exist.", 400)));

        graph.MapGet("/media-content/{id}", (HttpContext ctx, string id) => Authorized(ctx) ??
            (Media.TryGetValue(id, out var media) ? Results.Bytes(media.Content, media.MimeType) : Results.NotFound()));

        graph.MapPost("/{phoneNumberId}/messages", async (HttpContext ctx, string phoneNumberId) =>
        {
            if (Authorized(ctx) is { } refused)
                return refused;
            var message = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if (!long.TryParse(phoneNumberId, out _) || (string?)message?["to"] is not { Length: > 0 } to)
                return Error(100, "(#100) Invalid parameter", 400);
            var id = "wamid." + Guid.NewGuid().ToString("N");
            message["id"] = id;
            Messages.GetOrAdd(phoneNumberId, _ => new()).Enqueue(message);
            return Results.Json(new
            {
                messaging_product = "whatsapp",
                contacts = new[] { new { input = to, wa_id = to.TrimStart('+') } },
                messages = new[] { new { id } },
            });
        });

        graph.MapPost("/{phoneNumberId}/media", async (HttpContext ctx, string phoneNumberId) =>
        {
            if (Authorized(ctx) is { } refused)
                return refused;
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
                return Error(100, "(#100) The parameter file is required.", 400);
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var id = Guid.NewGuid().ToString("N");
            Media[id] = (form["type"].ToString() is { Length: > 0 } type ? type : "application/octet-stream", content.ToArray());
            return Results.Json(new { id });
        });
    }

    /// <summary>What the business number sent to <paramref name="to"/>: text bodies, or "[document ID] CAPTION".</summary>
    public static IReadOnlyList<string> SentTo(string phoneNumberId, string to) =>
        Messages.TryGetValue(phoneNumberId, out var sent)
            ? sent.Where(m => (string?)m["to"] == to)
                .Select(m => (string?)m["type"] == "document"
                    ? $"[document {m["document"]?["filename"]}] {m["document"]?["caption"]}"
                    : (string)m["text"]!["body"]!)
                .ToList()
            : [];

    private static IResult? Authorized(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer EAA", StringComparison.Ordinal)
            ? null
            : Error(190, "Invalid OAuth access token - Cannot parse access token", 401);

    private static IResult Error(int code, string message, int status) =>
        Results.Json(new { error = new { message, type = "OAuthException", code } }, statusCode: status);
}
