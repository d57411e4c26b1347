using System.Text.Json;
using Selrilix.Core;
using Selrilix.Services.Security;

namespace Selrilix.Services.Memory;

/// <summary>
/// Encrypted key/value store in Constants.SecretsFilePath: the whole dictionary is written as one
/// JSON document protected with DpapiProtector, so the file holds no value in plain text. Each
/// call reads the file again, so every instance sees what another has written.
/// </summary>
public class SecureMemoryStore
{
    private readonly DpapiProtector _protector;
    private readonly object _lock = new();

    public SecureMemoryStore(DpapiProtector protector)
    {
        _protector = protector;
    }

    public string? Get(string key)
    {
        lock (_lock)
            return Load().GetValueOrDefault(key);
    }

    public IReadOnlyDictionary<string, string> GetAll()
    {
        lock (_lock)
            return Load();
    }

    public void Set(string key, string value)
    {
        lock (_lock)
        {
            var values = Load();
            values[key] = value;
            Save(values);
        }
    }

    public bool Remove(string key)
    {
        lock (_lock)
        {
            var values = Load();
            if (!values.Remove(key))
                return false;
            Save(values);
            return true;
        }
    }

    /// <summary>
    /// A missing file, or one that can no longer be decrypted, reads as an empty store.
    /// </summary>
    private Dictionary<string, string> Load()
    {
        if (!File.Exists(Constants.SecretsFilePath))
            return [];
        var json = _protector.Unprotect(File.ReadAllText(Constants.SecretsFilePath));
        return json.Length == 0 ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
    }

    private void Save(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Constants.AppDataFolder);
        var tempPath = Constants.SecretsFilePath + ".tmp";
        File.WriteAllText(tempPath, _protector.Protect(JsonSerializer.Serialize(values)));
        File.Move(tempPath, Constants.SecretsFilePath, overwrite: true);
    }
}
