/*
 * Collects every problem in a manifest as readable text; an empty list means the updater may act
 * on it. The top-level fields are checked first, then each file's path, hash, size and chunks,
 * then the totals across files. A missing or empty file list ends the check early.
 */
namespace Valvalix.Patch;

/// <summary>What makes a manifest one the updater may act on. Every problem is listed, not just the first.</summary>
public static class ManifestValidator
{
    public static IReadOnlyList<string> Problems(Manifest m)
    {
        var problems = new List<string>();
        if (m.Schema != Manifest.CurrentSchema) problems.Add($"schema {m.Schema} is not {Manifest.CurrentSchema}");
        if (string.IsNullOrWhiteSpace(m.Version)) problems.Add("the version is empty");
        if (!ReleaseTargets.IsValidChannel(m.Channel)) problems.Add($"channel '{m.Channel}' is not valid");
        if (m.Files is null || m.Files.Count == 0) { problems.Add("the release holds no files"); return problems; }
        if (m.Product == Product.Launcher && m.Files.Count != 1) problems.Add("a launcher build must hold exactly one file");

        // Case-insensitive, so "Data/a.pak" and "data/a.pak" count as the same file listed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in m.Files)
        {
            // A bad path skips that file's other checks and leaves its size out of the total, so
            // an installBytes mismatch is usually reported as well.
            if (!ManifestPaths.IsValid(f.Path)) { problems.Add($"path '{f.Path}' is not a plain relative path"); continue; }
            if (!seen.Add(f.Path)) problems.Add($"{f.Path} is listed twice");
            if (!IsSha256(f.Sha256)) problems.Add($"{f.Path}: the hash is not a SHA-256");
            if (f.Size < 0) problems.Add($"{f.Path}: the size is negative");
            total += f.Size;
            long sum = 0;
            foreach (var c in f.Chunks ?? [])
            {
                sum += c.S;
                if (!IsSha256(c.H)) problems.Add($"{f.Path}: chunk hash '{c.H}' is not a SHA-256");
                if (c.S is <= 0 or > FastCdc.MaxSize) problems.Add($"{f.Path}: chunk {c.H} has size {c.S}");
                // A raw chunk is stored as is, so Z must equal S (S=4096 needs Z=4096). Any other
                // codec must be Brotli, with Z from 1 up to the encoded bound for S.
                if (c.C == ChunkCodec.Raw ? c.Z != c.S : c.C != ChunkCodec.Brotli || c.Z <= 0 || c.Z > ChunkCodec.MaxEncodedLength(c.S))
                    problems.Add($"{f.Path}: chunk {c.H} has stored size {c.Z} for codec '{c.C}'");
            }
            // A file with no chunks passes only when its size is 0.
            if (sum != f.Size) problems.Add($"{f.Path}: the chunks hold {sum} bytes, the file {f.Size}");
        }
        if (total != m.InstallBytes) problems.Add($"installBytes is {m.InstallBytes}, the files hold {total}");
        if (m.Launch is { } launch && !m.Files.Any(f => f.Path == launch.Exe)) problems.Add($"the launch file {launch.Exe} is not in the release");
        return problems;
    }

    /// <summary>
    /// Only lowercase hex passes, so an uppercase hash is reported.
    /// </summary>
    static bool IsSha256(string? h) =>
        h is { Length: 64 } && h.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;
}
