/*
 * Credentials are stored as JSON strings in the shared SecureMemoryStore, and each store key is
 * the credential prefix followed by the name.
 */
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Memory;

namespace Selrilix.Services.Credentials;

/// <summary>
/// The user's credentials for plugins, each kept as JSON in the secure store under
/// Constants.CredentialKeyPrefix and its name.
/// </summary>
public class CredentialService : ICredentialService
{
    private readonly SecureMemoryStore _store;

    public CredentialService(SecureMemoryStore store)
    {
        _store = store;
    }

    /// <summary>
    /// This returns null when nothing is stored under the prefixed key.
    /// </summary>
    public Credential? Get(string name) =>
        _store.Get(Constants.CredentialKeyPrefix + name) is { } json ? JsonSerializer.Deserialize<Credential>(json) : null;

    /// <summary>
    /// Only keys with the prefix are read, so other secrets in the same store are skipped. Entries
    /// whose JSON deserializes to null are dropped, and the rest are sorted by name, ignoring case.
    /// </summary>
    public IReadOnlyList<Credential> GetAll() =>
        _store.GetAll()
            .Where(kv => kv.Key.StartsWith(Constants.CredentialKeyPrefix, StringComparison.Ordinal))
            .Select(kv => JsonSerializer.Deserialize<Credential>(kv.Value))
            .OfType<Credential>()
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The key comes only from the name, so saving a credential replaces any earlier one with the
    /// same name.
    /// </summary>
    public void Save(Credential credential) =>
        _store.Set(Constants.CredentialKeyPrefix + credential.Name, JsonSerializer.Serialize(credential));

    public void Delete(string name) => _store.Remove(Constants.CredentialKeyPrefix + name);
}
