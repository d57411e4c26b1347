using System.Net.Http;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.Apps;

/// <summary>
/// Exposes Microsoft To Do operations as tools; each call unprotects the stored Graph token and
/// sends it as a Bearer header on a fresh client.
/// </summary>
public class MicrosoftToDoService : IMicrosoftToDoService, IOfficeToolService
{
    private readonly ISettingsService _settingsService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DpapiProtector _protector;

    public MicrosoftToDoService(
        ISettingsService settingsService,
        IHttpClientFactory httpClientFactory,
        DpapiProtector protector)
    {
        _settingsService = settingsService;
        _httpClientFactory = httpClientFactory;
        _protector = protector;
    }

    /// <summary>
    /// Each tool name matched in the switch below begins with this prefix.
    /// </summary>
    public string ToolPrefix => "todo_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // The settings are read and unprotected on every call, so a token replaced in settings
            // is used by the next call; a null or empty result stops before the arguments are
            // parsed.
            var token = _protector.Unprotect(_settingsService.Current.MicrosoftGraphToken);
            if (string.IsNullOrEmpty(token))
                return new ToolResult(toolCall.Id, "Microsoft Graph token not configured.", true);

            // The document is disposed when this method returns; each handler is awaited inside
            // the switch, so it finishes reading root before then.
            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var root = doc.RootElement;

            return toolCall.Name switch
            {
                "todo_list_tasks" => await ListTasksAsync(token, root, toolCall.Id, cancellationToken),
                "todo_create_task" => await CreateTaskAsync(token, root, toolCall.Id, cancellationToken),
                "todo_complete_task" => await CompleteTaskAsync(token, root, toolCall.Id, cancellationToken),
                "todo_list_lists" => await ListListsAsync(token, toolCall.Id, cancellationToken),
                _ => new ToolResult(toolCall.Id, $"Unknown To Do tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller, so a failed GET reports the status
            // text from the thrown exception rather than Graph's error body.
            return new ToolResult(toolCall.Id, $"Microsoft To Do error: {ex.Message}", true);
        }
    }

    private async Task<ToolResult> ListTasksAsync(string token, JsonElement args, string id, CancellationToken ct)
    {
        // list_id is required; a missing property throws KeyNotFoundException, which
        // ExecuteToolAsync reports as an error result.
        var listId = args.GetProperty("list_id").GetString()!;
        var client = CreateClient(token);
        // GetStringAsync throws on a non-success status, so unlike create and complete this path
        // yields no Graph error body; listId goes into the path as given.
        var response = await client.GetStringAsync(
            $"https://graph.microsoft.com/v1.0/me/todo/lists/{listId}/tasks", ct);
        return new ToolResult(id, response);
    }

    private async Task<ToolResult> CreateTaskAsync(string token, JsonElement args, string id, CancellationToken ct)
    {
        var listId = args.GetProperty("list_id").GetString()!;
        var title = args.GetProperty("title").GetString()!;
        var client = CreateClient(token);

        var body = new Dictionary<string, object?> { ["title"] = title };
        // due_date is optional; when present its string is sent unchanged as dateTime with the
        // time zone fixed to UTC.
        if (args.TryGetProperty("due_date", out var dueDate))
            body["dueDateTime"] = new { dateTime = dueDate.GetString(), timeZone = "UTC" };

        var content = new StringContent(
            JsonSerializer.Serialize(body),
            System.Text.Encoding.UTF8, "application/json");

        var response = await client.PostAsync(
            $"https://graph.microsoft.com/v1.0/me/todo/lists/{listId}/tasks", content, ct);
        // A status Graph refuses with is an error result carrying Graph's error body.
        var result = await response.Content.ReadAsStringAsync(ct);
        // On success the created task's JSON follows the "Task created." line.
        return response.IsSuccessStatusCode
            ? new ToolResult(id, $"Task created.\n{result}")
            : new ToolResult(id, $"Error: {response.StatusCode}\n{result}", true);
    }

    private async Task<ToolResult> CompleteTaskAsync(string token, JsonElement args, string id, CancellationToken ct)
    {
        var listId = args.GetProperty("list_id").GetString()!;
        var taskId = args.GetProperty("task_id").GetString()!;
        var client = CreateClient(token);

        var content = new StringContent(
            JsonSerializer.Serialize(new { status = "completed" }),
            System.Text.Encoding.UTF8, "application/json");

        // The response is disposed at method exit; the body is read only when the status is not a
        // success.
        using var response = await client.PatchAsync(
            $"https://graph.microsoft.com/v1.0/me/todo/lists/{listId}/tasks/{taskId}", content, ct);
        // A successful completion returns only the echoed task id, not Graph's body.
        return response.IsSuccessStatusCode
            ? new ToolResult(id, $"Task {taskId} completed.")
            : new ToolResult(id, $"Error: {response.StatusCode}\n{await response.Content.ReadAsStringAsync(ct)}", true);
    }

    private async Task<ToolResult> ListListsAsync(string token, string id, CancellationToken ct)
    {
        var client = CreateClient(token);
        // Needs no arguments; the raw JSON text of the lists is returned unchanged.
        var response = await client.GetStringAsync(
            "https://graph.microsoft.com/v1.0/me/todo/lists", ct);
        return new ToolResult(id, response);
    }

    private HttpClient CreateClient(string token)
    {
        // The factory hands out a new client per call, so setting the default Authorization header
        // here does not affect other calls.
        var client = _httpClientFactory.CreateClient();
        // Setting it on the default headers applies the token to every request this client sends.
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
