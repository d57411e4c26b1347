using Selrilix.Services.Versioning;

namespace Selrilix.Tests.Versioning;

/// <summary>
/// Runs serially with the other tests in the AppData collection.
/// </summary>
[Collection("AppData")]
public class VersioningTests
{
    [Fact]
    public async Task Snapshot_IsRestored_AndTheRestoreCanBeUndone()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
        await File.WriteAllTextAsync(file, "first");
        var versioning = new VersioningService();

        var version = await versioning.SnapshotBeforeWriteAsync(file);
        await File.WriteAllTextAsync(file, "second");
        await versioning.RestoreVersionAsync(version!.Id);

        Assert.Equal("first", await File.ReadAllTextAsync(file));
        // Filtered by path because the store can hold versions of other files.
        var versions = (await versioning.GetVersionsAsync()).Where(v => v.OriginalPath == file).ToList();
        // Restoring first snapshots the current content as "pre-restore", so restoring that entry
        // brings back "second".
        Assert.Equal(["write", "pre-restore"], versions.Select(v => v.Trigger));
        await versioning.RestoreVersionAsync(versions[1].Id);
        Assert.Equal("second", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task SnapshotOfMissingFile_RestoresAnEmptyFile_AndUnknownIdThrows()
    {
        // Neither the file nor its sub folder exists yet.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "new.txt");
        var versioning = new VersioningService();

        var version = await versioning.SnapshotBeforeWriteAsync(file);
        Assert.Equal(0, version!.Size);
        await versioning.RestoreVersionAsync(version.Id);

        // Restoring the empty snapshot creates the folder and an empty file.
        Assert.Equal(string.Empty, await File.ReadAllTextAsync(file));
        await Assert.ThrowsAsync<InvalidOperationException>(() => versioning.RestoreVersionAsync("no-such-id"));
    }
}
