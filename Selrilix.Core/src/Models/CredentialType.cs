/*
 * Enumerates three credential kinds: Secret, UserPass and JsonFile.
 */
namespace Selrilix.Core.Models;

public enum CredentialType
{
    Secret,
    UserPass,
    JsonFile
}
