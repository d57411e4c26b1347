/*
 * Serves three vendor chat APIs from one fixed rule set. Each endpoint parses its own request
 * shape into a Turn and a list of offered tool names, Decide picks a Reply, and the endpoint
 * writes it back as its vendor's JSON or server-sent events. Unlike the real services, no model
 * runs, keys are checked only for presence and no token usage is returned. StatusCounts is shared
 * by all three endpoints for the life of the process.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the AI model APIs: OpenAI chat completions (also what Ollama serves at
/// {endpoint}/v1/chat/completions), Anthropic messages, and Gemini generateContent and
/// streamGenerateContent, each with streaming and tool calls. It is no model: it answers the last
/// turn of the request by the fixed rules of <see cref="Decide"/>.
/// </summary>
public static partial class AiStandIn
{
    private sealed record Turn(string Text, string? ToolResultName);

    private sealed record Reply(string? Text, string? ToolName = null, JsonObject? ToolArgs = null, int? Status = null);

    /// <summary>Requests seen per "status" key.</summary>
    private static readonly ConcurrentDictionary<string, int> StatusCounts = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", ChatCompletionsAsync);
        app.MapPost("/v1/messages", AnthropicMessagesAsync);
        // The segment is "{model}:{method}".
        app.MapPost("/v1beta/models/{modelAndMethod}", GeminiAsync);
    }

    /// <summary>
    /// The rules, applied to the last turn:
    /// a tool result → the text "Tool NAME returned: CONTENT";
    /// "status CODE N KEY" → HTTP CODE for the first N requests that name KEY, then the rules below;
    /// "call TOOL {json}" → a call of TOOL with those arguments, if the request offers TOOL;
    /// "reply TEXT" → TEXT;
    /// anything else → "You said: MESSAGE".
    /// The last occurrence in the message counts.
    /// </summary>
    private static Reply Decide(Turn turn, ICollection<string> offeredTools)
    {
        if (turn.ToolResultName != null)
            return new Reply($"Tool {turn.ToolResultName} returned: {turn.Text}");

        var status = StatusRule().Match(turn.Text);
        if (status.Success)
        {
            // Example: "status 429 2 k1" makes the first two requests naming k1 fail with 429, and
            // the third falls through to the later rules. Counts are never reset, so a later test
            // that reuses k1 gets no error.
            var seen = StatusCounts.AddOrUpdate(status.Groups[3].Value, 1, (_, n) => n + 1);
            if (seen <= int.Parse(status.Groups[2].Value))
                return new Reply(null, Status: int.Parse(status.Groups[1].Value));
        }

        var call = CallRule().Match(turn.Text);
        if (call.Success && offeredTools.Contains(call.Groups[1].Value))
        {
            try
            {
                if (JsonNode.Parse(call.Groups[2].Value) is JsonObject args)
                    return new Reply(null, call.Groups[1].Value, args);
            }
            catch (JsonException) { }
        }

        var reply = ReplyRule().Match(turn.Text);
        return new Reply(reply.Success ? reply.Groups[1].Value.Trim() : $"You said: {turn.Text}");
    }

    [GeneratedRegex(@"\bstatus (\d{3}) (\d+) (\S+)", RegexOptions.RightToLeft)]
    private static partial Regex StatusRule();

    [GeneratedRegex(@"\bcall (\S+) (\{.*?\})", RegexOptions.RightToLeft | RegexOptions.Singleline)]
    private static partial Regex CallRule();

    [GeneratedRegex(@"\breply (.+?)$", RegexOptions.RightToLeft | RegexOptions.Singleline)]
    private static partial Regex ReplyRule();

    [GeneratedRegex(@"^<tool_result name=""([^""]+)"">\n(.*)\n</tool_result>$", RegexOptions.Singleline)]
    private static partial Regex PromptToolResult();

    [GeneratedRegex(@"^## (\S+)", RegexOptions.Multiline)]
    private static partial Regex PromptToolHeading();

    /// <summary>Pieces of the text as a stream sends them: each word with its following space.</summary>
    private static IEnumerable<string> Tokens(string text) =>
        Regex.Matches(text, @"\S+\s*|\s+").Select(m => m.Value);

    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    // ── OpenAI chat completions (and Ollama) ────────────────────────────

    private static async Task ChatCompletionsAsync(HttpContext ctx)
    {
        // Ollama is called without a key; a key that is sent must not be empty.
        var auth = ctx.Request.Headers.Authorization.ToString();
        // Any non-empty Bearer value passes, whereas the real OpenAI API rejects a key it does not
        // know with 401.
        if (auth.Length > 0 && (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length))
        {
            await ErrorAsync(ctx, 401, "Incorrect API key provided.");
            return;
        }

        var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
        var messages = body["messages"]!.AsArray();
        var model = (string?)body["model"];
        var tools = body["tools"]?.AsArray().Select(t => (string)t!["function"]!["name"]!).ToList() ?? [];

        // Without a tools array, a system prompt that teaches the <tool_call> tag offers the tools
        // it lists under "## name" headings (OllamaProvider's prompt-based mode).
        var system = messages.FirstOrDefault(m => (string?)m!["role"] == "system");
        var systemText = system is null ? "" : TextOf(system["content"]);
        var promptTools = tools.Count == 0 && systemText.Contains("<tool_call>");
        if (promptTools)
            tools = PromptToolHeading().Matches(systemText).Select(m => m.Groups[1].Value).ToList();

        var last = messages[^1]!;
        Turn turn;
        if ((string?)last["role"] == "tool")
        {
            var callId = (string?)last["tool_call_id"];
            var name = messages
                .SelectMany(m => m!["tool_calls"]?.AsArray() ?? [])
                .Where(tc => (string?)tc!["id"] == callId)
                .Select(tc => (string?)tc!["function"]!["name"])
                .LastOrDefault() ?? "unknown";
            turn = new Turn(TextOf(last["content"]), name);
        }
        else
        {
            var text = TextOf(last["content"]);
            var tagged = PromptToolResult().Match(text);
            turn = tagged.Success ? new Turn(tagged.Groups[2].Value, tagged.Groups[1].Value) : new Turn(text, null);
        }

        var reply = Decide(turn, tools);
        if (reply.Status is int code)
        {
            await ErrorAsync(ctx, code, $"stand-in status {code}");
            return;
        }
        if (promptTools && reply.ToolName != null)
        {
            var tag = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = reply.ToolArgs!.DeepClone() };
            reply = new Reply($"<tool_call>\n{tag.ToJsonString()}\n</tool_call>");
        }

        var callIdOut = NewId("call_");
        var finish = reply.ToolName != null ? "tool_calls" : "stop";
        if ((bool?)body["stream"] != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Text };
            if (reply.ToolName != null)
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = callIdOut,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = reply.ToolArgs!.ToJsonString() },
                });
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = NewId("chatcmpl-"),
                ["object"] = "chat.completion",
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
            });
            return;
        }

        ctx.Response.ContentType = "text/event-stream";
        JsonObject Chunk(JsonObject delta, string? finishReason = null) => new()
        {
            ["id"] = "chatcmpl-stream",
            ["object"] = "chat.completion.chunk",
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }),
        };

        await SseAsync(ctx, null, Chunk(new JsonObject { ["role"] = "assistant" }));
        if (reply.ToolName != null)
        {
            await SseAsync(ctx, null, Chunk(new JsonObject
            {
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["id"] = callIdOut,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = "" },
                }),
            }));
            foreach (var piece in reply.ToolArgs!.ToJsonString().Chunk(8))
                await SseAsync(ctx, null, Chunk(new JsonObject
                {
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0,
                        ["function"] = new JsonObject { ["arguments"] = new string(piece) },
                    }),
                }));
        }
        else
        {
            foreach (var token in Tokens(reply.Text!))
                await SseAsync(ctx, null, Chunk(new JsonObject { ["content"] = token }));
        }
        await SseAsync(ctx, null, Chunk(new JsonObject(), finish));
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    // ── Anthropic messages ──────────────────────────────────────────────

    private static async Task AnthropicMessagesAsync(HttpContext ctx)
    {
        // Only the presence of x-api-key is checked, whereas the real Anthropic API also rejects
        // an unknown key.
        if (string.IsNullOrEmpty(ctx.Request.Headers["x-api-key"]))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["type"] = "error",
                ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "invalid x-api-key" },
            });
            return;
        }

        var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
        var messages = body["messages"]!.AsArray();
        var model = (string?)body["model"];
        var tools = body["tools"]?.AsArray().Select(t => (string)t!["name"]!).ToList() ?? [];

        var lastContent = messages[^1]!["content"];
        var toolResult = (lastContent as JsonArray)?.FirstOrDefault(b => (string?)b!["type"] == "tool_result");
        Turn turn;
        if (toolResult != null)
        {
            var useId = (string?)toolResult["tool_use_id"];
            var name = messages
                .SelectMany(m => m!["content"] as JsonArray ?? [])
                .Where(b => (string?)b!["type"] == "tool_use" && (string?)b["id"] == useId)
                .Select(b => (string?)b!["name"])
                .LastOrDefault() ?? "unknown";
            turn = new Turn(TextOf(toolResult["content"]), name);
        }
        else
        {
            turn = new Turn(TextOf(lastContent), null);
        }

        var reply = Decide(turn, tools);
        if (reply.Status is int code)
        {
            await ErrorAsync(ctx, code, $"stand-in status {code}");
            return;
        }

        var toolUseId = NewId("toolu_");
        var stopReason = reply.ToolName != null ? "tool_use" : "end_turn";
        if ((bool?)body["stream"] != true)
        {
            var block = reply.ToolName != null
                ? new JsonObject { ["type"] = "tool_use", ["id"] = toolUseId, ["name"] = reply.ToolName, ["input"] = reply.ToolArgs!.DeepClone() }
                : new JsonObject { ["type"] = "text", ["text"] = reply.Text };
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = NewId("msg_"),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = model,
                ["content"] = new JsonArray(block),
                ["stop_reason"] = stopReason,
            });
            return;
        }

        ctx.Response.ContentType = "text/event-stream";
        // The real stream also sends ping events and token usage in message_start and
        // message_delta, and this stub sends neither.
        await SseAsync(ctx, "message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject { ["id"] = NewId("msg_"), ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray() },
        });
        if (reply.ToolName != null)
        {
            await SseAsync(ctx, "content_block_start", new JsonObject
            {
                ["type"] = "content_block_start",
                ["index"] = 0,
                ["content_block"] = new JsonObject { ["type"] = "tool_use", ["id"] = toolUseId, ["name"] = reply.ToolName, ["input"] = new JsonObject() },
            });
            foreach (var piece in reply.ToolArgs!.ToJsonString().Chunk(8))
                await SseAsync(ctx, "content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta",
                    ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = new string(piece) },
                });
        }
        else
        {
            await SseAsync(ctx, "content_block_start", new JsonObject
            {
                ["type"] = "content_block_start",
                ["index"] = 0,
                ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" },
            });
            foreach (var token in Tokens(reply.Text!))
                await SseAsync(ctx, "content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta",
                    ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = token },
                });
        }
        await SseAsync(ctx, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
        await SseAsync(ctx, "message_delta", new JsonObject
        {
            ["type"] = "message_delta",
            ["delta"] = new JsonObject { ["stop_reason"] = stopReason },
        });
        await SseAsync(ctx, "message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    // ── Gemini generateContent / streamGenerateContent ──────────────────

    private static async Task GeminiAsync(HttpContext ctx, string modelAndMethod)
    {
        // Any non-empty key query value passes. A key sent only in the x-goog-api-key header,
        // which the real API accepts, gets this 400 here.
        if (string.IsNullOrEmpty(ctx.Request.Query["key"]))
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = 400,
                    ["message"] = "API key not valid. Please pass a valid API key.",
                    ["status"] = "INVALID_ARGUMENT",
                    ["details"] = new JsonArray(new JsonObject { ["reason"] = "API_KEY_INVALID" }),
                },
            });
            return;
        }

        var separator = modelAndMethod.LastIndexOf(':');
        var method = separator < 0 ? "" : modelAndMethod[(separator + 1)..];
        if (method is not ("generateContent" or "streamGenerateContent"))
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
        var parts = body["contents"]!.AsArray()[^1]!["parts"]!.AsArray();
        var tools = body["tools"]?.AsArray()
            .SelectMany(t => t!["functionDeclarations"]?.AsArray() ?? [])
            .Select(f => (string)f!["name"]!).ToList() ?? [];

        var functionResponse = parts.Select(p => p!["functionResponse"]).FirstOrDefault(f => f != null);
        var turn = functionResponse != null
            ? new Turn(TextOf(functionResponse["response"]?["content"]), (string?)functionResponse["name"] ?? "unknown")
            : new Turn(string.Concat(parts.Select(p => (string?)p!["text"])), null);

        var reply = Decide(turn, tools);
        if (reply.Status is int code)
        {
            await ErrorAsync(ctx, code, $"stand-in status {code}");
            return;
        }

        JsonObject Response(JsonObject part) => new()
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) },
                ["finishReason"] = "STOP",
                ["index"] = 0,
            }),
            ["modelVersion"] = modelAndMethod[..Math.Max(0, separator)],
        };

        var callPart = reply.ToolName != null
            ? new JsonObject { ["functionCall"] = new JsonObject { ["name"] = reply.ToolName, ["args"] = reply.ToolArgs!.DeepClone() } }
            : null;

        if (method == "generateContent")
        {
            await ctx.Response.WriteAsJsonAsync(Response(callPart ?? new JsonObject { ["text"] = reply.Text }));
            return;
        }

        // This stub always streams as server-sent events, whatever the alt query says, whereas the
        // real streamGenerateContent sends a JSON array unless alt=sse is given.
        ctx.Response.ContentType = "text/event-stream";
        if (callPart != null)
        {
            await SseAsync(ctx, null, Response(callPart));
            return;
        }
        foreach (var token in Tokens(reply.Text!))
            await SseAsync(ctx, null, Response(new JsonObject { ["text"] = token }));
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    /// <summary>A content value as text: a string, or the text parts of an array joined.</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        null => "",
        JsonArray parts => string.Concat(parts.Select(p => p is JsonValue ? (string?)p : (string?)p!["text"])),
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        _ => content.ToJsonString(),
    };

    private static async Task SseAsync(HttpContext ctx, string? eventName, JsonNode data)
    {
        if (eventName != null)
            await ctx.Response.WriteAsync($"event: {eventName}\n");
        await ctx.Response.WriteAsync($"data: {data.ToJsonString()}\n\n");
        await ctx.Response.Body.FlushAsync();
    }

    private static async Task ErrorAsync(HttpContext ctx, int status, string message)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["code"] = status },
        });
    }
}
