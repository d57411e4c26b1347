using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for Ollama's model-management API (version, tags, pull with streamed progress,
/// delete); its chat is the AI stand-in's /v1/chat/completions. It downloads nothing: a tag whose
/// name gives a size in billions of parameters ("qwen3:8b") pulls as a model of 0.6 GB per
/// billion, in ten progress steps, and is then listed until it is deleted; other tags do not exist.
/// </summary>
public static partial class OllamaStandIn
{
    private static readonly ConcurrentDictionary<string, (long Size, DateTime Modified)> Models = new();

    [GeneratedRegex(@"^[a-z0-9._-]+:(?:[a-z0-9.-]*?-)?(\d+(?:\.\d+)?)b(?:-[a-z0-9.-]+)?$")]
    private static partial Regex SizedTag();

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/version", () => Results.Json(new { version = "0.0.0-standin" }));

        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = Models.OrderBy(m => m.Key).Select(m => new { name = m.Key, model = m.Key, size = m.Value.Size, modified_at = m.Value.Modified }),
        }));

        app.MapPost("/api/pull", async (HttpContext ctx) =>
        {
            var tag = (string?)(await JsonNode.ParseAsync(ctx.Request.Body))?["model"] ?? "";
            var sized = SizedTag().Match(tag);
            ctx.Response.ContentType = "application/x-ndjson";
            async Task Line(object step)
            {
                await ctx.Response.WriteAsync(JsonSerializer.Serialize(step) + "\n");
                await ctx.Response.Body.FlushAsync();
            }

            await Line(new { status = "pulling manifest" });
            if (!sized.Success)
            {
                await Line(new { error = "pull model manifest: file does not exist" });
                return;
            }
            var total = (long)(double.Parse(sized.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 600_000_000);
            var digest = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tag)));
            for (var step = 1; step <= 10; step++)
            {
                await Task.Delay(20);
                await Line(new { status = $"pulling {digest[7..19]}", digest, total, completed = total * step / 10 });
            }
            await Line(new { status = "verifying sha256 digest" });
            await Line(new { status = "writing manifest" });
            Models[tag] = (total, DateTime.UtcNow);
            await Line(new { status = "success" });
        });

        app.MapDelete("/api/delete", async (HttpContext ctx) =>
        {
            var tag = (string?)(await JsonNode.ParseAsync(ctx.Request.Body))?["model"] ?? "";
            return Models.TryRemove(tag, out _) ? Results.Ok() : Results.Json(new { error = $"model '{tag}' not found" }, statusCode: 404);
        });
    }
}
