// Stand-in for Windows DPAPI (the System.Security.Cryptography.ProtectedData package), compiled
// into Selrilix.Services instead of that package when the build is not on Windows. It encrypts for
// real: AES-GCM with a per-user key kept in a file only the current user can read. Data protected
// here can be unprotected only with the same key file; tampered data or a wrong entropy throws
// CryptographicException, as DPAPI does.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".protecteddata.key");

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    /// <summary>Layout of the result: nonce, tag, ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);

        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(KeyPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            // Another process created it first.
            return File.ReadAllBytes(KeyPath);
        }
    }
}
