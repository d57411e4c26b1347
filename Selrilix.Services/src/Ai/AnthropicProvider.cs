/*
 * Sends chat conversations to the Anthropic Messages API in four modes: a single reply, streamed
 * text, a tool-calling loop, and a streamed tool-calling loop. Every mode first moves system-role
 * messages into a separate "system" field with ExtractSystemMessages. It then posts a JSON body
 * built from dictionaries, using the model id and token limit from the injected model info. The
 * tool modes keep a growing conversation list: each round appends the assistant's content blocks
 * and then a user message of tool results, and repeats until the model stops asking for tools or
 * the iteration cap is reached. Any non-success response is turned into an exception by
 * ThrowAnthropicError.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Services.Ai;

/// <summary>
/// LLM provider for the Anthropic Messages API.
/// </summary>
public class AnthropicProvider : IAiProvider
{
    /// <summary>
    /// Supplied by the caller; the constructor adds the key and version headers to this client's
    /// defaults, so requests from all four send methods carry them without per-request setup.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the model id and DefaultMaxTokens written into every request body.
    /// </summary>
    private readonly AiModelInfo _modelInfo;

    public string Name => "Anthropic";

    public AnthropicProvider(HttpClient httpClient, string apiKey, AiModelInfo modelInfo)
    {
        _httpClient = httpClient;
        // Default headers apply to every request sent through this client instance, not only to
        // requests made by this class.
        _httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
        _httpClient.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
        _modelInfo = modelInfo;
    }

    // ─── Shared helpers ─────────────────────────────────────────────────

    /// <summary>
    /// Extracts system messages from the messages list.
    /// Anthropic uses a separate "system" top-level param instead of a system-role message.
    /// </summary>
    private static (string? SystemPrompt, IReadOnlyList<ChatMessage> Messages) ExtractSystemMessages(IReadOnlyList<ChatMessage> messages)
    {
        // System messages keep their order and are joined with a blank line, so "A" and "B" become
        // "A\n\nB"; all other roles pass through unchanged.
        var systemParts = messages.Where(m => m.Role == "system").Select(m => m.Content).ToList();
        var chatMessages = messages.Where(m => m.Role != "system").ToList();
        // Null means no system messages, which tells every caller to leave the "system" key out of
        // the body.
        return (systemParts.Count > 0 ? string.Join("\n\n", systemParts) : null, chatMessages);
    }

    // ─── Single-shot (non-streaming) ────────────────────────────────────

    public async Task<string> SendMessageAsync(IReadOnlyList<ChatMessage> messages, CancellationToken cancellationToken = default)
    {
        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);

        // A dictionary rather than an anonymous type so the optional "system" key can be added
        // only when present.
        var body = new Dictionary<string, object>
        {
            ["model"] = _modelInfo.Id,
            ["max_tokens"] = _modelInfo.DefaultMaxTokens,
            ["messages"] = chatMessages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
        };

        if (systemPrompt is not null)
            body["system"] = systemPrompt;

        // Canceled by the caller's token or after AiRequestTimeoutSeconds, whichever comes first;
        // cts.Token is used for reading the body as well, so the timeout covers the whole
        // exchange.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.AiRequestTimeoutSeconds));

        using var response = await _httpClient.PostAsJsonAsync(Constants.AnthropicMessagesUrl, body, cts.Token);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cts.Token);
            // ThrowAnthropicError always throws, so the parsing below runs only for success
            // responses.
            ThrowAnthropicError(response.StatusCode, error);
        }

        // Only the first content block's "text" is returned and any later blocks are ignored; a
        // JSON null text gives an empty string.
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cts.Token), cancellationToken: cts.Token);
        return doc.RootElement
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString() ?? string.Empty;
    }

    // ─── Streaming (SSE text-only) ──────────────────────────────────────

    public async Task<string> SendMessageStreamingAsync(IReadOnlyList<ChatMessage> messages, Action<string> onToken, CancellationToken cancellationToken = default)
    {
        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);

        var body = new Dictionary<string, object>
        {
            ["model"] = _modelInfo.Id,
            ["max_tokens"] = _modelInfo.DefaultMaxTokens,
            ["messages"] = chatMessages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            ["stream"] = true,
        };

        if (systemPrompt is not null)
            body["system"] = systemPrompt;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.AiRequestTimeoutSeconds));

        // Built by hand because SendAsync is needed to pass ResponseHeadersRead, which returns as
        // soon as headers arrive so the SSE body can be read while it is still arriving.
        var request = new HttpRequestMessage(HttpMethod.Post, Constants.AnthropicMessagesUrl)
        {
            Content = JsonContent.Create(body)
        };

        // With ResponseHeadersRead the timeout from cts keeps running while the stream is read
        // below.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cts.Token);
            ThrowAnthropicError(response.StatusCode, error);
        }

        var fullText = new System.Text.StringBuilder();

        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var reader = new StreamReader(stream);

        // SSE lines such as "event: ..." and blank separators are skipped; line[6..] strips the
        // six-character "data: " prefix to leave the JSON payload.
        while (await reader.ReadLineAsync(cts.Token) is { } line)
        {
            if (!line.StartsWith("data: ")) continue;
            var data = line[6..];

            // Payloads that fail to parse as JSON are skipped so one bad line does not end the
            // stream.
            try
            {
                using var doc = JsonDocument.Parse(data);
                var type = doc.RootElement.GetProperty("type").GetString();
                // Only text_delta chunks of content_block_delta events carry text; start, stop and
                // message events are ignored here.
                if (type == "content_block_delta")
                {
                    var delta = doc.RootElement.GetProperty("delta");
                    var deltaType = delta.GetProperty("type").GetString();
                    if (deltaType == "text_delta")
                    {
                        var text = delta.GetProperty("text").GetString()!;
                        fullText.Append(text);
                        // Called synchronously and in arrival order, right after the chunk is
                        // stored.
                        onToken(text);
                    }
                }
            }
            catch (JsonException) { }
        }

        // The returned text is exactly the concatenation of every chunk passed to onToken.
        return fullText.ToString();
    }

    // ─── Tool calling ───────────────────────────────────────────────────

    public async Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default)
    {
        // Inactivity timeout of 3600s; each tool-call loop iteration resets it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Set once before the loop; the CancelAfter call at the end of each round restarts the
        // same countdown instead of creating a new source.
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        // A mutable list of dictionaries because each tool round appends two messages, assistant
        // blocks and then tool results, and the whole list is resent.
        var conversation = BuildConversation(chatMessages);

        const int maxIterations = Constants.MaxToolCallLoopIterations;

        // Each round is one HTTP call; if every round ends in tool use, the loop runs out and the
        // exception after it is thrown.
        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            var anthropicTools = BuildToolsArray(tools);

            var body = new Dictionary<string, object>
            {
                ["model"] = _modelInfo.Id,
                ["max_tokens"] = _modelInfo.DefaultMaxTokens,
                ["messages"] = conversation,
                ["tools"] = anthropicTools,
            };

            if (systemPrompt is not null)
                body["system"] = systemPrompt;

            using var response = await _httpClient.PostAsJsonAsync(Constants.AnthropicMessagesUrl, body, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cts.Token);
                ThrowAnthropicError(response.StatusCode, error);
            }

            using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cts.Token), cancellationToken: cts.Token);
            var root = doc.RootElement;
            // Read together with the tool_use blocks below; both must indicate tool use to
            // continue the loop.
            var stopReason = root.GetProperty("stop_reason").GetString();
            var contentBlocks = root.GetProperty("content");

            // Collect text and tool_use blocks
            var textParts = new List<string>();
            // ArgsJson keeps the raw JSON text of the "input" object, passed to ToolCall
            // unchanged.
            var toolUseCalls = new List<(string Id, string Name, string ArgsJson)>();

            foreach (var block in contentBlocks.EnumerateArray())
            {
                var type = block.GetProperty("type").GetString();
                if (type == "text")
                {
                    // Block types other than text and tool_use are not collected.
                    textParts.Add(block.GetProperty("text").GetString() ?? string.Empty);
                }
                else if (type == "tool_use")
                {
                    toolUseCalls.Add((
                        block.GetProperty("id").GetString()!,
                        block.GetProperty("name").GetString()!,
                        block.GetProperty("input").GetRawText()
                    ));
                }
            }

            // No tool calls → return final response
            if (stopReason != "tool_use" || toolUseCalls.Count == 0)
            {
                // Text blocks are joined with newlines, so ["Hi", "Bye"] gives "Hi\nBye"; with no
                // text blocks the result is an empty string.
                return string.Join("\n", textParts);
            }

            // Add assistant message with tool_use blocks to conversation
            AddAssistantContentBlocks(conversation, contentBlocks);

            // Execute tools in parallel
            await ExecuteToolCalls(conversation, toolUseCalls, toolExecutor, cancellationToken);

            // Reset the inactivity window — tool ran, model will respond soon
            cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        // Reached only after MaxToolCallLoopIterations rounds that all ended in tool use.
        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    // ─── Streaming + Tool Calling ───────────────────────────────────────

    public async Task<string> SendMessageWithToolsStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        // Inactivity timeout of 3600s; each tool-call loop iteration resets it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The same restartable countdown as the non-streaming tool loop.
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        var conversation = BuildConversation(chatMessages);

        const int maxIterations = Constants.MaxToolCallLoopIterations;

        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            var anthropicTools = BuildToolsArray(tools);

            var body = new Dictionary<string, object>
            {
                ["model"] = _modelInfo.Id,
                ["max_tokens"] = _modelInfo.DefaultMaxTokens,
                ["messages"] = conversation,
                ["tools"] = anthropicTools,
                ["stream"] = true,
            };

            if (systemPrompt is not null)
                body["system"] = systemPrompt;

            var request = new HttpRequestMessage(HttpMethod.Post, Constants.AnthropicMessagesUrl)
            {
                Content = JsonContent.Create(body)
            };

            // A new request is built and sent each round because the conversation in the body has
            // grown.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cts.Token);
                ThrowAnthropicError(response.StatusCode, error);
            }

            // Parse streaming SSE response
            var textBlocks = new List<System.Text.StringBuilder>();
            // Each tool_use block gets its own builder; argument fragments always go to the most
            // recently started one, which depends on blocks arriving one after another.
            var toolUses = new List<(string Id, string Name, System.Text.StringBuilder ArgsBuilder)>();
            // Once a tool_use block starts, later text deltas in this round are stored but no
            // longer sent to onToken; text streamed before that point was already forwarded.
            var hasToolUse = false;
            // Holds the type of the most recently started content block.
            string? currentBlockType = null;

            // Set from a message_delta event; if the stream ends without one it stays null and the
            // round returns its text.
            string? stopReason = null;

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var reader = new StreamReader(stream);

            while (await reader.ReadLineAsync(cts.Token) is { } line)
            {
                if (!line.StartsWith("data: ")) continue;
                var data = line[6..];

                try
                {
                    using var doc = JsonDocument.Parse(data);
                    var type = doc.RootElement.GetProperty("type").GetString();

                    switch (type)
                    {
                        case "content_block_start":
                            var block = doc.RootElement.GetProperty("content_block");
                            var index = doc.RootElement.GetProperty("index").GetInt32();
                            currentBlockType = block.GetProperty("type").GetString();

                            if (currentBlockType == "tool_use")
                            {
                                hasToolUse = true;
                                toolUses.Add((
                                    block.GetProperty("id").GetString()!,
                                    block.GetProperty("name").GetString()!,
                                    new System.Text.StringBuilder()
                                ));
                            }
                            else if (currentBlockType == "text")
                            {
                                textBlocks.Add(new System.Text.StringBuilder());
                            }
                            break;

                        case "content_block_delta":
                            var delta = doc.RootElement.GetProperty("delta");
                            var deltaType = delta.GetProperty("type").GetString();

                            if (deltaType == "text_delta")
                            {
                                var text = delta.GetProperty("text").GetString()!;
                                // Text goes to the latest text builder; a delta arriving before
                                // any text block has started is still forwarded to onToken but not
                                // stored.
                                if (textBlocks.Count > 0)
                                    textBlocks[^1].Append(text);
                                if (!hasToolUse)
                                    onToken(text);
                            }
                            else if (deltaType == "input_json_delta" && toolUses.Count > 0)
                            {
                                // partial_json fragments are concatenated in order, e.g. "{\"pa"
                                // then "th\":\"a\"}" build "{\"path\":\"a\"}".
                                toolUses[^1].ArgsBuilder.Append(delta.GetProperty("partial_json").GetString());
                            }
                            break;

                        case "message_delta":
                            var delta2 = doc.RootElement.GetProperty("delta");
                            // Not every message_delta carries a stop_reason, hence TryGetProperty.
                            if (delta2.TryGetProperty("stop_reason", out var sr))
                                stopReason = sr.GetString();
                            break;
                    }
                }
                catch (JsonException) { }
            }

            // No tool calls → return final response
            if (stopReason != "tool_use" || toolUses.Count == 0)
            {
                // Same newline join as the non-streaming path, over the text of each text block.
                return string.Join("\n", textBlocks.Select(sb => sb.ToString()));
            }

            // Build content blocks for the conversation
            var contentBlocks = new List<object>();
            // All text blocks are placed before all tool_use blocks, whatever order the model sent
            // them in.
            foreach (var sb in textBlocks)
            {
                contentBlocks.Add(new { type = "text", text = sb.ToString() });
            }
            foreach (var (id, name, argsBuilder) in toolUses)
            {
                // An empty builder becomes "{}" so a tool called without arguments still gets an
                // object; deserializing makes the input serialize as a JSON object rather than a
                // string.
                contentBlocks.Add(new
                {
                    type = "tool_use",
                    id,
                    name,
                    input = JsonSerializer.Deserialize<Dictionary<string, object?>>(argsBuilder.Length > 0 ? argsBuilder.ToString() : "{}")
                });
            }

            // Add assistant message with content blocks for replay
            conversation.Add(new Dictionary<string, object>
            {
                ["role"] = "assistant",
                ["content"] = contentBlocks
            });

            // Execute tools
            var toolCalls = toolUses.Select(tu => new ToolCall(tu.Id, tu.Name, tu.ArgsBuilder.ToString())).ToArray();
            // All tools run concurrently and results come back in call order; the executor gets
            // the caller's token, not the linked timeout token.
            var results = await Task.WhenAll(toolCalls.Select(tc => toolExecutor(tc, cancellationToken)));

            // Add tool results
            var toolResultBlocks = new List<object>();
            // Each result is matched to its call by ToolCallId; with an image the content becomes
            // a text block plus a base64 image block, otherwise it is the plain string.
            foreach (var result in results)
            {
                toolResultBlocks.Add(new
                {
                    type = "tool_result",
                    tool_use_id = result.ToolCallId,
                    content = result.ImageBase64 is null
                        ? (object)result.Content
                        : new object[]
                        {
                            new { type = "text", text = result.Content },
                            new { type = "image", source = new { type = "base64", media_type = result.ImageMimeType, data = result.ImageBase64 } },
                        },
                    is_error = result.IsError
                });
            }

            // All tool results for the round go back together as one user-role message.
            conversation.Add(new Dictionary<string, object>
            {
                ["role"] = "user",
                ["content"] = toolResultBlocks
            });

            // Reset the inactivity window — tool results are going to the model.
            cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    // ─── JSON building helpers ──────────────────────────────────────────

    /// <summary>
    /// Builds the <c>tools</c> array for the Anthropic Messages API.
    /// Each tool gets an <c>input_schema</c> JSON Schema derived from its <see cref="ToolParameter"/> list.
    /// </summary>
    private static Dictionary<string, object>[] BuildToolsArray(IReadOnlyList<ToolDefinition> tools)
    {
        // Properties are keyed by parameter name, so ToDictionary throws if a tool has two
        // parameters with the same name; Required is passed through as given.
        return tools.Select(t => new Dictionary<string, object>
        {
            ["name"] = t.Name,
            ["description"] = t.Description,
            ["input_schema"] = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = t.Parameters.ToDictionary(
                    p => p.Name,
                    p => (object)BuildParameterSchema(p)),
                ["required"] = t.Required
            }
        }).ToArray();
    }

    private static Dictionary<string, object> BuildParameterSchema(ToolParameter p)
    {
        // p.Type is written verbatim as the JSON Schema type.
        var schema = new Dictionary<string, object>
        {
            ["type"] = p.Type,
            ["description"] = p.Description,
        };

        // Arrays get an "items" sub-schema
        if (p.Type == "array")
        {
            // An array parameter with no ItemsType is declared as an array of strings.
            schema["items"] = new Dictionary<string, string>
            {
                ["type"] = p.ItemsType ?? "string",
            };
        }

        return schema;
    }

    /// <summary>
    /// One role/content dictionary per message, in a list the tool loops can keep appending to.
    /// </summary>
    private static List<Dictionary<string, object>> BuildConversation(IReadOnlyList<ChatMessage> messages)
    {
        var conversation = new List<Dictionary<string, object>>();
        foreach (var m in messages)
        {
            conversation.Add(new Dictionary<string, object>
            {
                ["role"] = m.Role,
                ["content"] = m.Content
            });
        }
        return conversation;
    }

    /// <summary>
    /// Copies the response blocks into plain objects because the JsonElement belongs to a
    /// JsonDocument disposed at the end of the loop round, before the conversation is serialized
    /// again. Only text and tool_use blocks are kept, and each tool input is deserialized so it is
    /// sent back as a JSON object.
    /// </summary>
    private static void AddAssistantContentBlocks(List<Dictionary<string, object>> conversation, JsonElement contentBlocks)
    {
        var serialized = new List<object>();
        foreach (var blockEl in contentBlocks.EnumerateArray())
        {
            var blockType = blockEl.GetProperty("type").GetString();
            if (blockType == "text")
            {
                serialized.Add(new { type = "text", text = blockEl.GetProperty("text").GetString() });
            }
            else if (blockType == "tool_use")
            {
                serialized.Add(new
                {
                    type = "tool_use",
                    id = blockEl.GetProperty("id").GetString(),
                    name = blockEl.GetProperty("name").GetString(),
                    input = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                        blockEl.GetProperty("input").GetRawText())
                });
            }
        }

        conversation.Add(new Dictionary<string, object>
        {
            ["role"] = "assistant",
            ["content"] = serialized
        });
    }

    /// <summary>
    /// Runs every requested tool concurrently and appends all results as a single user-role
    /// message, in the same shape as the streaming path.
    /// </summary>
    private static async Task ExecuteToolCalls(
        List<Dictionary<string, object>> conversation,
        List<(string Id, string Name, string ArgsJson)> toolUseCalls,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken ct)
    {
        // Each call carries the block id, tool name and raw argument JSON.
        var toolCalls = toolUseCalls.Select(tuc => new ToolCall(tuc.Id, tuc.Name, tuc.ArgsJson)).ToArray();
        // Task.WhenAll keeps results in call order; an exception from any executor propagates out
        // of the tool loop.
        var results = await Task.WhenAll(toolCalls.Select(tc => toolExecutor(tc, ct)));

        var toolResultBlocks = new List<object>();
        foreach (var result in results)
        {
            toolResultBlocks.Add(new
            {
                type = "tool_result",
                tool_use_id = result.ToolCallId,
                content = result.ImageBase64 is null
                    ? (object)result.Content
                    : new object[]
                    {
                        new { type = "text", text = result.Content },
                        new { type = "image", source = new { type = "base64", media_type = result.ImageMimeType, data = result.ImageBase64 } },
                    },
                is_error = result.IsError
            });
        }

        conversation.Add(new Dictionary<string, object>
        {
            ["role"] = "user",
            ["content"] = toolResultBlocks
        });
    }

    /// <summary>
    /// Always throws: 401 and 429 get fixed messages without the body, while any other code, e.g.
    /// 500, produces a message with "(500)" followed by the raw response body.
    /// </summary>
    private static void ThrowAnthropicError(System.Net.HttpStatusCode statusCode, string errorBody)
    {
        throw statusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                new HttpRequestException("Neplatný Anthropic API klíč."),
            System.Net.HttpStatusCode.TooManyRequests =>
                new HttpRequestException("Anthropic rate limit – zkus to za chvíli."),
            _ =>
                new HttpRequestException($"Anthropic chyba ({(int)statusCode}): {errorBody}")
        };
    }
}
