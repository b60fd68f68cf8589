using System.Linq;
using System.Threading;

namespace Valvalix.Patch;

/// <summary>Builds the plan for the transition to a target manifest.</summary>
public static class UpdatePlanner
{
    /// <summary>Extra reserve of free disk space.</summary>
    public const long Margin = 64L << 20; // 64 MiB

    /// <summary>Limit for how many local copies of the same chunk
    /// are kept as candidates.</summary>
    private const int MaxCandidates = 4;

    /// <summary>Plan the transition to the given target.</summary>
    /// <param name="scan"><c>true</c> = verify mode, files and chunks are hashed;
    /// <c>false</c> = quick mode, a file of the right size is trusted.</param>
    public static UpdatePlan Build(
        Manifest target, InstalledGame? installed, string gameDir, string stagingFilesDir,
        StagingCache cache, bool scan, bool repair,
        ProgressMeter? meter = null, CancellationToken ct = default)
    {
        // ToDictionary throws if the installed manifest lists a path twice.
        var oldFiles = installed?.Manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal)
            ?? new Dictionary<string, ManifestFile>(StringComparer.Ordinal);
        var files = new List<FilePlan>(target.Files.Count);
        foreach (var f in target.Files)
            files.Add(new FilePlan(f, ManifestPaths.Resolve(gameDir, f.Path), ManifestPaths.Resolve(stagingFilesDir, f.Path)));
        long scanned = 0;
        void Scanned(long n) { scanned += n; meter?.Add(n); }

        // Covers only game-file hashes; staged files, cache entries and local chunks are added to
        // Total as they are actually read.
        if (meter != null)
            meter.Total = files.Where(p => scan && WillHash(p, installed, oldFiles, repair)).Sum(p => p.File.Size);

        foreach (var p in files)
        {
            ct.ThrowIfCancellationRequested();
            meter?.SetFile(p.File.Path);
            // Trust the entry if the file is unchanged since it was recorded
            // and the old manifest declared the same hash.
            var had = installed?.Files.GetValueOrDefault(p.File.Path);
            var now = FileRecord.Of(p.Full);
            bool fresh = had != null && now != null && had == now && oldFiles.ContainsKey(p.File.Path);
            if (!repair && fresh && oldFiles[p.File.Path].Sha256 == p.File.Sha256)
            {
                p.Status = FileStatus.Current;
                p.Record = now;
            }
            else if (now is not null && now.Size == p.File.Size && (repair || !fresh))
            {
                if (!scan)
                {
                    p.Status = FileStatus.Current;
                    p.Record = now;
                }
                else if (LocalFiles.HashFile(p.Full, Scanned, ct) == p.File.Sha256)
                {
                    p.Status = FileStatus.Current;
                    p.Record = FileRecord.Of(p.Full); // re-read after hashing
                }
                else p.Status = FileStatus.Needed;
            }
            else p.Status = FileStatus.Needed;

            if (p.Status == FileStatus.Needed)
            {
                var s = new FileInfo(p.Staged);
                // A staged file of the target size is reused; in verify mode it must also hash
                // correctly, otherwise it is deleted so it gets rebuilt.
                if (s.Exists && s.Length == p.File.Size)
                {
                    if (!scan)
                    {
                        p.Status = FileStatus.Staged;
                    }
                    else
                    {
                        if (meter != null) meter.Total += p.File.Size;
                        if (LocalFiles.HashFile(p.Staged, Scanned, ct) == p.File.Sha256)
                        {
                            p.Status = FileStatus.Staged;
                        }
                        else
                        {
                            FileOps.TryDelete(p.Staged);
                        }
                    }
                }
            }
            meter?.FileDone();
        }

        var chunks = new Dictionary<string, ChunkPlan>(StringComparer.Ordinal);
        for (int fi = 0; fi < files.Count; fi++)
            if (files[fi].Status == FileStatus.Needed)
                foreach (var c in files[fi].File.Chunks)
                {
                    // The loop runs in file order, so LastUse ends at the last Needed file that
                    // uses the chunk.
                    if (!chunks.TryGetValue(c.H, out var cp)) chunks[c.H] = cp = new ChunkPlan(c);
                    cp.LastUse = fi;
                }

        // In verify mode, drop cache entries the plan no longer needs
        // and stale temp files.
        if (scan)
        {
            // ToList snapshots the entries so deleting does not change the sequence being
            // enumerated.
            foreach (var leftover in cache.All().ToList())
            {
                if (!chunks.ContainsKey(leftover)) cache.Delete(leftover);
            }

            cache.SweepTemps();
        }

        // Candidate list by hash - installed + target files.
        var local = LocalCandidates(target, installed, files, gameDir, scan);
        // Quick mode never reads chunk data, so it needs no buffer; verify reads need room for a
        // chunk of up to FastCdc.MaxSize.
        var buf = scan ? new byte[FastCdc.MaxSize] : Array.Empty<byte>();

        // Reader for checking chunks in local files.
        using var localSnapshot = new LocalFiles();

        foreach (var (h, cp) in chunks)
        {
            ct.ThrowIfCancellationRequested();
            var c = cp.Chunk;
            if (cache.Has(h, c.S))
            {
                if (!scan) { cp.Source = ChunkSource.Cache; continue; }
                if (meter != null) meter.Total += c.S;
                Scanned(c.S);
                // A cache entry that fails to read falls through to the local candidates, then to
                // download.
                if (cache.TryRead(h, buf.AsSpan(0, c.S))) { cp.Source = ChunkSource.Cache; continue; }
            }
            // Without a local candidate the chunk keeps its default source, Download.
            if (!local.TryGetValue(h, out var cands)) continue;
            foreach (var (p, off) in cands)
            {
                if (!scan)
                {
                    cp.Source = ChunkSource.Local; cp.LocalPath = p; cp.LocalOffset = off; break;
                }
                if (meter != null) meter.Total += c.S;
                Scanned(c.S);
                if (localSnapshot.TryReadChunk(p, off, h, buf.AsSpan(0, c.S)))
                {
                    cp.Source = ChunkSource.Local; cp.LocalPath = p; cp.LocalOffset = off; break;
                }
            }
        }

        // Installed files that the target no longer contains.
        var keep = new HashSet<string>(target.Files.Select(f => f.Path),
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var deletes = installed == null ? new List<string>() :
            installed.Manifest.Files.Select(f => f.Path).Where(p => !keep.Contains(p)).ToList();

        var pl = new UpdatePlan
        {
            Target = target, Installed = installed, GameDir = gameDir,
            Files = files, Chunks = chunks, Deletes = deletes,
            ScannedBytes = scanned
        };
        ComputeSpace(pl);
        return pl;
    }

    /// <summary>Whether <see cref="Build"/> will hash the game file; used for
    /// the progress estimate.</summary>
    private static bool WillHash(FilePlan p, InstalledGame? installed, Dictionary<string, ManifestFile> oldFiles, bool repair)
    {
        // Must mirror the branch conditions in Build, or the progress total drifts from the bytes
        // actually hashed.
        var now = FileRecord.Of(p.Full);
        if (now is null || now.Size != p.File.Size) return false;
        if (repair) return true;
        var had = installed?.Files.GetValueOrDefault(p.File.Path);
        return had is null || had != now || !oldFiles.ContainsKey(p.File.Path);
    }

    private static Dictionary<string, List<(string Path, long Offset)>> LocalCandidates(
        Manifest target, InstalledGame? installed, List<FilePlan> files, string gameDir, bool scan)
    {
        var map = new Dictionary<string, List<(string Path, long Offset)>>(StringComparer.Ordinal);
        void Add(string full, ManifestFile f)
        {
            foreach (var (c, off) in f.ChunksWithOffsets())
            {
                if (!map.TryGetValue(c.H, out var l)) map[c.H] = l = [];
                // At most MaxCandidates positions are kept per hash, and duplicate path and offset
                // pairs are skipped.
                if (l.Count < MaxCandidates && !l.Contains((full, off))) l.Add((full, off));
            }
        }
        if (installed != null)
            foreach (var f in installed.Manifest.Files)
            {
                string full;
                try { full = ManifestPaths.Resolve(gameDir, f.Path); }
                catch (ManifestRejectedException) { continue; } // rejected path
                var st = installed.Files.GetValueOrDefault(f.Path);
                // Verify mode takes any existing file (chunks are hash-checked on read);
                // quick mode only files whose record is unchanged.
                if (scan ? File.Exists(full) : st is not null && st == FileRecord.Of(full))
                {
                    Add(full, f);
                }
            }
        // Target files become candidates only in verify mode, where each read is hash-checked.
        if (scan)
            foreach (var p in files)
                if (File.Exists(p.Full)) Add(p.Full, p.File);
        return map;
    }

    private static void ComputeSpace(UpdatePlan plan)
    {
        // Pass 1 running peak: chunks appear at start, disappear at last use.
        long live = plan.Downloads.Sum(c => c.Chunk.S), peak = live;
        // Local chunks are read from game files, so they never occupy staging space.
        var stream = plan.Chunks.Values.Where(c => c.Source != ChunkSource.Local)
            .ToLookup(c => c.LastUse);
        for (int fi = 0; fi < plan.Files.Count; fi++)
        {
            var f = plan.Files[fi];
            if (f.Status != FileStatus.Needed) continue;
            // Example: 100 MiB of downloads, then a 50 MiB file whose last-used chunks total 30
            // MiB, gives a peak of 150 MiB and 120 MiB live afterwards.
            live += f.File.Size;
            peak = Math.Max(peak, live);
            foreach (var c in stream[fi]) live -= c.Chunk.S;
        }
        // Margin is added only when there is work; an empty plan needs no space.
        plan.StagingBytesNeeded = plan.NothingToDo ? 0 : peak + Margin;

        // Pass 2: the game directory grows by the size difference of every
        // file that is not current.
        long gameLive = 0, gamePeak = 0;
        foreach (var f in plan.Files.Where(f => f.Status != FileStatus.Current))
        {
            // Growth is the target size minus the current on-disk size, floored at zero: a 10 MiB
            // file replacing 4 MiB adds 6 MiB, and a shrinking file adds nothing.
            gameLive += Math.Max(0, f.File.Size - (FileRecord.Of(f.Full)?.Size ?? 0));
            gamePeak = Math.Max(gamePeak, gameLive);
        }
        plan.GameBytesNeeded = plan.NothingToDo ? 0 : gamePeak + Margin;
    }
}
