/*
 * Each test starts with the memory and secrets files deleted and checks what a fresh instance
 * reads back. Items saved with the memory tools are listed and deleted by a second tool setup.
 * Memory extracted from a conversation reaches both the memory file and the prompt context.
 * Credentials and secrets read back through new stores, while their values stay out of the secrets
 * file. notify_send stops recording history at the rate limit.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Credentials;
using Selrilix.Services.Memory;
using Selrilix.Services.Security;
using Selrilix.Tests.Ai;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Memory;

/// <summary>
/// xUnit runs the tests of one collection one after another, so tests that share the app data files
/// never run in parallel.
/// </summary>
[Collection("AppData")]
public class MemoryTests
{
    public MemoryTests()
    {
        // xUnit builds a new instance for each test, so this runs before every test. The folder is
        // created first because File.Delete throws when the folder is missing; a missing file is
        // no error.
        Directory.CreateDirectory(Constants.AppDataFolder);
        File.Delete(Constants.MemoryFilePath);
        File.Delete(Constants.SecretsFilePath);
    }

    [Fact]
    public async Task MemoryTools_SavedItemsAreListedByTheNextRunAndDeleted()
    {
        var tools = await ToolSetup.CreateAsync();
        Assert.False((await tools.RunAsync("memory_save", new { type = "fact", value = "Has a dog named Rex" })).IsError);
        Assert.False((await tools.RunAsync("memory_save", new { type = "preference", value = "Short answers" })).IsError);
        Assert.False((await tools.RunAsync("memory_save", new { type = "project", value = "Photo archive in Python", project_name = "Archiver" })).IsError);
        // A project item without project_name is refused, as asserted below.
        var noName = await tools.RunAsync("memory_save", new { type = "project", value = "x" });

        // This second, independent setup can list the items only if the first one wrote them to
        // the memory file.
        var next = await ToolSetup.CreateAsync();
        var listed = (await next.RunAsync("memory_list", new { })).Content;
        // The lowercase value still matches the saved fact, so this delete succeeds. Deleting the
        // same fact again fails because it is already gone.
        var deleted = await next.RunAsync("memory_delete", new { type = "fact", value = "has a dog named rex" });
        var deletedAgain = await next.RunAsync("memory_delete", new { type = "fact", value = "Has a dog named Rex" });

        Assert.True(noName.IsError);
        Assert.Contains("fact: Has a dog named Rex", listed);
        Assert.Contains("preference: Short answers", listed);
        Assert.Contains("project Archiver: Photo archive in Python", listed);
        Assert.False(deleted.IsError);
        Assert.True(deletedAgain.IsError);
        // A new MemoryService reads the file back: the deleted fact is gone and the preference is
        // kept.
        var memory = await new MemoryService(new SecureMemoryStore(new DpapiProtector())).LoadMemoryAsync();
        Assert.Empty(memory.Facts);
        Assert.Equal(["Short answers"], memory.Preferences);
    }

    [Fact]
    public async Task ExtractedMemory_LandsInTheFileAndThePromptContext()
    {
        var (factory, _) = await AiSetup.CreateAsync("openai", "gpt-4o");
        var memory = new MemoryService(new SecureMemoryStore(new DpapiProtector()));
        // The constructor deleted the memory file, so nothing is saved yet and there is no context
        // to add.
        Assert.Null(await memory.GetMemoryContextForPrompt());
        var answer = """{"user_name": "Jana", "facts": ["Lives in Brno"], "projects": {"Garden": "Raised beds"}}""";
        List<ChatMessage> conversation =
        [
            new("user", "Hi, I am Jana from Brno."),
            new("assistant", "Nice to meet you, Jana."),
            new("user", "reply " + answer),
        ];

        await memory.ExtractMemoryFromConversationAsync(conversation, factory.GetProvider()!, CancellationToken.None);

        // The memory file is read as plain UserMemory JSON, without the protector.
        var saved = JsonSerializer.Deserialize<UserMemory>(await File.ReadAllTextAsync(Constants.MemoryFilePath))!;
        Assert.Equal("Jana", saved.UserName);
        Assert.Equal(["Lives in Brno"], saved.Facts);
        Assert.Equal("Raised beds", saved.Projects["Garden"]);
        Assert.NotEqual(default, saved.LastUpdated);
        var context = await memory.GetMemoryContextForPrompt();
        Assert.Contains("Name: Jana", context);
        Assert.Contains("- Garden: Raised beds", context);
    }

    [Fact]
    public async Task CredentialsOfEachType_AreReadBackAndNotStoredInPlainText()
    {
        // One protector serves every store and service here, so each can read what the others
        // wrote.
        var protector = new DpapiProtector();
        var credentials = new CredentialService(new SecureMemoryStore(protector));
        credentials.Save(new Credential { Name = "weather-key", Type = CredentialType.Secret, Value = "sk-weather-123" });
        credentials.Save(new Credential { Name = "nas", Type = CredentialType.UserPass, Username = "admin", Password = "hunter22" });
        credentials.Save(new Credential { Name = "calendar-sa", Type = CredentialType.JsonFile, JsonFileName = "sa.json", JsonContent = """{"private_key":"pk-456"}""" });
        var memory = new MemoryService(new SecureMemoryStore(protector));
        memory.StoreSecret("smtp", "mail-pass-789");

        var store = new SecureMemoryStore(protector);
        var again = new CredentialService(store);
        // Names come back in alphabetical order, not in the save order weather-key, nas,
        // calendar-sa.
        Assert.Equal(["calendar-sa", "nas", "weather-key"], again.GetAll().Select(c => c.Name));
        Assert.Equal("sk-weather-123", again.Get("weather-key")!.Value);
        Assert.Equal(("admin", "hunter22"), (again.Get("nas")!.Username, again.Get("nas")!.Password));
        Assert.Equal("""{"private_key":"pk-456"}""", again.Get("calendar-sa")!.JsonContent);
        // A MemoryService over the same store lists only its own secret, not the three
        // credentials.
        Assert.Equal(["smtp"], new MemoryService(store).ListSecrets().Keys);

        var file = await File.ReadAllTextAsync(Constants.SecretsFilePath);
        // The credential name weather-key must not appear either, so names are protected along
        // with values.
        foreach (var value in new[] { "sk-weather-123", "hunter22", "pk-456", "mail-pass-789", "weather-key" })
            Assert.DoesNotContain(value, file);

        // A delete made through one service is seen by the other, which has its own store. It
        // leaves the MemoryService secret intact.
        again.Delete("nas");
        Assert.Null(credentials.Get("nas"));
        Assert.Equal("mail-pass-789", memory.GetSecret("smtp"));
    }

    [Fact]
    public async Task NotifySend_IsRecordedInTheHistoryUntilTheRateLimit()
    {
        var tools = await ToolSetup.CreateAsync();
        var notifications = tools.Services.GetRequiredService<INotificationService>();
        // The toast itself needs the Windows desktop runtime, so here each send reports that
        // failure after the history entry is written.
        for (var i = 1; i <= Constants.NotificationRateLimitPerMinute + 1; i++)
            await tools.RunAsync("notify_send", new { title = "Build", message = $"Step {i} done", type = "success" });

        // Only the first NotificationRateLimitPerMinute sends are recorded. With a limit of N,
        // History[0] is the newest recorded entry, "Step N done". The extra send reaches neither
        // the history nor the notifications file.
        Assert.Equal(Constants.NotificationRateLimitPerMinute, notifications.History.Count);
        Assert.Equal($"Step {Constants.NotificationRateLimitPerMinute} done", notifications.History[0].Message);
        Assert.Equal(NotificationType.Success, notifications.History[0].Type);
        var file = await File.ReadAllTextAsync(Constants.NotificationsFilePath);
        Assert.Contains("Step 1 done", file);
        Assert.DoesNotContain($"Step {Constants.NotificationRateLimitPerMinute + 1} done", file);
        Assert.False((await tools.RunAsync("notify_clear", new { })).IsError);
    }
}
