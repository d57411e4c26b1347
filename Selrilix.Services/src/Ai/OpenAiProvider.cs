using System.Net.Http.Headers;
using Selrilix.Core;
using Selrilix.Core.Models;

namespace Selrilix.Services.Ai;

/// <summary>
/// LLM provider for the OpenAI Chat Completions API. Ollama serves the same wire format, so the
/// requests, streaming and tool loop are OllamaProvider's.
/// </summary>
public class OpenAiProvider : OllamaProvider
{
    public override string Name => "OpenAI";

    /// <summary>
    /// OpenAI's reasoning models refuse max_tokens; max_completion_tokens is read by every model.
    /// </summary>
    protected override string MaxTokensParameter => "max_completion_tokens";

    public OpenAiProvider(HttpClient httpClient, string apiKey, AiModelInfo modelInfo)
        : base(httpClient, modelInfo, Constants.OpenAiChatCompletionsUrl)
    {
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    /// <summary>
    /// The status code stays in the message, where RetryingAiProvider looks for 429 and 5xx.
    /// </summary>
    protected override void ThrowOllamaError(System.Net.HttpStatusCode statusCode, string errorBody)
    {
        throw new HttpRequestException($"OpenAI error ({(int)statusCode}): {errorBody}", null, statusCode);
    }
}
