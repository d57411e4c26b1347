/*
 * Keeps To Do lists, tasks, Teams chats and calendar events per bearer token in memory and accepts
 * any non-empty token, unlike Microsoft Graph, which rejects a token it cannot validate.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the Microsoft Graph calls of the To Do and Teams tools. Each bearer token is an
/// account of its own, kept in memory, that starts as a new account does: one To Do list
/// ("Tasks", the default list) and the Teams chat with oneself ("48:notes").
/// </summary>
public static class GraphStandIn
{
    private sealed class Account
    {
        public readonly object Lock = new();
        public readonly Dictionary<string, (JsonObject List, List<JsonObject> Tasks)> Lists = new()
        {
            ["default"] = (new JsonObject { ["id"] = "default", ["displayName"] = "Tasks", ["wellknownListName"] = "defaultList" }, []),
        };
        public readonly Dictionary<string, (JsonObject Chat, List<JsonObject> Messages)> Chats = new()
        {
            ["48:notes"] = (new JsonObject { ["id"] = "48:notes", ["topic"] = null, ["chatType"] = "oneOnOne" }, []),
        };
        public readonly List<JsonObject> Events = [];
    }

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();

    public static void Map(WebApplication app)
    {
        var graph = app.MapGroup("/v1.0");

        graph.MapGet("/me/todo/lists", (HttpContext ctx) => WithAccount(ctx, account =>
            Results.Json(Collection(account.Lists.Values.Select(l => l.List)))));

        graph.MapGet("/me/todo/lists/{listId}/tasks", (HttpContext ctx, string listId) => WithAccount(ctx, account =>
            account.Lists.TryGetValue(listId, out var list)
                ? Results.Json(Collection(list.Tasks))
                : NotFound($"The list '{listId}' does not exist.")));

        graph.MapPost("/me/todo/lists/{listId}/tasks", async (HttpContext ctx, string listId) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            return WithAccount(ctx, account =>
            {
                if (!account.Lists.TryGetValue(listId, out var list))
                    return NotFound($"The list '{listId}' does not exist.");
                if (string.IsNullOrWhiteSpace((string?)body?["title"]))
                    return BadRequest("A task needs a title.");
                var task = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["title"] = (string?)body!["title"],
                    ["status"] = "notStarted",
                    ["importance"] = "normal",
                    ["createdDateTime"] = DateTimeOffset.UtcNow.ToString("o"),
                };
                if (body["dueDateTime"] is JsonObject due)
                    task["dueDateTime"] = due.DeepClone();
                list.Tasks.Add(task);
                return Results.Json(task, statusCode: 201);
            });
        });

        graph.MapPatch("/me/todo/lists/{listId}/tasks/{taskId}", async (HttpContext ctx, string listId, string taskId) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            return WithAccount(ctx, account =>
            {
                var task = account.Lists.TryGetValue(listId, out var list)
                    ? list.Tasks.FirstOrDefault(t => (string?)t["id"] == taskId)
                    : null;
                if (task is null)
                    return NotFound($"The task '{taskId}' does not exist in list '{listId}'.");
                // Only title, status, importance and dueDateTime are applied, and any other
                // property in the body, such as body or reminderDateTime, is dropped without an
                // error, whereas Graph updates every writable task property it is sent.
                foreach (var (key, value) in body ?? [])
                    if (key is "title" or "status" or "importance" or "dueDateTime")
                        task[key] = value?.DeepClone();
                if ((string?)task["status"] == "completed")
                    task["completedDateTime"] = new JsonObject { ["dateTime"] = DateTimeOffset.UtcNow.ToString("o"), ["timeZone"] = "UTC" };
                return Results.Json(task);
            });
        });

        graph.MapGet("/me/chats", (HttpContext ctx) => WithAccount(ctx, account =>
        {
            var top = int.TryParse(ctx.Request.Query["$top"], out var n) && n > 0 ? n : 50;
            return Results.Json(Collection(account.Chats.Values.Select(c => c.Chat).Take(top)));
        }));

        graph.MapPost("/chats/{chatId}/messages", async (HttpContext ctx, string chatId) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            return WithAccount(ctx, account =>
            {
                if (!account.Chats.TryGetValue(chatId, out var chat))
                    return NotFound($"The chat '{chatId}' does not exist.");
                if (string.IsNullOrEmpty((string?)body?["body"]?["content"]))
                    return BadRequest("A message needs body.content.");
                var message = new JsonObject
                {
                    ["id"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    ["chatId"] = chatId,
                    ["createdDateTime"] = DateTimeOffset.UtcNow.ToString("o"),
                    ["body"] = body!["body"]!.DeepClone(),
                };
                chat.Messages.Add(message);
                return Results.Json(message, statusCode: 201);
            });
        });

        graph.MapPost("/me/events", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            return WithAccount(ctx, account =>
            {
                if (body?["subject"] is null || body["start"] is null || body["end"] is null)
                    return BadRequest("An event needs subject, start and end.");
                if (!DateTime.TryParse((string?)body["start"]?["dateTime"], out _) || !DateTime.TryParse((string?)body["end"]?["dateTime"], out _))
                    return BadRequest("Cannot convert the literal to a date and time.");
                var created = (JsonObject)body.DeepClone();
                created["id"] = Guid.NewGuid().ToString("N");
                created["createdDateTime"] = DateTimeOffset.UtcNow.ToString("o");
                // The join link leads to no meeting; Graph would create an actual Teams meeting
                // for the event.
                if ((bool?)body["isOnlineMeeting"] == true)
                    created["onlineMeeting"] = new JsonObject { ["joinUrl"] = $"https://teams.microsoft.com/l/meetup-join/{created["id"]}" };
                account.Events.Add(created);
                return Results.Json(created, statusCode: 201);
            });
        });
    }

    /// <summary>Runs the handler on the token's account, or answers 401 without a token.</summary>
    private static IResult WithAccount(HttpContext ctx, Func<Account, IResult> handler)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length)
            return Results.Json(Error("InvalidAuthenticationToken", "Access token is empty."), statusCode: 401);
        var account = Accounts.GetOrAdd(auth["Bearer ".Length..], _ => new Account());
        lock (account.Lock)
            return handler(account);
    }

    private static JsonObject Collection(IEnumerable<JsonObject> items) =>
        new() { ["value"] = new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray()) };

    private static JsonObject Error(string code, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static IResult NotFound(string message) => Results.Json(Error("NotFound", message), statusCode: 404);

    private static IResult BadRequest(string message) => Results.Json(Error("BadRequest", message), statusCode: 400);
}
