/*
 * Snapshot metadata linking an original file path to its snapshot copy; every required init
 * property must be set when it is created.
 */
namespace Selrilix.Core.Models;

public class FileVersionInfo
{
    public required string Id { get; init; }
    public required string OriginalPath { get; init; }
    public required string SnapshotPath { get; init; }
    public required DateTime Timestamp { get; init; }
    public required long Size { get; init; }
    public required string Trigger { get; init; }
}
