/*
 * The user's memory lives in one file as indented JSON, and a semaphore lets only one load or save
 * run at a time. Extraction and regeneration both build a prompt that ends with AnswerFormat and
 * send it through AskAsync, which parses the reply into a MemoryAnswer. Extraction merges that
 * answer into the memory as loaded after the reply arrives. Regeneration builds a new memory from
 * the answer and saves it in place of the old one. The secret methods pass straight through to the
 * secure store.
 */
using System.Text;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;

namespace Selrilix.Services.Memory;

/// <summary>
/// The user's long-term memory in Constants.MemoryFilePath, filled by the memory tools, the
/// onboarding chat and extraction from conversations; secrets go to the SecureMemoryStore instead.
/// </summary>
public class MemoryService : IMemoryService
{
    /// <summary>
    /// The file uses the default property names, unlike AnswerJson, which uses snake_case in
    /// prompts and answers.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    /// <summary>The AI's answer: snake_case keys, as the onboarding chat reads them.</summary>
    private static readonly JsonSerializerOptions AnswerJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// This is a raw string literal, so the indentation before its closing quotes is removed from
    /// every line. The JSON keys match MemoryAnswer through AnswerJson's snake_case naming.
    /// </summary>
    private const string AnswerFormat = """
        Answer with JSON only, in this form:
        {"user_name": null, "language": null, "preferences": [], "facts": [], "projects": {"project name": "short description"}}
        """;

    private readonly SecureMemoryStore _secureStore;
    /// <summary>
    /// This semaphore has a single permit. Each load or save holds it only for its own file access,
    /// not across a whole load, change and save.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public MemoryService(SecureMemoryStore secureStore)
    {
        _secureStore = secureStore;
    }

    public async Task<UserMemory> LoadMemoryAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            // A missing file gives an empty memory, and a file holding the JSON null does the
            // same.
            if (!File.Exists(Constants.MemoryFilePath))
                return new UserMemory();
            var json = await File.ReadAllTextAsync(Constants.MemoryFilePath);
            return JsonSerializer.Deserialize<UserMemory>(json, FileJson) ?? new UserMemory();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Saves the memory as given; callers set LastUpdated when the content changed.
    /// </summary>
    public async Task SaveMemoryAsync(UserMemory memory)
    {
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Constants.AppDataFolder);
            await File.WriteAllTextAsync(Constants.MemoryFilePath, JsonSerializer.Serialize(memory, FileJson));
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// The memory as a block for the system prompt, or null when nothing is remembered (the
    /// callers then add no memory context).
    /// </summary>
    public async Task<string> GetMemoryContextForPrompt()
    {
        var memory = await LoadMemoryAsync();
        // LastUpdated alone does not count as remembered content.
        if (string.IsNullOrEmpty(memory.UserName) && string.IsNullOrEmpty(memory.Language) &&
            memory.Preferences.Count == 0 && memory.Facts.Count == 0 && memory.Projects.Count == 0)
            return null!;

        var sb = new StringBuilder("What you remember about the user:\n");
        if (!string.IsNullOrEmpty(memory.UserName)) sb.AppendLine($"Name: {memory.UserName}");
        if (!string.IsNullOrEmpty(memory.Language)) sb.AppendLine($"Preferred language: {memory.Language}");
        AppendList(sb, "Preferences", memory.Preferences);
        AppendList(sb, "Facts", memory.Facts);
        // Projects are turned into "name: description" lines so that they print like the other
        // lists.
        AppendList(sb, "Projects", memory.Projects.Select(p => $"{p.Key}: {p.Value}").ToList());
        // This removes the newline after the last line.
        return sb.ToString().TrimEnd();
    }

    private static void AppendList(StringBuilder sb, string heading, List<string> items)
    {
        // An empty list gets no heading at all.
        if (items.Count == 0) return;
        sb.AppendLine($"{heading}:");
        foreach (var item in items) sb.AppendLine($"- {item}");
    }

    /// <summary>
    /// Asks the provider what the latest messages tell about the user and adds what is new.
    /// </summary>
    public async Task ExtractMemoryFromConversationAsync(IReadOnlyList<ChatMessage> messages, IAiProvider provider, CancellationToken ct)
    {
        // Only user and assistant turns are used, and at most the last
        // Constants.MemoryExtractionInterval of them.
        var recent = messages.ToList()
            .Where(m => m.Role is "user" or "assistant")
            .TakeLast(Constants.MemoryExtractionInterval)
            .ToList();
        if (recent.Count == 0)
            return;

        // The stored memory goes into the prompt so that the provider can leave out what is
        // already known.
        var known = await LoadMemoryAsync();
        var prompt = new StringBuilder()
            .AppendLine("Read the conversation below and pick out what is worth remembering about the user for a long time: their name, language, preferences, facts about them and the projects they work on. Leave out what is already known, passing remarks and anything secret such as passwords or keys.")
            .AppendLine(AnswerFormat)
            .AppendLine("Already known:")
            .AppendLine(JsonSerializer.Serialize(known, AnswerJson))
            .AppendLine()
            .AppendLine("Conversation:");
        foreach (var message in recent)
            prompt.AppendLine($"{message.Role}: {message.Content}");

        var found = await AskAsync(provider, prompt.ToString(), ct);
        if (found is null)
            return;

        // Merged into the memory as it is now, so that what the memory tools saved while the
        // provider answered is kept.
        var memory = await LoadMemoryAsync();
        var changed = false;
        // A blank name from the provider never clears the stored name. The tuple assignment sets
        // the value and marks the change together.
        if (!string.IsNullOrWhiteSpace(found.UserName) && found.UserName != memory.UserName)
            (memory.UserName, changed) = (found.UserName, true);
        if (!string.IsNullOrWhiteSpace(found.Language) && found.Language != memory.Language)
            (memory.Language, changed) = (found.Language, true);
        changed |= AddNew(memory.Preferences, found.Preferences);
        changed |= AddNew(memory.Facts, found.Facts);
        foreach (var (name, description) in found.Projects ?? [])
        {
            // A project with an unchanged description is skipped, and a new description replaces
            // the old one. For example, a stored project "app" with description "CLI" and a found
            // one with description "desktop app" becomes "desktop app".
            if (string.IsNullOrWhiteSpace(name) || memory.Projects.GetValueOrDefault(name) == description)
                continue;
            memory.Projects[name] = description;
            changed = true;
        }

        // Nothing is saved when nothing is new, so LastUpdated keeps its old value.
        if (!changed)
            return;
        memory.LastUpdated = DateTime.UtcNow;
        await SaveMemoryAsync(memory);
    }

    /// <summary>
    /// This returns whether any item was added. Blank items are skipped, and so are items already
    /// present, compared ignoring case: "Dark mode" is skipped when "dark mode" is stored. Repeats
    /// within the items themselves are dropped too.
    /// </summary>
    private static bool AddNew(List<string> list, List<string>? items)
    {
        var added = false;
        foreach (var item in items ?? [])
        {
            if (string.IsNullOrWhiteSpace(item) || list.Contains(item, StringComparer.OrdinalIgnoreCase))
                continue;
            list.Add(item);
            added = true;
        }
        return added;
    }

    /// <summary>
    /// Has the provider tidy the memory (duplicates merged, outdated entries dropped) and saves
    /// the result.
    /// </summary>
    public async Task<UserMemory> RegenerateMemoryAsync(UserMemory current, IAiProvider provider, CancellationToken ct)
    {
        var prompt = new StringBuilder()
            .AppendLine("Rewrite this memory about the user: merge duplicates, drop entries that are outdated or contradicted by others, and keep each entry short. Keep everything that is still true.")
            .AppendLine(AnswerFormat)
            .AppendLine("Memory:")
            .AppendLine(JsonSerializer.Serialize(current, AnswerJson))
            .ToString();

        // An answer without parseable JSON throws here, before anything is saved, so the stored
        // memory stays as it was.
        var answer = await AskAsync(provider, prompt, ct)
            ?? throw new InvalidOperationException("AI did not return valid JSON.");
        // The memory is built from scratch, so any entry the provider left out is dropped. A blank
        // name or language falls back to the current value.
        var regenerated = new UserMemory
        {
            UserName = string.IsNullOrWhiteSpace(answer.UserName) ? current.UserName : answer.UserName,
            Language = string.IsNullOrWhiteSpace(answer.Language) ? current.Language : answer.Language,
            LastUpdated = DateTime.UtcNow,
        };
        // AddNew is used here to drop blank entries and repeated ones, comparing them ignoring
        // case. Its result is not needed.
        AddNew(regenerated.Preferences, answer.Preferences);
        AddNew(regenerated.Facts, answer.Facts);
        foreach (var (name, description) in answer.Projects ?? [])
            if (!string.IsNullOrWhiteSpace(name))
                regenerated.Projects[name] = description;

        await SaveMemoryAsync(regenerated);
        return regenerated;
    }

    /// <summary>The JSON object in the provider's answer, or null when it gave none.</summary>
    private static async Task<MemoryAnswer?> AskAsync(IAiProvider provider, string prompt, CancellationToken ct)
    {
        // The prompt is sent as a single user message with no earlier conversation.
        var answer = await provider.SendMessageAsync([new ChatMessage("user", prompt)], ct);
        // The text from the first '{' to the last '}' is cut out, so prose or code fences around
        // the JSON are ignored. For example, 'Here: {"facts": []} done' yields '{"facts": []}'.
        var start = answer.IndexOf('{');
        var end = answer.LastIndexOf('}');
        // This covers an answer with no opening brace, with no closing brace, or with its last '}'
        // before its first '{'.
        if (start < 0 || end <= start)
            return null;
        try
        {
            // With these options, a key such as "user_name" fills UserName.
            return JsonSerializer.Deserialize<MemoryAnswer>(answer[start..(end + 1)], AnswerJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every member is nullable because the provider may leave out any key.
    /// </summary>
    private sealed record MemoryAnswer(string? UserName, string? Language, List<string>? Preferences, List<string>? Facts, Dictionary<string, string>? Projects);

    // ── Secrets ─────────────────────────────────────────────────────────

    public void StoreSecret(string key, string value) => _secureStore.Set(key, value);

    /// <summary>
    /// Secrets share the store with CredentialService, whose keys begin with
    /// Constants.CredentialKeyPrefix. A key is used exactly as given.
    /// </summary>
    public string? GetSecret(string key) => _secureStore.Get(key);

    /// <summary>The stored secrets, without the credentials that share the store.</summary>
    public IReadOnlyDictionary<string, string> ListSecrets() =>
        _secureStore.GetAll()
            .Where(kv => !kv.Key.StartsWith(Constants.CredentialKeyPrefix, StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
}
