/*
 * Keeps file versions on disk. Before a write, a file's current bytes are copied to a snapshot
 * file and recorded in a JSON index, and restore copies a snapshot back over the original path.
 * One semaphore serializes every public method, so index reads, appends and cleanup never
 * interleave within an instance. The index is always rewritten whole, through a temporary file.
 */
using System.IO;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Versioning;

public class VersioningService : IVersioningService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A count of one makes this a mutex that can be held across awaits; every public method
    /// releases it in finally.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<FileVersionInfo?> SnapshotBeforeWriteAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Normalizing to a full path keeps relative and absolute forms of the same file under one
        // OriginalPath in the index.
        var fullPath = Path.GetFullPath(filePath);

        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            EnsureDirectories();

            // The "N" format gives 32 hex digits with no hyphens, so each snapshot name is that id
            // plus ".dat".
            var id = Guid.NewGuid().ToString("N");
            var snapshotPath = Path.Combine(Constants.VersionsSnapshotFolder, $"{id}.dat");
            long size = 0;

            if (File.Exists(fullPath))
            {
                File.Copy(fullPath, snapshotPath, overwrite: true);
                size = new FileInfo(snapshotPath).Length;
            }
            else
            {
                // A file that does not exist yet still gets an empty snapshot with Size 0, so
                // restoring it later empties the file rather than failing.
                await File.WriteAllTextAsync(snapshotPath, string.Empty, cancellationToken);
            }

            var versionInfo = new FileVersionInfo
            {
                Id = id,
                OriginalPath = fullPath,
                SnapshotPath = snapshotPath,
                Timestamp = DateTime.UtcNow,
                Size = size,
                Trigger = "write"
            };

            // The entry is recorded only after the snapshot file exists, so a failed copy leaves
            // no index entry behind.
            await AppendToIndexAsync(versionInfo, cancellationToken);
            return versionInfo;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<IReadOnlyList<FileVersionInfo>> GetVersionsAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            return await LoadIndexAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task RestoreVersionAsync(string versionId, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var versions = await LoadIndexAsync(cancellationToken);
            var version = versions.FirstOrDefault(v => v.Id == versionId)
                ?? throw new InvalidOperationException($"Version not found: {versionId}");

            // The current content is snapshotted first as a "pre-restore" entry, so the restore
            // itself can be undone; a missing original skips this step.
            if (File.Exists(version.OriginalPath))
            {
                var preRestoreId = Guid.NewGuid().ToString("N");
                var preRestoreSnapshot = Path.Combine(Constants.VersionsSnapshotFolder, $"{preRestoreId}.dat");
                File.Copy(version.OriginalPath, preRestoreSnapshot, overwrite: true);
                await AppendToIndexAsync(new FileVersionInfo
                {
                    Id = preRestoreId,
                    OriginalPath = version.OriginalPath,
                    SnapshotPath = preRestoreSnapshot,
                    Timestamp = DateTime.UtcNow,
                    Size = new FileInfo(preRestoreSnapshot).Length,
                    Trigger = "pre-restore"
                }, cancellationToken);
            }

            // The original's folder may have been deleted since the snapshot; it is recreated so
            // the final copy has a target.
            var dir = Path.GetDirectoryName(version.OriginalPath);
            if (dir is not null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.Copy(version.SnapshotPath, version.OriginalPath, overwrite: true);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // Wipes every snapshot and the index, then recreates the empty folders so later
            // snapshots can be written straight away.
            if (Directory.Exists(Constants.VersionsSnapshotFolder))
                Directory.Delete(Constants.VersionsSnapshotFolder, recursive: true);
            if (File.Exists(Constants.VersionsIndexPath))
                File.Delete(Constants.VersionsIndexPath);
            EnsureDirectories();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private static void EnsureDirectories()
    {
        Directory.CreateDirectory(Constants.VersionsFolder);
        Directory.CreateDirectory(Constants.VersionsSnapshotFolder);
    }

    private static async Task<List<FileVersionInfo>> LoadIndexAsync(CancellationToken cancellationToken)
    {
        // A missing or whitespace-only index, or JSON that deserializes to null, all read as no
        // versions.
        if (!File.Exists(Constants.VersionsIndexPath))
            return new List<FileVersionInfo>();

        var json = await File.ReadAllTextAsync(Constants.VersionsIndexPath, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
            return new List<FileVersionInfo>();

        return JsonSerializer.Deserialize<List<FileVersionInfo>>(json, JsonOptions) ?? new List<FileVersionInfo>();
    }

    private static async Task AppendToIndexAsync(FileVersionInfo versionInfo, CancellationToken cancellationToken)
    {
        var versions = await LoadIndexAsync(cancellationToken);
        versions.Add(versionInfo);
        var json = JsonSerializer.Serialize(versions, JsonOptions);
        // Writing to a temporary file and then moving it over the index means a failure mid-write
        // leaves the previous index intact.
        var tempPath = Constants.VersionsIndexPath + ".tmp";
        await File.WriteAllTextAsync(tempPath, json, cancellationToken);
        File.Move(tempPath, Constants.VersionsIndexPath, overwrite: true);
    }
}
