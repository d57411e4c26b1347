/*
 * Loads and saves a UserMemory and renders it as prompt context. It also uses an IAiProvider to
 * extract memory from chat messages or regenerate it. A separate string key-value secret store
 * sits alongside.
 */
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Core.Services;

public interface IMemoryService
{
    Task<UserMemory> LoadMemoryAsync();
    Task SaveMemoryAsync(UserMemory memory);
    Task<string> GetMemoryContextForPrompt();
    Task ExtractMemoryFromConversationAsync(IReadOnlyList<ChatMessage> messages, IAiProvider provider, CancellationToken ct);
    Task<UserMemory> RegenerateMemoryAsync(UserMemory current, IAiProvider provider, CancellationToken ct);
    void StoreSecret(string key, string value);
    string? GetSecret(string key);
    IReadOnlyDictionary<string, string> ListSecrets();
}
