/*
 * Sends chat conversations to a server that speaks the OpenAI-style chat completions format and
 * returns the model's reply text, either whole or token by token through a callback. Requests are
 * built as dictionaries so a subclass can change the token-limit field name, the target URL and
 * the error messages through the virtual members. The tool methods run a loop: send the
 * conversation, run any tool calls the model asks for through the supplied executor, append the
 * results and ask again, until a plain reply arrives or the iteration cap is hit. Models without
 * native tool calling instead get the tools described in the system prompt, and their replies are
 * scanned for <tool_call> tags. Every request is bounded by a linked cancellation source that adds
 * a timeout to the caller's token.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Services.Ai;

public class OllamaProvider : IAiProvider
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the model id, the token cap sent with every request, and the flag that decides
    /// between the native tools field and the prompt-based fallback.
    /// </summary>
    private readonly AiModelInfo _modelInfo;
    /// <summary>
    /// Holds the complete chat completions URL rather than a server root, and every request posts
    /// straight to it.
    /// </summary>
    private readonly string _baseUrl;

    /// <summary>
    /// Timeout for the two plain send methods. It covers the whole call, including reading a
    /// streamed body, not only the wait for the first response, and it surfaces as a cancellation
    /// exception.
    /// </summary>
    private const int FirstRequestTimeoutSeconds = 120;

    /// <summary>
    /// Virtual so a subclass serving another backend can report its own display name.
    /// </summary>
    public virtual string Name => "Local AI";

    /// <summary>
    /// Request field that caps the reply length; Ollama's OpenAI-compatible endpoint reads
    /// max_tokens.
    /// </summary>
    protected virtual string MaxTokensParameter => "max_tokens";

    /// <summary>
    /// Trailing slashes are trimmed before the path is appended, so an endpoint ending in one or
    /// more '/' still yields a single slash before v1/chat/completions.
    /// </summary>
    public OllamaProvider(HttpClient httpClient, string ollamaEndpoint, AiModelInfo modelInfo)
        : this(httpClient, modelInfo, ollamaEndpoint.TrimEnd('/') + "/v1/chat/completions")
    {
    }

    /// <summary>
    /// For other servers that speak the same chat completions wire format (see OpenAiProvider).
    /// </summary>
    protected OllamaProvider(HttpClient httpClient, AiModelInfo modelInfo, string chatCompletionsUrl)
    {
        _httpClient = httpClient;
        _modelInfo = modelInfo;
        _baseUrl = chatCompletionsUrl;
    }

    /// <summary>
    /// Sends one non-streaming request and returns the first choice's message content, or an empty
    /// string when that content is JSON null. A reply missing choices, message or content throws
    /// from GetProperty.
    /// </summary>
    public async Task<string> SendMessageAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        // Only role and content are projected, so nothing else on ChatMessage is sent.
        var requestMessages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray();

        var request = new Dictionary<string, object?>
        {
            ["model"] = _modelInfo.Id,
            ["messages"] = requestMessages,
            [MaxTokensParameter] = _modelInfo.DefaultMaxTokens
        };

        // The linked source fires when either the caller cancels or the 120 second timer runs out,
        // and it is disposed when the method returns.
        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        waitCts.CancelAfter(TimeSpan.FromSeconds(FirstRequestTimeoutSeconds));

        using var response = await _httpClient.PostAsJsonAsync(_baseUrl, request, waitCts.Token);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(waitCts.Token);
            // Execution continues past this block only because ThrowOllamaError throws. An
            // override that returned would let the error body be parsed as a reply.
            ThrowOllamaError(response.StatusCode, errorBody);
        }

        var responseStream = await response.Content.ReadAsStreamAsync(waitCts.Token);
        using var doc = await JsonDocument.ParseAsync(responseStream, cancellationToken: waitCts.Token);
        return doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? string.Empty;
    }

    /// <summary>
    /// Streams the reply as server-sent events. Each data line carries a JSON chunk whose
    /// choices[0].delta.content text is passed to onToken as it arrives and also accumulated, and
    /// the full text is returned when the stream ends.
    /// </summary>
    public async Task<string> SendMessageStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        var requestMessages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray();

        var request = new Dictionary<string, object?>
        {
            ["model"] = _modelInfo.Id,
            ["messages"] = requestMessages,
            [MaxTokensParameter] = _modelInfo.DefaultMaxTokens,
            ["stream"] = true
        };

        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        waitCts.CancelAfter(TimeSpan.FromSeconds(FirstRequestTimeoutSeconds));

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl)
        {
            Content = JsonContent.Create(request)
        };

        // ResponseHeadersRead returns once the headers arrive, so the body can be read line by
        // line while the server is still generating, instead of being buffered first as with the
        // default option.
        using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, waitCts.Token);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(waitCts.Token);
            ThrowOllamaError(response.StatusCode, errorBody);
        }

        var fullText = new StringBuilder();

        await using var stream = await response.Content.ReadAsStreamAsync(waitCts.Token);
        using var reader = new StreamReader(stream);

        while (await reader.ReadLineAsync(waitCts.Token) is { } line)
        {
            // Blank event separators and any other line without the "data: " prefix are skipped.
            if (!line.StartsWith("data: "))
                continue;

            var json = line["data: ".Length..];

            // "[DONE]" is the end-of-stream sentinel, and reading stops there even if more lines
            // follow.
            if (json == "[DONE]")
                break;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var delta = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("delta");

                // Chunks that carry only a role or a finish reason have no string content and
                // produce no token.
                if (delta.TryGetProperty("content", out var contentElement) &&
                    contentElement.ValueKind == JsonValueKind.String)
                {
                    var token = contentElement.GetString()!;
                    fullText.Append(token);
                    onToken(token);
                }
            }
            catch (JsonException)
            {
                // A chunk that is not valid JSON is dropped, and streaming continues with the next
                // line.
                continue;
            }
        }

        return fullText.ToString();
    }

    /// <summary>
    /// Native tool loop. A reply whose finish_reason is "tool_calls" and that carries a tool_calls
    /// array is echoed back as an assistant message; the tools then run, their results are
    /// appended, and the model is asked again. Any other reply ends the loop with its content.
    /// </summary>
    public async Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default)
    {
        if (!_modelInfo.SupportsToolCalling)
            return await PromptBasedToolCallAsync(messages, tools, toolExecutor, cancellationToken);

        // One timer covers both the model call and the tool runs of an iteration, because it is
        // restarted only after the tools finish.
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var conversation = BuildConversation(messages);
        const int maxIterations = Constants.MaxToolCallLoopIterations;
        var iteration = 0;

        // Post-increment allows exactly maxIterations requests. With a cap of 3, iteration values
        // 0, 1 and 2 pass, the fourth check fails, and the exception below is thrown.
        while (iteration++ < maxIterations)
        {
            // The schemas are rebuilt each round from the same list, so every request offers the
            // same tools.
            var toolsArray = BuildToolsArray(tools);

            var request = new Dictionary<string, object?>
            {
                ["model"] = _modelInfo.Id,
                ["messages"] = conversation,
                ["tools"] = toolsArray,
                [MaxTokensParameter] = _modelInfo.DefaultMaxTokens
            };

            using var response = await _httpClient.PostAsJsonAsync(_baseUrl, request, loopCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(loopCts.Token);
                ThrowOllamaError(response.StatusCode, errorBody);
            }

            var responseStream = await response.Content.ReadAsStreamAsync(loopCts.Token);
            using var doc = await JsonDocument.ParseAsync(responseStream, cancellationToken: loopCts.Token);
            var choice = doc.RootElement.GetProperty("choices")[0];
            var responseMessage = choice.GetProperty("message");
            var finishReason = choice.GetProperty("finish_reason").GetString();

            // A "tool_calls" finish reason without a tool_calls array counts as a final reply,
            // returning its content or an empty string.
            if (finishReason != "tool_calls" || !responseMessage.TryGetProperty("tool_calls", out var toolCalls))
            {
                var content = responseMessage.TryGetProperty("content", out var c)
                    ? c.GetString() ?? string.Empty
                    : string.Empty;
                return content;
            }

            // The assistant turn holding the call ids must come before the tool messages, because
            // each tool message refers back to one of those ids.
            AddAssistantToolCallMessage(conversation, responseMessage, toolCalls);

            // Tools receive the caller's token, not the loop's timeout token.
            await ExecuteToolCalls(conversation, toolCalls, toolExecutor, cancellationToken);

            // Calling CancelAfter again on the same source restarts the timer, giving the next
            // round a fresh window. It has no effect once the source is already cancelled.
            loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    /// <summary>
    /// Same loop as the non-streaming tool method, but each reply is streamed. Text goes to onToken
    /// only until the first tool_calls fragment appears. Tool calls arrive split across chunks and
    /// are reassembled by index before the tools run.
    /// </summary>
    public async Task<string> SendMessageWithToolsStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        if (!_modelInfo.SupportsToolCalling)
            return await PromptBasedToolCallStreamingAsync(messages, tools, toolExecutor, onToken, cancellationToken);

        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var conversation = BuildConversation(messages);
        const int maxIterations = Constants.MaxToolCallLoopIterations;
        var iteration = 0;

        while (iteration++ < maxIterations)
        {
            var toolsArray = BuildToolsArray(tools);

            var request = new Dictionary<string, object?>
            {
                ["model"] = _modelInfo.Id,
                ["messages"] = conversation,
                ["tools"] = toolsArray,
                [MaxTokensParameter] = _modelInfo.DefaultMaxTokens,
                ["stream"] = true
            };

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl)
            {
                Content = JsonContent.Create(request)
            };

            using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, loopCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(loopCts.Token);
                ThrowOllamaError(response.StatusCode, errorBody);
            }

            var fullText = new StringBuilder();
            // Keyed by the index in each fragment. The id and name come in whichever fragment
            // carries them, and argument pieces are concatenated in arrival order.
            var toolCallBuilders = new Dictionary<int, (string id, string name, StringBuilder args)>();
            var isToolCall = false;

            await using var stream = await response.Content.ReadAsStreamAsync(loopCts.Token);
            using var reader = new StreamReader(stream);

            while (await reader.ReadLineAsync(loopCts.Token) is { } line)
            {
                if (!line.StartsWith("data: "))
                    continue;

                var json = line["data: ".Length..];
                if (json == "[DONE]")
                    break;

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var choice = doc.RootElement.GetProperty("choices")[0];
                    var delta = choice.GetProperty("delta");

                    if (delta.TryGetProperty("tool_calls", out var toolCallArr))
                    {
                        // Once set, isToolCall stays true for the rest of the round, so later text
                        // is kept for the assistant message but no longer shown.
                        isToolCall = true;
                        foreach (var tc in toolCallArr.EnumerateArray())
                        {
                            var index = tc.GetProperty("index").GetInt32();
                            if (!toolCallBuilders.ContainsKey(index))
                                toolCallBuilders[index] = ("", "", new StringBuilder());

                            var builder = toolCallBuilders[index];
                            if (tc.TryGetProperty("id", out var idEl))
                                builder.id = idEl.GetString()!;
                            if (tc.TryGetProperty("function", out var fn))
                            {
                                if (fn.TryGetProperty("name", out var nameEl))
                                    builder.name = nameEl.GetString()!;
                                if (fn.TryGetProperty("arguments", out var argsEl))
                                    builder.args.Append(argsEl.GetString());
                            }
                            // builder is a copy of the value tuple, so id and name reach the
                            // dictionary only through this write-back; the StringBuilder is a
                            // shared reference and keeps appended arguments either way. For
                            // example, fragments (index 0, id c1, name f), (index 0, arguments
                            // '{"a":') and (index 0, arguments '1}') leave the entry as (c1, f,
                            // '{"a":1}').
                            toolCallBuilders[index] = builder;
                        }
                    }

                    if (delta.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String)
                    {
                        var token = contentEl.GetString()!;
                        fullText.Append(token);
                        if (!isToolCall)
                            onToken(token);
                    }
                }
                catch (JsonException)
                {
                    continue;
                }
            }

            // No tool call fragment was seen, so the streamed text is the final reply and has
            // already been sent to onToken.
            if (!isToolCall)
                return fullText.ToString();

            var assistantMessage = new Dictionary<string, object?>
            {
                ["role"] = "assistant"
            };
            // Content is included only when text was streamed before or alongside the calls.
            // Otherwise the assistant message carries just the role and tool_calls.
            if (fullText.Length > 0)
                assistantMessage["content"] = fullText.ToString();

            var conversationToolCalls = new List<Dictionary<string, object?>>();
            foreach (var (_, (id, name, args)) in toolCallBuilders)
            {
                conversationToolCalls.Add(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["type"] = "function",
                    ["function"] = new Dictionary<string, string>
                    {
                        ["name"] = name,
                        ["arguments"] = args.ToString()
                    }
                });
            }
            assistantMessage["tool_calls"] = conversationToolCalls;

            conversation.Add(assistantMessage);

            // All calls run concurrently through Task.WhenAll. Results come back in task order,
            // and each tool message is tied to its call by result.ToolCallId.
            var toolTasks = toolCallBuilders.Select(kvp =>
            {
                var (id, name, args) = kvp.Value;
                return toolExecutor(new ToolCall(id, name, args.ToString()), cancellationToken);
            });

            var allToolResults = await Task.WhenAll(toolTasks.ToArray());
            foreach (var result in allToolResults)
            {
                // A result with an image becomes a two-part content array, text then a data URI.
                // For MIME type image/png, the URL starts with data:image/png;base64,.
                conversation.Add(new Dictionary<string, object?>
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = result.ToolCallId,
                    ["content"] = result.ImageBase64 is not null
                        ? (object)new object[]
                        {
                            new { type = "text", text = result.Content },
                            new { type = "image_url", image_url = new { url = $"data:{result.ImageMimeType};base64,{result.ImageBase64}" } }
                        }
                        : result.Content
                });
            }

            // Restarts the shared timer for the next round, as in the non-streaming loop.
            loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    /// <summary>
    /// Fallback for models without native tool calling. The tools are described in the system
    /// prompt, and the model is expected to write &lt;tool_call&gt; JSON blocks as plain text. A
    /// reply with no parsable block ends the loop, with any tags removed.
    /// </summary>
    private async Task<string> PromptBasedToolCallAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken)
    {
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var conversation = BuildConversationWithToolPrompt(messages, tools);
        const int maxIterations = Constants.MaxToolCallLoopIterations;
        var iteration = 0;

        while (iteration++ < maxIterations)
        {
            var request = new Dictionary<string, object?>
            {
                ["model"] = _modelInfo.Id,
                ["messages"] = conversation,
                [MaxTokensParameter] = _modelInfo.DefaultMaxTokens
            };

            using var response = await _httpClient.PostAsJsonAsync(_baseUrl, request, loopCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(loopCts.Token);
                ThrowOllamaError(response.StatusCode, errorBody);
            }

            var responseStream = await response.Content.ReadAsStreamAsync(loopCts.Token);
            using var doc = await JsonDocument.ParseAsync(responseStream, cancellationToken: loopCts.Token);

            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";

            var toolCalls = ParseToolCallsFromText(content);
            if (toolCalls.Count == 0)
                return CleanToolCallText(content);

            // The raw reply, tags included, is kept as the assistant turn so the model sees its
            // own earlier calls.
            conversation.Add(new Dictionary<string, object?> { ["role"] = "assistant", ["content"] = content });

            // Tools run one after another here. Each result goes back as a user message wrapped in
            // a tool_result tag naming the tool, because this path has no tool role and no call
            // ids for the server to match.
            foreach (var tc in toolCalls)
            {
                var result = await toolExecutor(tc, cancellationToken);
                conversation.Add(new Dictionary<string, object?>
                {
                    ["role"] = "user",
                    ["content"] = $"<tool_result name=\"{tc.Name}\">\n{result.Content}\n</tool_result>"
                });
            }

            loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    /// <summary>
    /// Prompt-based loop with streaming requests. Chunks are only collected, not forwarded, because
    /// a &lt;tool_call&gt; tag can span several chunks. The text is shown once per round, after the
    /// tags are removed.
    /// </summary>
    private async Task<string> PromptBasedToolCallStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken)
    {
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));

        var conversation = BuildConversationWithToolPrompt(messages, tools);
        const int maxIterations = Constants.MaxToolCallLoopIterations;
        var iteration = 0;

        while (iteration++ < maxIterations)
        {
            var request = new Dictionary<string, object?>
            {
                ["model"] = _modelInfo.Id,
                ["messages"] = conversation,
                [MaxTokensParameter] = _modelInfo.DefaultMaxTokens,
                ["stream"] = true
            };

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl)
            {
                Content = JsonContent.Create(request)
            };

            using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, loopCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(loopCts.Token);
                ThrowOllamaError(response.StatusCode, errorBody);
            }

            var fullText = new StringBuilder();
            await using var stream = await response.Content.ReadAsStreamAsync(loopCts.Token);
            using var reader = new StreamReader(stream);

            while (await reader.ReadLineAsync(loopCts.Token) is { } line)
            {
                if (!line.StartsWith("data: "))
                    continue;

                var json = line["data: ".Length..];
                if (json == "[DONE]")
                    break;

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var delta = doc.RootElement
                        .GetProperty("choices")[0]
                        .GetProperty("delta");

                    if (delta.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String)
                    {
                        fullText.Append(contentEl.GetString());
                    }
                }
                catch (JsonException)
                {
                    continue;
                }
            }

            var content = fullText.ToString();
            var toolCalls = ParseToolCallsFromText(content);

            if (toolCalls.Count == 0)
            {
                var cleanContent = CleanToolCallText(content);
                // The final reply reaches onToken as one cleaned string, even when that string is
                // empty.
                onToken(cleanContent);
                return cleanContent;
            }

            var visibleContent = CleanToolCallText(content);
            // Text around the tool calls is shown only when something besides whitespace remains
            // after the tags are removed.
            if (!string.IsNullOrWhiteSpace(visibleContent))
                onToken(visibleContent);

            conversation.Add(new Dictionary<string, object?> { ["role"] = "assistant", ["content"] = content });

            foreach (var tc in toolCalls)
            {
                var result = await toolExecutor(tc, cancellationToken);
                conversation.Add(new Dictionary<string, object?>
                {
                    ["role"] = "user",
                    ["content"] = $"<tool_result name=\"{tc.Name}\">\n{result.Content}\n</tool_result>"
                });
            }

            loopCts.CancelAfter(TimeSpan.FromSeconds(Constants.ToolCallTimeoutSeconds));
        }

        throw new InvalidOperationException("Tool call loop exceeded maximum iterations.");
    }

    /// <summary>
    /// Appends the tool instructions to the first system message only, and later system messages
    /// pass through unchanged. If there is no system message at all, a new one holding only the
    /// instructions is inserted at the front.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildConversationWithToolPrompt(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools)
    {
        var conversation = new List<Dictionary<string, object?>>();
        var toolPromptText = BuildToolPromptText(tools);

        var toolPromptInjected = false;
        foreach (var m in messages)
        {
            if (!toolPromptInjected && m.Role == "system")
            {
                conversation.Add(new Dictionary<string, object?>
                {
                    ["role"] = "system",
                    ["content"] = m.Content + "\n\n" + toolPromptText
                });
                toolPromptInjected = true;
            }
            else
            {
                conversation.Add(new Dictionary<string, object?>
                {
                    ["role"] = m.Role,
                    ["content"] = m.Content
                });
            }
        }

        if (!toolPromptInjected)
        {
            conversation.Insert(0, new Dictionary<string, object?>
            {
                ["role"] = "system",
                ["content"] = toolPromptText
            });
        }

        return conversation;
    }

    /// <summary>
    /// Produces a Markdown-style block with the calling format, then one section per tool listing
    /// its parameters. A parameter is marked required when its name appears in tool.Required.
    /// </summary>
    private static string BuildToolPromptText(IReadOnlyList<ToolDefinition> tools)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Available Tools");
        sb.AppendLine("You have access to the following tools. To use a tool, respond with a <tool_call> XML tag containing a JSON object with \"name\" and \"arguments\" keys.");
        sb.AppendLine("You may call multiple tools in one response. Only use <tool_call> when you need to execute an action.");
        sb.AppendLine();
        sb.AppendLine("Format:");
        sb.AppendLine("<tool_call>");
        sb.AppendLine("{\"name\": \"tool_name\", \"arguments\": {\"param1\": \"value1\"}}");
        sb.AppendLine("</tool_call>");
        sb.AppendLine();
        sb.AppendLine("Tools:");

        foreach (var tool in tools)
        {
            sb.AppendLine($"## {tool.Name}");
            sb.AppendLine(tool.Description);
            if (tool.Parameters.Count > 0)
            {
                sb.AppendLine("Parameters:");
                foreach (var param in tool.Parameters)
                {
                    var requiredMark = tool.Required.Contains(param.Name) ? " (required)" : " (optional)";
                    sb.AppendLine($"  - {param.Name} ({param.Type}){requiredMark}: {param.Description}");
                }
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Captures the JSON object between the tags. The lazy quantifier still reaches a nested
    /// closing brace, because the match must be followed by optional whitespace and
    /// &lt;/tool_call&gt;: for {"name":"x","arguments":{"a":1}} the capture is the whole object.
    /// </summary>
    private static readonly Regex ToolCallRegex = new(
        @"<tool_call>\s*(\{[\s\S]*?\})\s*</tool_call>",
        RegexOptions.Compiled);

    /// <summary>
    /// Blocks that are not valid JSON, or that lack a name property, are skipped. A missing
    /// arguments key becomes "{}", and arguments are passed on as raw JSON text.
    /// </summary>
    private static List<ToolCall> ParseToolCallsFromText(string text)
    {
        var results = new List<ToolCall>();

        foreach (Match match in ToolCallRegex.Matches(text))
        {
            try
            {
                using var doc = JsonDocument.Parse(match.Groups[1].Value);
                var root = doc.RootElement;
                var name = root.GetProperty("name").GetString() ?? "";
                var args = root.TryGetProperty("arguments", out var argsEl)
                    ? argsEl.ToString()
                    : "{}";
                // The id is "prompt_" (7 characters) plus the first 13 of the Guid's 32 hex
                // digits, because the 39-character string is cut to 20.
                var id = $"prompt_{Guid.NewGuid():N}"[..20];
                results.Add(new ToolCall(id, name, args));
            }
            catch
            {
                continue;
            }
        }

        return results;
    }

    private static string CleanToolCallText(string text)
    {
        // Removes every matched block, including ones whose JSON failed to parse, then trims
        // surrounding whitespace. Text with no tags is only trimmed.
        return ToolCallRegex.Replace(text, "").Trim();
    }

    /// <summary>
    /// Maps each ToolDefinition to the function-tool JSON shape, with an object schema whose
    /// properties come from the parameters. ToDictionary throws if two parameters share a name.
    /// </summary>
    private static Dictionary<string, object?>[] BuildToolsArray(IReadOnlyList<ToolDefinition> tools)
    {
        return tools.Select(t => new Dictionary<string, object?>
        {
            ["type"] = "function",
            ["function"] = new Dictionary<string, object?>
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["parameters"] = new Dictionary<string, object?>
                {
                    ["type"] = "object",
                    ["properties"] = t.Parameters.ToDictionary(
                        p => p.Name,
                        p => (object?)BuildParameterSchema(p)),
                    ["required"] = t.Required
                }
            }
        }).ToArray();
    }

    /// <summary>
    /// Array parameters get an items schema that defaults to string when ItemsType is null. Other
    /// types carry only type and description.
    /// </summary>
    private static Dictionary<string, object?> BuildParameterSchema(ToolParameter p)
    {
        var schema = new Dictionary<string, object?>
        {
            ["type"] = p.Type,
            ["description"] = p.Description
        };
        if (p.Type == "array")
        {
            schema["items"] = new Dictionary<string, string>
            {
                ["type"] = p.ItemsType ?? "string"
            };
        }
        return schema;
    }

    /// <summary>
    /// Converts messages into mutable dictionaries so the tool loops can append assistant and tool
    /// entries of other shapes.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildConversation(IReadOnlyList<ChatMessage> messages)
    {
        var conversation = new List<Dictionary<string, object?>>();
        foreach (var m in messages)
        {
            conversation.Add(new Dictionary<string, object?>
            {
                ["role"] = m.Role,
                ["content"] = m.Content
            });
        }
        return conversation;
    }

    /// <summary>
    /// Copies the model's tool calls back into the conversation in request form. Content is added
    /// only when it is present and not null, and the id, name and arguments strings are taken as
    /// received.
    /// </summary>
    private static void AddAssistantToolCallMessage(
        List<Dictionary<string, object?>> conversation,
        JsonElement message,
        JsonElement toolCalls)
    {
        var msg = new Dictionary<string, object?> { ["role"] = "assistant" };
        if (message.TryGetProperty("content", out var contentEl) && contentEl.ValueKind != JsonValueKind.Null)
            msg["content"] = contentEl.GetString();

        var toolCallsList = new List<Dictionary<string, object?>>();
        foreach (var tc in toolCalls.EnumerateArray())
        {
            toolCallsList.Add(new Dictionary<string, object?>
            {
                ["id"] = tc.GetProperty("id").GetString(),
                ["type"] = "function",
                ["function"] = new Dictionary<string, string>
                {
                    ["name"] = tc.GetProperty("function").GetProperty("name").GetString()!,
                    ["arguments"] = tc.GetProperty("function").GetProperty("arguments").GetString()!
                }
            });
        }
        msg["tool_calls"] = toolCallsList;

        conversation.Add(msg);
    }

    /// <summary>
    /// Runs every requested tool concurrently and appends one tool-role message per result, in the
    /// order the calls appeared in the array.
    /// </summary>
    private static async Task ExecuteToolCalls(
        List<Dictionary<string, object?>> conversation,
        JsonElement toolCalls,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken ct)
    {
        var toolTasks = toolCalls.EnumerateArray().Select(tc =>
        {
            var id = tc.GetProperty("id").GetString()!;
            var name = tc.GetProperty("function").GetProperty("name").GetString()!;
            var args = tc.GetProperty("function").GetProperty("arguments").GetString()!;
            return toolExecutor(new ToolCall(id, name, args), ct);
        });

        var results = await Task.WhenAll(toolTasks.ToArray());

        foreach (var result in results)
        {
            conversation.Add(new Dictionary<string, object?>
            {
                ["role"] = "tool",
                ["tool_call_id"] = result.ToolCallId,
                ["content"] = result.ImageBase64 is not null
                    ? (object)new object[]
                    {
                        new { type = "text", text = result.Content },
                        new { type = "image_url", image_url = new { url = $"data:{result.ImageMimeType};base64,{result.ImageBase64}" } }
                    }
                    : result.Content
            });
        }
    }

    /// <summary>
    /// Maps status codes to messages. 404 and 503 get fixed hints, and any other code includes the
    /// numeric code and the response body. This method always throws, and it is virtual so a
    /// subclass can word errors for its own server.
    /// </summary>
    protected virtual void ThrowOllamaError(System.Net.HttpStatusCode statusCode, string errorBody)
    {
        var message = statusCode switch
        {
            System.Net.HttpStatusCode.NotFound =>
                "Ollama server not found. Make sure Ollama is running.",
            System.Net.HttpStatusCode.ServiceUnavailable =>
                "Ollama is loading the model, please try again in a moment.",
            _ => $"Ollama error ({(int)statusCode}): {errorBody}"
        };
        throw new HttpRequestException(message);
    }
}
