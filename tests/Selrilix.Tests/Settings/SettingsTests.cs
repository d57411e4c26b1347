using Selrilix.Core;
using Selrilix.Services.Security;
using Selrilix.Services.Settings;

namespace Selrilix.Tests.Settings;

[Collection("AppData")]
public class SettingsTests
{
    [Fact]
    public async Task ProtectedApiKey_IsSavedEncryptedAndLoadedBack()
    {
        var protector = new DpapiProtector();
        var settings = new JsonSettingsService();
        await settings.LoadAsync();
        settings.Current.SelectedProvider = "anthropic";
        settings.Current.AnthropicApiKey = protector.Protect("sk-ant-secret-42");
        await settings.SaveAsync();

        Assert.DoesNotContain("sk-ant-secret-42", await File.ReadAllTextAsync(Constants.SettingsFilePath));

        var reloaded = new JsonSettingsService();
        await reloaded.LoadAsync();
        Assert.Equal("anthropic", reloaded.Current.SelectedProvider);
        Assert.Equal("sk-ant-secret-42", protector.Unprotect(reloaded.Current.AnthropicApiKey));
        Assert.Contains(Constants.PluginsFolder, reloaded.Current.AllowedFolders);
    }

    [Fact]
    public void TamperedCipher_UnprotectsToEmptyAndReportsTheFailure()
    {
        var protector = new DpapiProtector();
        string? failure = null;
        protector.DecryptionFailed += message => failure = message;
        var cipher = Convert.FromBase64String(protector.Protect("sk-secret"));
        cipher[^1] ^= 0xFF;

        Assert.Equal(string.Empty, protector.Unprotect(Convert.ToBase64String(cipher)));
        Assert.StartsWith("Decryption failed", failure);
        Assert.Equal(string.Empty, protector.Unprotect("not base64!"));
        Assert.StartsWith("Invalid encrypted data format", failure);
    }

    [Fact]
    public async Task CorruptSettingsFile_FallsBackToDefaultsAndIsRewritten()
    {
        Directory.CreateDirectory(Constants.AppDataFolder);
        await File.WriteAllTextAsync(Constants.SettingsFilePath, "{ not json");

        var settings = new JsonSettingsService();
        await settings.LoadAsync();

        Assert.Equal("openai", settings.Current.SelectedProvider);
        Assert.StartsWith("{", await File.ReadAllTextAsync(Constants.SettingsFilePath));
    }
}
