using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Services.Audit;

namespace Selrilix.Tests.Audit;

public class AuditLogTests
{
    [Fact]
    public async Task Entries_AreWrittenAndReadBack_NewestLast()
    {
        var source = "test-" + Guid.NewGuid().ToString("N");
        using (var audit = new AuditLogService())
        {
            await audit.LogAsync(new AuditEntry(DateTime.UtcNow, source, "write_file", "C:/a.txt"));
            await audit.LogAsync(new AuditEntry(DateTime.UtcNow, source, "sys_kill_process", "notepad", "user-1"));

            var recent = (await audit.GetRecentAsync(1000)).Where(e => e.Source == source).ToList();
            Assert.Equal(["write_file", "sys_kill_process"], recent.Select(e => e.Action));
            Assert.Equal("user-1", recent[1].UserId);
        }

        // A new instance reads what the first one wrote.
        using var again = new AuditLogService();
        Assert.Equal(2, (await again.GetRecentAsync(1000)).Count(e => e.Source == source));
    }

    [Fact]
    public async Task EntriesOfAFailedFlush_AreWrittenByTheNextOne()
    {
        var source = "test-" + Guid.NewGuid().ToString("N");
        using var audit = new AuditLogService();
        using (File.Open(Path.Combine(Constants.AppDataFolder, "audit.jsonl"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            await audit.LogAsync(new AuditEntry(DateTime.UtcNow, source, "write_file", "locked.txt"));
            // The file is held by another process: the flush fails, and so does the read after it.
            await Assert.ThrowsAsync<IOException>(() => audit.GetRecentAsync(1000));
        }

        Assert.Contains(await audit.GetRecentAsync(1000), e => e.Source == source);
    }

    [Fact]
    public async Task EntriesLoggedAfterDispose_AreDropped()
    {
        var source = "test-" + Guid.NewGuid().ToString("N");
        var audit = new AuditLogService();
        audit.Dispose();
        await audit.LogAsync(new AuditEntry(DateTime.UtcNow, source, "write_file", "x"));

        using var reader = new AuditLogService();
        Assert.DoesNotContain(await reader.GetRecentAsync(1000), e => e.Source == source);
    }
}
