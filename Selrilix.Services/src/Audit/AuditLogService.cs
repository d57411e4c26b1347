/*
 * Buffers audit entries in memory and appends them to audit.jsonl in the app data folder, one
 * camel-cased JSON object per line. LogAsync only enqueues. Three callers write the queue to disk
 * under one lock, so writes and reads never overlap: a timer every five seconds, GetRecentAsync
 * before it reads, and Dispose. Before each append the file is renamed to a timestamped backup
 * once it has reached 10 MiB. Reading parses the last lines of the current file only and skips any
 * line that fails to parse.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Audit;

public sealed class AuditLogService : IAuditLogService, IDisposable
{
    private static readonly string AuditFilePath = Path.Combine(Constants.AppDataFolder, "audit.jsonl");
    /// <summary>
    /// WriteIndented must stay false: each entry has to fit on one line for the line-per-entry
    /// format and for the line counting in GetRecentAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    /// <summary>
    /// 10 × 1024 × 1024 bytes, i.e. 10 MiB.
    /// </summary>
    private const long MaxFileSizeBytes = 10_485_760;

    private readonly ConcurrentQueue<AuditEntry> _buffer = new();
    /// <summary>
    /// Serialises flushing, rotation and reading, which can come at once from the timer thread, a
    /// reader and Dispose.
    /// </summary>
    private readonly System.Threading.Lock _writeLock = new();
    private readonly Timer _flushTimer;
    private bool _disposed;

    public AuditLogService()
    {
        var dir = Path.GetDirectoryName(AuditFilePath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // First fires five seconds after construction, then every five seconds on a thread-pool
        // thread, and may run at the same time as other flushes.
        _flushTimer = new Timer(_ => FlushBuffer(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public Task LogAsync(AuditEntry entry)
    {
        // Once disposed, the timer no longer runs and the final flush has already happened, so new
        // entries are dropped.
        if (_disposed) return Task.CompletedTask;
        _buffer.Enqueue(entry);
        return Task.CompletedTask;
    }

    public async Task<List<AuditEntry>> GetRecentAsync(int count = 100)
    {
        // Pending entries are written first so the read below includes them.
        await FlushBufferAsync();
        var entries = new List<AuditEntry>();
        using (_writeLock.EnterScope())
        {
            if (!File.Exists(AuditFilePath))
                return entries;

            var lines = File.ReadAllLines(AuditFilePath);
            var start = Math.Max(0, lines.Length - count);
            for (int i = start; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<AuditEntry>(line, JsonOptions);
                    if (entry != null) entries.Add(entry);
                }
                catch { }
            }
        }
        return entries;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stopped first so no new timer flush begins. The lock orders the final flush after any
        // callback already running.
        _flushTimer.Dispose();
        FlushBuffer();
    }

    private void FlushBuffer()
    {
        // Checked without the lock as a cheap exit; the snapshot taken under the lock decides what
        // is actually written.
        if (_buffer.IsEmpty) return;
        using (_writeLock.EnterScope())
        {
            try
            {
                // Rotation runs before the append, so one batch can push the file past the limit;
                // the next flush then rotates it.
                RotateIfNeeded();
                // Entries leave the buffer only once they are written, so a failed append keeps
                // them for the next flush. Only this method dequeues, under the lock, so the first
                // pending.Length entries are the ones written.
                var pending = _buffer.ToArray();
                var entries = pending.Select(entry => JsonSerializer.Serialize(entry, JsonOptions)).ToList();
                if (entries.Count > 0)
                    File.AppendAllLines(AuditFilePath, entries);
                for (var i = 0; i < pending.Length; i++)
                    _buffer.TryDequeue(out _);
            }
            catch { }
        }
    }

    private async Task FlushBufferAsync()
    {
        if (_buffer.IsEmpty) return;
        // Task.Run moves the blocking lock wait and file I/O off the caller's thread.
        await Task.Run(FlushBuffer);
    }

    private void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(AuditFilePath)) return;
            var info = new FileInfo(AuditFilePath);
            if (info.Length < MaxFileSizeBytes) return;
            // The backup name carries a timestamp to the second, e.g. audit.<date>_<time>.jsonl,
            // next to the live file; the next append starts a fresh audit.jsonl.
            var backupName = Path.Combine(Path.GetDirectoryName(AuditFilePath)!,
                $"audit.{DateTime.Now:yyyyMMdd_HHmmss}.jsonl");
            File.Move(AuditFilePath, backupName);
        }
        catch { }
    }
}
