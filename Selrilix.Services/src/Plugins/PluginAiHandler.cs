/*
 * Serves a plugin's request for an AI completion. It checks the caller-supplied call count and the
 * prompt, sends an optional system message and the prompt to the factory's current provider, and
 * wraps the reply or any error in a PluginResponse tagged with requestId, so provider errors reach
 * the plugin as failed responses rather than exceptions.
 */
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using System.Text.Json;

namespace Selrilix.Services.Plugins;

public class PluginAiHandler
{
    private readonly IAiProviderFactory _aiProviderFactory;

    public PluginAiHandler(IAiProviderFactory aiProviderFactory)
    {
        _aiProviderFactory = aiProviderFactory;
    }

    public async Task<PluginResponse> ExecuteAsync(string requestId, PluginRequest request, int aiCallCount, CancellationToken ct)
    {
        try
        {
            // The count is rejected only when strictly greater, so with a limit of 5 a count of 5
            // still runs and 6 fails.
            if (aiCallCount > Constants.PluginAiMaxCallsPerExecution)
                return PluginResponse.Fail(requestId, $"AI call limit exceeded ({Constants.PluginAiMaxCallsPerExecution} per execution).");

            var prompt = request.Prompt;
            if (string.IsNullOrEmpty(prompt))
                return PluginResponse.Fail(requestId, "Missing 'prompt' in AI request.");

            var provider = _aiProviderFactory.GetProvider();
            if (provider is null)
                return PluginResponse.Fail(requestId, "No AI provider configured.");

            var messages = new List<ChatMessage>();
            // The system message, when given, goes first so the provider sees it before the user
            // prompt.
            if (!string.IsNullOrEmpty(request.System))
                messages.Add(new ChatMessage("system", request.System));
            messages.Add(new ChatMessage("user", prompt));

            var response = await provider.SendMessageAsync(messages, ct);
            return PluginResponse.Ok(requestId, response);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether from ct or from inside the provider, is reported as a
            // timeout.
            return PluginResponse.Fail(requestId, "AI request timed out.");
        }
        catch (Exception ex)
        {
            return PluginResponse.Fail(requestId, $"AI error: {ex.Message}");
        }
    }
}
