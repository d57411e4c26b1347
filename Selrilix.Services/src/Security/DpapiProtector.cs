/*
 * Encrypts and decrypts strings with Windows DPAPI in the current-user scope, so only the same
 * Windows user can read the data back. The ciphertext is stored as Base64, and empty input maps to
 * empty output in both directions. When decryption fails, the method raises DecryptionFailed and
 * returns an empty string, so callers can only tell a failure from stored empty text by handling
 * that event.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selrilix.Services.Security;

public class DpapiProtector
{
    public event Action<string>? DecryptionFailed;
    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return string.Empty;
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public string Unprotect(string base64Cipher)
    {
        if (string.IsNullOrEmpty(base64Cipher))
            return string.Empty;
        try
        {
            var encrypted = Convert.FromBase64String(base64Cipher);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException ex)
        {
            DecryptionFailed?.Invoke($"Decryption failed: {ex.Message}");
            return string.Empty;
        }
        catch (FormatException ex)
        {
            DecryptionFailed?.Invoke($"Invalid encrypted data format: {ex.Message}");
            return string.Empty;
        }
    }
}
