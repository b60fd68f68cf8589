namespace Valvalix.Patch;

/// <summary>What is installed: the release and, per file, the size and time it had when the launcher last proved it.</summary>
public sealed class InstalledGame
{
    public required string GameDir { get; init; }
    public required Manifest Manifest { get; init; }
    public required IReadOnlyDictionary<string, FileRecord> Files { get; init; }
    public DateTimeOffset Applied { get; init; }
}

/// <summary>An apply in progress: what moves from staging into the game and what is removed, written before anything is touched.</summary>
public sealed class ApplyJournal
{
    public required string GameDir { get; init; }
    public required Manifest Manifest { get; init; }
    public required IReadOnlyList<string> Moves { get; init; }
    public required IReadOnlyList<string> Deletes { get; init; }
}

/// <summary>A file's size and last write time: equal records mean the file wasn't touched since.</summary>
public sealed record FileRecord(long Size, long WriteTicks)
{
    /// <summary>The file as it is now; null when there is no such file.</summary>
    public static FileRecord? Of(string path)
    {
        var fi = new FileInfo(path);
        return fi.Exists ? new FileRecord(fi.Length, fi.LastWriteTimeUtc.Ticks) : null;
    }
}

/// <summary>One file of the target release: where it goes, where it is built, and what the planner found.</summary>
public sealed class FilePlan(ManifestFile file, string full, string staged)
{
    public ManifestFile File { get; } = file;
    public string Full { get; } = full;
    public string Staged { get; } = staged;
    public FileStatus Status { get; set; } = FileStatus.Needed;
    public FileRecord? Record { get; set; }
}

/// <summary>The game the launcher started, so a launcher started again still knows it runs.</summary>
public sealed class GameRunningMarker
{
    public required int Pid { get; init; }
    public required long StartTicks { get; init; }
    public required string Exe { get; init; }
}
