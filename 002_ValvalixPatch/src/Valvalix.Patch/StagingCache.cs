namespace Valvalix.Patch;

/// <summary>Downloaded chunks, decoded, one file per hash. A read is checked against the hash, so a damaged entry is never used.</summary>
public sealed class StagingCache(string dir)
{
    const string TempSuffix = ".tmp";

    public string Dir { get; } = dir;

    string PathOf(string hash) => Path.Combine(Dir, hash);

    public bool Has(string hash, long size) => FileRecord.Of(PathOf(hash))?.Size == size;

    public bool TryRead(string hash, Span<byte> destination)
    {
        try
        {
            using var fs = new FileStream(PathOf(hash), FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            if (fs.Length != destination.Length || RandomAccess.Read(fs.SafeFileHandle, destination, 0) != destination.Length) return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        return Hex.Sha256(destination) == hash;
    }

    /// <summary>Written to a temporary name and moved into place, so an entry is whole or absent.</summary>
    public void Write(string hash, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Dir);
        var temp = PathOf(hash) + "." + Guid.NewGuid().ToString("N") + TempSuffix;
        using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            fs.Write(bytes);
        FileOps.MoveWithRetry(temp, PathOf(hash));
    }

    public void Delete(string hash) => FileOps.TryDelete(PathOf(hash));

    /// <summary>The hashes held.</summary>
    public IEnumerable<string> All() => Directory.Exists(Dir)
        ? Directory.EnumerateFiles(Dir).Select(Path.GetFileName).Where(n => n is { Length: 64 }).Select(n => n!)
        : [];

    /// <summary>Removes the leftovers of writes that were cut short.</summary>
    public void SweepTemps()
    {
        if (!Directory.Exists(Dir)) return;
        foreach (var temp in Directory.EnumerateFiles(Dir, "*" + TempSuffix)) FileOps.TryDelete(temp);
    }
}
