/*
 * Serves Bot API methods for any token of the right shape without checking it, unlike Telegram,
 * whose server answers 401 for a token it did not issue.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the Telegram Bot API calls of TelegramProvider and TelegramSetupService
/// (https://api.telegram.org/bot{token}/{method}, reached through <see cref="HttpsProxy"/>). A token
/// of Telegram's form "{bot id}:{secret of 30 or more characters}" is a bot of its own, kept in
/// memory; any other token is refused with 401. Updates are queued by <see cref="Enqueue"/> (what a
/// user would write to the bot) and handed out by getUpdates as Telegram does; what the bot sends
/// is kept for <see cref="SentTo"/>.
/// </summary>
public static partial class TelegramStandIn
{
    private sealed class Bot(long id)
    {
        public readonly long Id = id;
        public readonly object Lock = new();
        public readonly List<JsonObject> Updates = [];
        public readonly List<JsonObject> Sent = [];
        public readonly Dictionary<string, (string Name, byte[] Content)> Files = [];
        public int NextUpdateId = 1;
        public int NextMessageId = 1;
        public TaskCompletionSource NewUpdate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static readonly ConcurrentDictionary<string, Bot> Bots = new();

    [GeneratedRegex(@"^(\d+):[A-Za-z0-9_-]{30,}$")]
    private static partial Regex TokenRule();

    public static void Map(WebApplication app)
    {
        app.Map("/bot{token}/{method}", HandleAsync);
        app.MapGet("/file/bot{token}/{**path}", (string token, string path) =>
            BotOf(token) is { } bot && bot.Files.TryGetValue(path, out var file)
                ? Results.Bytes(file.Content, "application/octet-stream")
                : Results.NotFound());
    }

    /// <summary>A message that user <paramref name="fromId"/> writes to the bot in <paramref name="chatId"/>.</summary>
    public static void Enqueue(string token, long chatId, long fromId, string text)
    {
        var bot = BotOf(token) ?? throw new ArgumentException("Not a bot token.", nameof(token));
        lock (bot.Lock)
        {
            bot.Updates.Add(new JsonObject
            {
                ["update_id"] = bot.NextUpdateId++,
                ["message"] = new JsonObject
                {
                    ["message_id"] = bot.NextMessageId++,
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" },
                    ["from"] = new JsonObject { ["id"] = fromId, ["is_bot"] = false, ["first_name"] = $"User {fromId}" },
                    ["text"] = text,
                },
            });
            bot.NewUpdate.TrySetResult();
            bot.NewUpdate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>What the bot sent to the chat: the text of each message, or "[file NAME] CAPTION".</summary>
    public static IReadOnlyList<string> SentTo(string token, long chatId)
    {
        var bot = BotOf(token);
        if (bot is null) return [];
        lock (bot.Lock)
            return bot.Sent.Where(m => (long?)m["chat"]?["id"] == chatId)
                .Select(m => m["document"] is { } document ? $"[file {document["file_name"]}] {m["caption"]}".TrimEnd() : (string)m["text"]!)
                .ToList();
    }

    private static Bot? BotOf(string token) =>
        TokenRule().Match(token) is { Success: true } match ? Bots.GetOrAdd(token, _ => new Bot(long.Parse(match.Groups[1].Value))) : null;

    private static async Task<IResult> HandleAsync(HttpContext ctx, string token, string method)
    {
        var bot = BotOf(token);
        if (bot is null)
            return Results.Json(new { ok = false, error_code = 401, description = "Unauthorized" }, statusCode: 401);

        var args = await ArgumentsAsync(ctx.Request);
        switch (method.ToLowerInvariant())
        {
            case "getme":
                return Ok(new JsonObject { ["id"] = bot.Id, ["is_bot"] = true, ["first_name"] = $"Bot {bot.Id}", ["username"] = $"bot{bot.Id}_bot" });
            case "deletewebhook":
                return Ok(true);
            case "getupdates":
                return Ok(await GetUpdatesAsync(bot, args, ctx.RequestAborted));
            case "sendmessage":
            case "senddocument":
                // Any numeric chat_id is accepted and a message without text is stored; Telegram
                // answers 400 when the bot cannot reach the chat or the text is empty.
                if (Number(args, "chat_id") is not { } chatId)
                    return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: chat not found" }, statusCode: 400);
                var message = new JsonObject
                {
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" },
                    ["from"] = new JsonObject { ["id"] = bot.Id, ["is_bot"] = true, ["first_name"] = $"Bot {bot.Id}" },
                };
                if (args["text"] is { } text)
                    message["text"] = text.DeepClone();
                if (args["caption"] is { } caption)
                    message["caption"] = caption.DeepClone();
                // Only a file uploaded in a multipart form becomes a document; a file_id or URL
                // sent as document is ignored, and sendDocument with no file still succeeds, where
                // Telegram requires the document.
                if (ctx.Request.HasFormContentType && ctx.Request.Form.Files.FirstOrDefault() is { } upload)
                {
                    using var content = new MemoryStream();
                    await upload.CopyToAsync(content);
                    var fileId = Guid.NewGuid().ToString("N");
                    lock (bot.Lock)
                        bot.Files[$"documents/{fileId}"] = (upload.FileName, content.ToArray());
                    message["document"] = new JsonObject { ["file_id"] = fileId, ["file_unique_id"] = fileId[..16], ["file_name"] = upload.FileName, ["file_size"] = content.Length };
                }
                lock (bot.Lock)
                {
                    message["message_id"] = bot.NextMessageId++;
                    bot.Sent.Add(message);
                }
                return Ok(message.DeepClone());
            case "getfile":
                var id = args["file_id"]?.ToString();
                lock (bot.Lock)
                    return bot.Files.ContainsKey($"documents/{id}")
                        ? Ok(new JsonObject { ["file_id"] = id, ["file_unique_id"] = id![..16], ["file_path"] = $"documents/{id}" })
                        : Results.Json(new { ok = false, error_code = 400, description = "Bad Request: invalid file_id" }, statusCode: 400);
            default:
                return Results.Json(new { ok = false, error_code = 404, description = "Not Found" }, statusCode: 404);
        }
    }

    /// <summary>
    /// Confirms the updates below offset (a negative offset counts from the end), then waits up to
    /// the request's timeout (at most 10 s here) for one to arrive.
    /// </summary>
    private static async Task<JsonArray> GetUpdatesAsync(Bot bot, JsonObject args, CancellationToken aborted)
    {
        // The limit parameter is ignored, so every pending update is returned at once, whereas
        // Telegram returns at most 100.
        var offset = Number(args, "offset") ?? 0;
        var deadline = DateTime.UtcNow.AddSeconds(Math.Min(Number(args, "timeout") ?? 0, 10));
        while (true)
        {
            Task arrived;
            lock (bot.Lock)
            {
                var pending = offset < 0
                    ? bot.Updates.TakeLast((int)-offset).ToList()
                    : bot.Updates.Where(u => (int)u["update_id"]! >= offset).ToList();
                // A negative offset removes nothing here, unlike Telegram, which forgets every
                // update before the ones it returns.
                bot.Updates.RemoveAll(u => offset > 0 && (int)u["update_id"]! < offset);
                if (pending.Count > 0 || DateTime.UtcNow >= deadline)
                    return new JsonArray(pending.Select(u => (JsonNode)u.DeepClone()).ToArray());
                arrived = bot.NewUpdate.Task;
            }
            var left = deadline - DateTime.UtcNow;
            try
            {
                await arrived.WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero, aborted);
            }
            catch (TimeoutException) { }
        }
    }

    /// <summary>The method's parameters, from the query, a JSON body or a form.</summary>
    private static async Task<JsonObject> ArgumentsAsync(HttpRequest request)
    {
        var args = new JsonObject();
        foreach (var (key, value) in request.Query)
            args[key] = value.ToString();
        if (request.HasJsonContentType() && await JsonNode.ParseAsync(request.Body) is JsonObject body)
            foreach (var (key, value) in body)
                args[key] = value?.DeepClone();
        else if (request.HasFormContentType)
            foreach (var (key, value) in await request.ReadFormAsync())
                args[key] = value.ToString();
        return args;
    }

    /// <summary>A number, sent as a JSON number or as text.</summary>
    private static long? Number(JsonObject args, string name) =>
        long.TryParse(args[name]?.ToString(), out var value) ? value : null;

    private static IResult Ok(JsonNode result) => Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
}
