using System.Linq;

namespace Valvalix.Patch;

/// <summary>Chunk planned for an update. <see cref="ManifestChunk.Z"/> is only the
/// compressed-size ceiling used for the download estimate.</summary>
public sealed class ChunkPlan(ManifestChunk chunk)
{
    public ManifestChunk Chunk { get; } = chunk;
    /// <summary>
    /// Stays Download unless the planner finds the chunk in the cache or in a local file.
    /// </summary>
    public ChunkSource Source { get; set; } = ChunkSource.Download;

    /// <summary>Local file and offset the chunk's data is copied from.</summary>
    public string? LocalPath { get; set; }
    /// <summary>
    /// Only meaningful when Source is Local; otherwise it stays zero.
    /// </summary>
    public long LocalOffset { get; set; }

    /// <summary>Index of the last file that uses the chunk - for lifecycle.</summary>
    public int LastUse { get; set; } = -1;
}

/// <summary>Planned update.</summary>
public sealed class UpdatePlan
{
    public required Manifest Target { get; init; }

    /// <summary>Installation data as known. Null on a fresh installation.</summary>
    public InstalledGame? Installed { get; init; }
    public required string GameDir { get; init; }

    /// <summary>All files of the target, including up-to-date files.</summary>
    public required List<FilePlan> Files { get; init; }

    /// <summary>Chunk plans by hash (non-up-to-date files).</summary>
    public required Dictionary<string, ChunkPlan> Chunks { get; init; }

    /// <summary>Paths of installed files that the target no longer contains.</summary>
    public required List<string> Deletes { get; init; }

    public IEnumerable<FilePlan> Needed => Files.Where(f => f.Status == FileStatus.Needed);
    public IEnumerable<ChunkPlan> Downloads => Chunks.Values.Where(c => c.Source == ChunkSource.Download);
    public long DownloadBytes => Downloads.Sum(c => c.Chunk.Z); // Z = ceiling, not exact
    /// <summary>
    /// Staged files still count as work, so the plan is empty only when every file is Current and
    /// nothing is deleted.
    /// </summary>
    public bool NothingToDo => Files.All(f => f.Status == FileStatus.Current) && Deletes.Count == 0;

    /// <summary>Staging bytes required by the plan (<see cref="UpdatePlanner.Margin"/> included).</summary>
    public long StagingBytesNeeded { get; set; }

    /// <summary>Game directory bytes required by the plan (<see cref="UpdatePlanner.Margin"/> included).</summary>
    public long GameBytesNeeded { get; set; }

    /// <summary>Number of bytes hashed during planning (<see cref="UpdateStats"/>).</summary>
    public long ScannedBytes { get; set; }
}

/// <summary>Stats summary of the update execution.</summary>
public sealed record UpdateStats(
    string Version,
    int FilesTotal,
    int FilesCurrent,
    int FilesWritten,
    int FilesDeleted,
    int ChunksDownloaded,
    int ChunksFromCache,
    int ChunksLocal,
    long BytesDownloaded,
    long BytesScanned,
    double Seconds);
