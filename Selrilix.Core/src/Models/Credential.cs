/*
 * Mutable credential with name, display name and type, plus nullable slots for a value, username
 * and password, or JSON content.
 */
namespace Selrilix.Core.Models;

public class Credential
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public CredentialType Type { get; set; }
    public string? Value { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? JsonContent { get; set; }
    public string? JsonFileName { get; set; }
}
