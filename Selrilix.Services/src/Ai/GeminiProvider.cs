/*
 * Implements the chat provider interface over the Gemini REST API in four modes: plain or streamed
 * replies, each with or without a tool-calling loop. Every entry point splits system messages from
 * chat messages, maps the rest into Gemini turns with "assistant" renamed to "model", and posts a
 * body from BuildRequestBody to a URL from GetUrl under a linked token with a timeout. Streaming
 * paths read server-sent event lines, parse each "data: " payload and pass text to a callback
 * while also collecting it. The tool loops grow a mutable conversation: each round adds the
 * model's call turn, runs the tools through ExecuteToolCalls, adds their results and any
 * screenshots, and asks again until the model replies with text or the round limit is reached.
 * EnsureSuccess turns a failed HTTP response into an exception before any body is parsed.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Services.Ai;

/// <summary>
/// IAI provider pro Google Gemini REST API (generativelanguage.googleapis.com).
/// </summary>
public class GeminiProvider : IAiProvider
{
    /// <summary>
    /// The client is supplied by the caller and is never disposed by this class.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly AiModelInfo _modelInfo;
    private readonly string _apiKey;

    public string Name => "Google Gemini";

    public GeminiProvider(HttpClient httpClient, string apiKey, AiModelInfo modelInfo)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
        _modelInfo = modelInfo;
    }

    /// <summary>
    /// Gemini takes system text in a separate field, so system messages are pulled out and the
    /// others kept in order; for example system messages "X" and "Y" give the prompt "X\n\nY", and
    /// no system message gives null, which leaves system_instruction out of the body.
    /// </summary>
    private static (string? SystemPrompt, IReadOnlyList<ChatMessage> ChatMessages) ExtractSystemMessages(
        IReadOnlyList<ChatMessage> messages)
    {
        var systemParts = messages
            .Where(m => m.Role == "system")
            .Select(m => m.Content)
            .ToList();
        var chatMessages = messages
            .Where(m => m.Role != "system")
            .ToList();

        return (systemParts.Count > 0 ? string.Join("\n\n", systemParts) : null, chatMessages);
    }

    // ── Non-streaming ────────────────────────────────────────

    public async Task<string> SendMessageAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        var contents = BuildContents(chatMessages);
        var requestBody = BuildRequestBody(systemPrompt, contents);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.AiRequestTimeoutSeconds));

        var url = GetUrl("generateContent");
        // The request is bound to the linked token, so either the caller's cancellation or the
        // timeout ends it with an OperationCanceledException.
        using var response = await _httpClient.PostAsJsonAsync(url, requestBody, cts.Token);
        // Runs before parsing, so an error body is never read as a reply.
        await EnsureSuccess(response, cts.Token);

        using var doc = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(cts.Token), cancellationToken: cts.Token);

        // Only the text of the first part of the first candidate is returned; later parts and
        // candidates are ignored, and a reply without these properties makes the lookup throw.
        var text = doc.RootElement
            .GetProperty("candidates")[0]
            .GetProperty("content")
            .GetProperty("parts")[0]
            .GetProperty("text");

        return text.GetString() ?? string.Empty;
    }

    // ── Streaming ────────────────────────────────────────────

    public async Task<string> SendMessageStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        var contents = BuildContents(chatMessages);
        var requestBody = BuildRequestBody(systemPrompt, contents);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.AiRequestTimeoutSeconds));

        // "&" is used because GetUrl already starts the query with "?key=", and alt=sse makes the
        // server send its reply as "data: " event lines.
        var url = GetUrl("streamGenerateContent") + "&alt=sse";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(requestBody)
        };

        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read line
        // by line and tokens reach onToken as they come in.
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        await EnsureSuccess(response, cts.Token);

        var fullText = new StringBuilder();
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        using var reader = new StreamReader(stream);

        // ReadLineAsync returns null at the end of the stream, which ends the loop.
        while (await reader.ReadLineAsync(cts.Token) is { } line)
        {
            // Blank separator lines and any other event fields are skipped; the slice below
            // removes the six-character "data: " prefix.
            if (!line.StartsWith("data: ")) continue;
            var json = line[6..];

            try
            {
                using var doc = JsonDocument.Parse(json);
                var candidates = doc.RootElement.GetProperty("candidates");
                // A chunk with an empty candidates array carries no text and is skipped.
                if (candidates.GetArrayLength() == 0) continue;

                var parts = candidates[0]
                    .GetProperty("content")
                    .GetProperty("parts");

                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var textEl) &&
                        textEl.ValueKind == JsonValueKind.String)
                    {
                        // GetString cannot return null here because the kind was checked to be
                        // String.
                        var token = textEl.GetString()!;
                        fullText.Append(token);
                        onToken(token);
                    }
                }
            }
            catch (JsonException)
            {
                // Partial chunk, skip
            }
        }

        return fullText.ToString();
    }

    // ── Tool calling (non-streaming) ─────────────────────────

    public async Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        // The conversation is a list of dictionaries so later turns with other part shapes
        // (functionCall, functionResponse, inline_data) can be appended to it.
        var conversation = BuildConversation(chatMessages);
        var url = GetUrl("generateContent");

        const int maxIterations = Constants.MaxToolCallLoopIterations;
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            var toolsArray = BuildToolsArray(tools);
            var requestBody = BuildRequestBody(systemPrompt, conversation, toolsArray);

            using var response = await _httpClient.PostAsJsonAsync(url, requestBody, cts.Token);
            await EnsureSuccess(response, cts.Token);

            using var doc = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cts.Token), cancellationToken: cts.Token);

            var parts = doc.RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts");

            // A text-only reply ends the loop and is returned; if the model asks for any function,
            // its text is not returned but kept in the model turn.
            var (functionCalls, textResult) = ExtractPartsFromResponse(parts);

            if (functionCalls.Count == 0)
                return textResult ?? string.Empty;

            // The model's call turn must come before the function responses so that each response
            // follows the call it answers.
            AddModelResponse(conversation, parts);
            // The executor gets the caller's token, not the linked one, so the running time of the
            // tools is not bounded by this timeout.
            await ExecuteToolCalls(conversation, functionCalls, toolExecutor, cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        // Reached only when the model asks for tools in every one of MaxToolCallLoopIterations
        // rounds.
        throw new InvalidOperationException(
            "Tool call loop exceeded maximum iterations.");
    }

    // ── Tool calling (streaming) ─────────────────────────────

    public async Task<string> SendMessageWithToolsStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var (systemPrompt, chatMessages) = ExtractSystemMessages(messages);
        var conversation = BuildConversation(chatMessages);

        const int maxIterations = Constants.MaxToolCallLoopIterations;
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            var toolsArray = BuildToolsArray(tools);
            var requestBody = BuildRequestBody(systemPrompt, conversation, toolsArray);

            var url = GetUrl("streamGenerateContent") + "&alt=sse";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(requestBody)
            };

            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            await EnsureSuccess(response, cts.Token);

            var textBuilder = new StringBuilder();
            // Calls are collected over the whole stream and run only after it ends, since a round
            // can mix text chunks and call chunks.
            var functionCalls = new List<(string Name, string ArgsJson)>();
            bool hasFunctionCalls = false;

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var reader = new StreamReader(stream);

            while (await reader.ReadLineAsync(cts.Token) is { } line)
            {
                if (!line.StartsWith("data: ")) continue;
                var json = line[6..];

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var candidates = doc.RootElement.GetProperty("candidates");
                    if (candidates.GetArrayLength() == 0) continue;

                    var parts = candidates[0]
                        .GetProperty("content")
                        .GetProperty("parts");

                    foreach (var part in parts.EnumerateArray())
                    {
                        if (part.TryGetProperty("functionCall", out var fc))
                        {
                            hasFunctionCalls = true;
                            functionCalls.Add((
                                fc.GetProperty("name").GetString()!,
                                fc.GetProperty("args").GetRawText()));
                        }
                        else if (part.TryGetProperty("text", out var textEl) &&
                                 textEl.ValueKind == JsonValueKind.String)
                        {
                            var token = textEl.GetString()!;
                            textBuilder.Append(token);
                            // Text that arrives before the first functionCall part has already
                            // been streamed to onToken; text that arrives after it is only kept
                            // for the model turn.
                            if (!hasFunctionCalls)
                                onToken(token);
                        }
                    }
                }
                catch (JsonException)
                {
                    // Partial chunk, skip
                }
            }

            // A round with no function call is the final answer, and its full text is returned.
            if (!hasFunctionCalls)
                return textBuilder.ToString();

            // Build model response for conversation
            var modelParts = new List<object>();
            // The model turn is rebuilt from what was collected: all text joined into one part
            // first, then each call in arrival order, so the original interleaving of the parts is
            // not kept.
            if (textBuilder.Length > 0)
                modelParts.Add(new { text = textBuilder.ToString() });
            foreach (var (name, argsJson) in functionCalls)
                modelParts.Add(new
                {
                    functionCall = new
                    {
                        name,
                        args = JsonSerializer.Deserialize<Dictionary<string, object?>>(argsJson)
                    }
                });
            conversation.Add(new Dictionary<string, object?>
            {
                ["role"] = "model",
                ["parts"] = modelParts
            });

            await ExecuteToolCalls(conversation, functionCalls, toolExecutor, cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException(
            "Tool call loop exceeded maximum iterations.");
    }

    // ── Helpers ──────────────────────────────────────────────

    private string GetUrl(string method) =>
        $"https://generativelanguage.googleapis.com/v1beta/models/{_modelInfo.Id}:{method}?key={_apiKey}";

    /// <summary>
    /// contents is either the fixed array from BuildContents or the growing conversation list; the
    /// tools key is added only for the tool-calling paths.
    /// </summary>
    private Dictionary<string, object?> BuildRequestBody(
        string? systemPrompt, object contents, object[]? tools = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["contents"] = contents,
            ["generationConfig"] = new
            {
                maxOutputTokens = _modelInfo.DefaultMaxTokens
            }
        };

        if (systemPrompt is not null)
        {
            body["system_instruction"] = new
            {
                parts = new[] { new { text = systemPrompt } }
            };
        }

        if (tools is not null)
            body["tools"] = tools;

        return body;
    }

    /// <summary>
    /// Any role other than "assistant" becomes "user"; system messages have already been removed by
    /// ExtractSystemMessages.
    /// </summary>
    private static object[] BuildContents(IReadOnlyList<ChatMessage> messages)
    {
        return [.. messages.Select(m => new
        {
            role = m.Role == "assistant" ? "model" : "user",
            parts = new[] { new { text = m.Content } }
        })];
    }

    private static List<Dictionary<string, object?>> BuildConversation(
        IReadOnlyList<ChatMessage> messages)
    {
        var conversation = new List<Dictionary<string, object?>>();
        foreach (var msg in messages)
        {
            conversation.Add(new Dictionary<string, object?>
            {
                ["role"] = msg.Role == "assistant" ? "model" : "user",
                ["parts"] = new[]
                {
                    new Dictionary<string, string?> { ["text"] = msg.Content }
                }
            });
        }
        return conversation;
    }

    private static object[] BuildToolsArray(IReadOnlyList<ToolDefinition> tools)
    {
        // All tools go into one entry under functionDeclarations, each with an object schema whose
        // properties come from BuildParameterSchema and whose required list is passed through
        // unchanged.
        return [new {
            functionDeclarations = tools.Select(t => new
            {
                name = t.Name,
                description = t.Description,
                parameters = new
                {
                    type = "OBJECT",
                    properties = t.Parameters.ToDictionary(
                        p => p.Name,
                        p => BuildParameterSchema(p)),
                    required = t.Required
                }
            }).ToArray()
        }];
    }

    /// <summary>
    /// Splits reply parts into function calls, with their arguments as raw JSON, and text; when
    /// several text parts occur, only the last one is kept, so text parts "A" and "B" give "B".
    /// </summary>
    private static (List<(string Name, string ArgsJson)> Calls, string? Text) ExtractPartsFromResponse(
        JsonElement parts)
    {
        var calls = new List<(string Name, string ArgsJson)>();
        string? text = null;

        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("functionCall", out var fc))
            {
                calls.Add((
                    fc.GetProperty("name").GetString()!,
                    fc.GetProperty("args").GetRawText()));
            }
            else if (part.TryGetProperty("text", out var textEl))
            {
                text = textEl.GetString();
            }
        }

        return (calls, text);
    }

    /// <summary>
    /// Copies the reply parts back into a "model" turn, re-creating function calls and text as
    /// serializable objects so the JsonDocument behind parts can be disposed.
    /// </summary>
    private static void AddModelResponse(
        List<Dictionary<string, object?>> conversation,
        JsonElement parts)
    {
        var modelParts = new List<object>();
        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("functionCall", out var fc))
            {
                modelParts.Add(new
                {
                    functionCall = new
                    {
                        name = fc.GetProperty("name").GetString(),
                        args = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                            fc.GetProperty("args").GetRawText())
                    }
                });
            }
            else if (part.TryGetProperty("text", out var textEl))
            {
                modelParts.Add(new { text = textEl.GetString() });
            }
        }
        conversation.Add(new Dictionary<string, object?>
        {
            ["role"] = "model",
            ["parts"] = modelParts
        });
    }

    private static async Task ExecuteToolCalls(
        List<Dictionary<string, object?>> conversation,
        List<(string Name, string ArgsJson)> functionCalls,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken ct)
    {
        // All calls run at the same time; Task.WhenAll returns results in input order, so index i
        // below pairs each result with its call, and if any tool throws the exception propagates
        // before anything is appended.
        var functionResults = await Task.WhenAll(functionCalls.Select(fc =>
        {
            // Each call gets a new id of 32 hex digits without hyphens, made here because only the
            // name and arguments are read from the reply.
            var call = new ToolCall(Guid.NewGuid().ToString("N"), fc.Name, fc.ArgsJson);
            return toolExecutor(call, ct);
        }));

        var responseParts = new List<object>();
        var imageResults = new List<(string toolName, ToolResult result)>();
        for (int i = 0; i < functionCalls.Count; i++)
        {
            var name = functionCalls[i].Name;
            var result = functionResults[i];
            responseParts.Add(new
            {
                functionResponse = new
                {
                    name,
                    response = new { content = result.Content }
                }
            });
            if (result.ImageBase64 is not null)
                imageResults.Add((name, result));
        }
        // All responses of a round go into a single "function" turn, one part per call, in call
        // order.
        conversation.Add(new Dictionary<string, object?>
        {
            ["role"] = "function",
            ["parts"] = responseParts
        });

        // Images cannot be sent inside the text-only response object, so each one follows as its
        // own "user" turn with a caption and inline data; for example two calls where only one
        // returns a screenshot add one function turn with two parts and one user turn.
        foreach (var (toolName, result) in imageResults)
        {
            conversation.Add(new Dictionary<string, object?>
            {
                ["role"] = "user",
                ["parts"] = new object[]
                {
                    new { text = $"Screenshot from {toolName} tool:" },
                    new { inline_data = new
                    {
                        mime_type = result.ImageMimeType,
                        data = result.ImageBase64
                    }}
                }
            });
        }
    }

    /// <summary>
    /// Gemini expects upper-case type names, so "string" becomes "STRING"; an array parameter with
    /// no ItemsType gets items of type "STRING".
    /// </summary>
    private static Dictionary<string, object?> BuildParameterSchema(ToolParameter p)
    {
        var schema = new Dictionary<string, object?>
        {
            ["type"] = p.Type.ToUpperInvariant(),
            ["description"] = p.Description
        };

        // The comparison is case-sensitive, so only a type written exactly as "array" gets an
        // items entry.
        if (p.Type == "array")
        {
            schema["items"] = new { type = (p.ItemsType ?? "string").ToUpperInvariant() };
        }

        return schema;
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        // The body is read before choosing the exception, because a 400 counts as a key error only
        // when it contains "API_KEY_INVALID".
        var body = await response.Content.ReadAsStringAsync(ct);

        // 403 always maps to the invalid-key message and 429 to the rate-limit message; any other
        // status, including a 400 without the marker, gives its code and the raw body, for example
        // a 500 reads "Gemini chyba (500): " followed by the body.
        throw response.StatusCode switch
        {
            System.Net.HttpStatusCode.BadRequest when body.Contains("API_KEY_INVALID")
                => new HttpRequestException("Neplatný Google API klíč."),
            System.Net.HttpStatusCode.Forbidden
                => new HttpRequestException("Neplatný Google API klíč."),
            System.Net.HttpStatusCode.TooManyRequests
                => new HttpRequestException("Google Gemini rate limit – zkus to za chvíli."),
            _ => new HttpRequestException($"Gemini chyba ({(int)response.StatusCode}): {body}")
        };
    }
}
