using System.Security.Cryptography;
using System.Text.Json;

namespace Valvalix.Patch;

/// <summary>
/// The updater's engine: fetch the chunks the new release needs, assemble each changed file from what's already here, and put the finished
/// bytes into the game. Files that left the release are removed.
/// </summary>
/// <param name="layout">Where the installed state, the staging area, and the chunk cache live.</param>
/// <param name="client">The endpoint and the throttle every request shares.</param>
/// <param name="log">Writes the updater's log.</param>
/// <param name="parallelism">How many downloads run at once.</param>
/// <param name="hook">
/// Called at named points so a crash-kill test can stop the process at each one. `chunk-downloaded:HASH`, `moved:PATH`,
/// `apply-journal-written`, `installed-written`. Null in normal runs, and calling it is the whole cost.
/// </param>
internal sealed class Updater
{
    private readonly InstallLayout layout;
    private readonly ReleaseClient client;
    private readonly EngineLog log;
    private readonly int parallelism;
    private readonly Action<string>? hook;
    private int chunksDownloaded;
    private long bytesDownloaded;

    public Updater(InstallLayout layout, ReleaseClient client, EngineLog log, int parallelism, Action<string>? hook)
    {
        this.layout = layout;
        this.client = client;
        this.log = log;
        this.parallelism = parallelism;
        this.hook = hook;
        // Kept inside the staging area, so clearing StagingDir at the end of Finish also clears
        // the cache.
        Cache = new StagingCache(Path.Combine(layout.StagingDir, "chunks"));
    }

    /// <summary>The downloaded chunks.</summary>
    public StagingCache Cache { get; }

    /// <summary>The built files's directory inside the staging area, named as the release names them.</summary>
    public string StagingFilesDir => Path.Combine(layout.StagingDir, "files");

    /// <summary>The plan carried out so far, journaled so a crash during the copy into the game can be finished.</summary>
    public string JournalFile => Path.Combine(layout.StagingDir, "apply.json");

    /// <summary>Chunks this updater downloaded itself, rather than taking locally or from the cache.</summary>
    public int ChunksDownloaded => chunksDownloaded;

    /// <summary>Bytes this updater downloaded itself.</summary>
    public long BytesDownloaded => Interlocked.Read(ref bytesDownloaded);

    /// <summary>
    /// Fetch every chunk the plan lists for download. Several run at once, each chunk its own request, and each one is written to the cache
    /// as it arrives. A chunk that won't arrive ends the update.
    /// </summary>
    public async Task DownloadAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Scheduled in the order the files will be built, so when the connection is the limit the ones that unblock assembly arrive first.
        // The order the runs start in isn't assembly order, so this is a constraint on the queue, not on the result.
        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var f in plan.Needed)
        {
            foreach (var c in f.File.Chunks)
            {
                // TryAdd keeps a shared chunk's first position. For file A = x,y and file B = y,z,
                // the order is x 0, y 1, z 2.
                order.TryAdd(c.H, order.Count);
            }
        }

        var todo = plan.Downloads.ToList();
        // Every download must be a chunk of some needed file, or this lookup throws.
        todo.Sort((a, b) => order[a.Chunk.H].CompareTo(order[b.Chunk.H]));

        // Created before the empty check, so a plan with nothing to fetch still has a meter for
        // this phase.
        await using var meter = new ProgressMeter(progress, UpdatePhase.Downloading, todo.Sum(c => (long)c.Chunk.Z), plan.Needed.Count(), true);
        if (todo.Count == 0)
        {
            return;
        }

        log.Info($"downloading {todo.Count} chunks ({todo.Sum(c => (long)c.Chunk.Z):N0} bytes) with {parallelism} at a time" +
                 (client.Limiter.BytesPerSecond > 0 ? $", limited to {client.Limiter.BytesPerSecond / 1024} KB/s" : ""));

        var next = -1;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Never more workers than chunks. CancellationToken.None lets every worker start, so its
        // catch can always cancel the rest.
        var workers = Enumerable.Range(0, Math.Min(parallelism, todo.Count)).Select(_ => Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The counter starts at -1, so the first claim is index 0. Each index goes to
                    // exactly one worker.
                    var i = Interlocked.Increment(ref next);
                    if (i >= todo.Count)
                    {
                        return;
                    }

                    stop.Token.ThrowIfCancellationRequested();

                    var chunk = todo[i].Chunk;
                    // meter.Add is the progress callback, so bytes count as they arrive rather
                    // than per finished chunk.
                    var bytes = await client.DownloadChunkAsync(chunk, meter.Add, stop.Token).ConfigureAwait(false);
                    Cache.Write(chunk.H, bytes);
                    Interlocked.Increment(ref chunksDownloaded);
                    Interlocked.Add(ref bytesDownloaded, chunk.Z);
                    hook?.Invoke("chunk-downloaded:" + chunk.H);
                }
            }
            catch
            {
                // One chunk that can't be got ends the whole, without waiting on the others to come in first.
                stop.Cancel();
                throw;
            }
        }, CancellationToken.None)).ToList();

        try
        {
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        catch
        {
            // A cancellation the caller asked for is reported as cancellation, not as whichever
            // worker happened to fail first.
            ct.ThrowIfCancellationRequested();

            // Once one worker fails, the others stop with OperationCanceledException from the
            // shared token. The first other fault is the real cause, and it is rethrown with its
            // original stack.
            if (workers.Where(w => w.IsFaulted).SelectMany(w => w.Exception!.InnerExceptions).FirstOrDefault(e => e is not OperationCanceledException) is { } cause)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cause).Throw();
            }

            // Reached only when every fault was a cancellation.
            throw;
        }
    }

    /// <summary>
    /// Build each changed file's new bytes in the staging area, named as the release names it, so a crash before anything is committed leaves
    /// the game exactly as it was.
    /// </summary>
    public async Task AssembleAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The index into plan.Files is kept because LastUse refers to that position, not to the
        // position among the files being built.
        var build = plan.Files.Select((f, i) => (File: f, Index: i)).Where(t => t.File.Status == FileStatus.Needed).ToList();
        await using var meter = new ProgressMeter(progress, UpdatePhase.Verifying, build.Sum(t => t.File.File.Size), build.Count, true);

        // A chunk that doesn't come from the local files is dropped from the cache once the last file that uses it is built.
        var evict = plan.Chunks.Values.Where(c => c.Source != ChunkSource.Local).ToLookup(c => c.LastUse);

        // One buffer is reused for every chunk. A chunk's S can't exceed FastCdc.MaxSize.
        var buffer = new byte[FastCdc.MaxSize];
        using var local = new LocalFiles();

        foreach (var (f, index) in build)
        {
            ct.ThrowIfCancellationRequested();
            meter.SetFile(f.File.Path);

            Directory.CreateDirectory(Path.GetDirectoryName(f.Staged)!);
            var part = f.Staged + ".part";

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                if (f.File.Size > 0)
                {
                    fs.SetLength(f.File.Size);
                }

                foreach (var chunk in f.File.Chunks)
                {
                    ct.ThrowIfCancellationRequested();

                    var source = plan.Chunks[chunk.H];
                    // This slice is overwritten by the next chunk, so it must be hashed and
                    // written before the loop moves on.
                    var bytes = buffer.AsMemory(0, chunk.S);
                    var ok = source.Source == ChunkSource.Local
                        ? local.TryReadChunk(source.LocalPath!, source.LocalOffset, chunk.H, bytes.Span)
                        : Cache.TryRead(chunk.H, bytes.Span);

                    if (!ok)
                    {
                        // A source changed between the plan and here (the disk was unplugged, the cache entry is damaged): the chunk is
                        // downloaded instead.
                        log.Warn($"{f.File.Path}: chunk {chunk.H} ({source.Source}) failed its check while building the file; downloading it");
                        (await client.DownloadChunkAsync(chunk, null, ct).ConfigureAwait(false)).CopyTo(bytes);
                        Interlocked.Increment(ref chunksDownloaded);
                        Interlocked.Add(ref bytesDownloaded, chunk.Z);
                    }

                    hash.AppendData(bytes.Span);
                    await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
                    meter.Add(chunk.S);
                }

                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            // The comparison is on lowercase hex, so the release's Sha256 must be lowercase to
            // match.
            if (Convert.ToHexStringLower(hash.GetHashAndReset()) != f.File.Sha256)
            {
                // Only the .part file is removed, so neither the game nor an earlier staged file
                // is touched.
                FileOps.TryDelete(part);
                throw new UpdateException($"The release's file {f.File.Path} does not match its own checksum, so the update was stopped. Nothing was changed.");
            }

            FileOps.SetMode(part, f.File.Exec);
            // Staged names only ever hold complete, checked bytes. A crash mid-build leaves just a
            // .part, which FileMode.Create truncates on the next run.
            FileOps.MoveWithRetry(part, f.Staged);
            meter.FileDone(f.File.Path);

            // Eviction happens only after the file is staged, so a crash before this keeps the
            // chunk for the rerun.
            foreach (var c in evict[index])
            {
                Cache.Delete(c.Chunk.H);
            }
        }
    }

    /// <summary>
    /// Put every built file in place, remove the files that left the release, then write the installed state.
    ///
    /// The plan and the release go down in journal form before anything in the game is touched, so an application cut short can be
    /// finished by <see cref="Finish"/> on the next run. Safe to run again at any point.
    /// </summary>
    public void Apply(UpdatePlan plan, IProgress<UpdateProgress>? progress)
    {
        var journal = new ApplyJournal
        {
            GameDir = plan.GameDir,
            Manifest = plan.Target,
            Moves = plan.Files.Where(f => f.Status != FileStatus.Current).Select(f => f.File.Path).ToList(),
            Deletes = plan.Deletes,
        };

        // Written before any change to the game, so a crash after this point is finished by Finish
        // on the next run.
        StateFiles.SaveJournal(JournalFile, journal);
        hook?.Invoke("apply-journal-written");
        Finish(layout, journal, log, progress, hook);
    }

    /// <summary>
    /// Carry out the leftover of an application: the files that left the release are removed, the files still in staging move into place,
    /// execute bits are set as the release declares them, and the state is written. Every step checks what's there first, so this is safe to
    /// run again when the last time round was cut short.
    /// </summary>
    public static InstalledGame Finish(InstallLayout layout, ApplyJournal journal, EngineLog log, IProgress<UpdateProgress>? progress = null, Action<string>? hook = null)
    {
        // Built here rather than from StagingFilesDir because Finish runs without an Updater.
        var source = Path.Combine(layout.StagingDir, "files");
        var gameDir = journal.GameDir;

        var byPath = journal.Manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var meter = new ProgressMeter(progress, UpdatePhase.Applying, journal.Moves.Sum(p => byPath.TryGetValue(p, out var f) ? f.Size : 0L), journal.Moves.Count, false);

        Directory.CreateDirectory(gameDir);

        // Deletes go first, so a removed file whose name becomes a folder for a new file is out of
        // the way before the moves create that folder.
        var deleted = 0;
        foreach (var path in journal.Deletes)
        {
            var full = ManifestPaths.Resolve(gameDir, path);
            // Already gone on a rerun; the empty-parent cleanup still runs.
            if (File.Exists(full))
            {
                DeleteWithRetry(full);
                deleted++;
            }

            FileOps.RemoveEmptyParents(Path.GetDirectoryName(full), gameDir);
        }

        var movedCount = 0;
        var empties = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in journal.Moves)
        {
            var from = ManifestPaths.Resolve(source, path);
            var to = ManifestPaths.Resolve(gameDir, path);

            // A file no longer in staging was moved on an earlier run that was cut short; it's checked against the release below.
            if (File.Exists(from))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // A folder at the file's path would make the move fail.
                if (Directory.Exists(to))
                {
                    // An empty folder in the way is removed; one with contents is left for the player to move.
                    if (Directory.EnumerateFileSystemEntries(to).Any())
                    {
                        throw new UpdateException($"A folder named {path} is in the way of a game file; move it out of the game folder and try again.");
                    }

                    Directory.Delete(to);
                }

                FileOps.SetMode(from, byPath[path].Exec);
                FileOps.MoveWithRetry(from, to);
                movedCount++;
                hook?.Invoke("moved:" + path);
            }
            else
            {
                // Recorded so the file now in the game gets a full size and hash check below,
                // instead of being trusted as just moved.
                empties.Add(path);
            }

            // Counted whether moved now or earlier, so progress reaches its total on a rerun.
            meter.Add(byPath[path].Size);
            meter.FileDone(path);
            meter.Report();
        }

        // A copy dropping the execute bit loses a file's setting without changing its bytes. The release's setting is put back on every file
        // it declares one for, every run, and a file it doesn't declare one for is left as is.
        foreach (var f in journal.Manifest.Files.Where(f => f.Exec))
        {
            FileOps.EnsureExec(ManifestPaths.Resolve(gameDir, f.Path));
        }

        var files = new Dictionary<string, FileRecord>(StringComparer.Ordinal);
        foreach (var f in journal.Manifest.Files)
        {
            var full = ManifestPaths.Resolve(gameDir, f.Path);
            var rec = FileRecord.Of(full);
            // A file left out of the record is treated as not installed, which is what makes the
            // next update fetch it.
            if (rec is null)
            {
                log.Warn($"apply: {f.Path} is missing after the apply; the next update fetches it");
                continue;
            }

            if (empties.Contains(f.Path) && (rec.Size != f.Size || LocalFiles.HashFile(full) != f.Sha256))
            {
                log.Warn($"apply: {f.Path} isn't the release's after the apply; the next update fetches it");
                continue;
            }

            files[f.Path] = rec;
        }

        var installed = new InstalledGame
        {
            GameDir = gameDir,
            Manifest = journal.Manifest,
            Files = files,
            Applied = DateTimeOffset.UtcNow,
        };

        // The state is written before the journal is removed. A crash between the two reruns
        // Finish, which finds nothing in staging and checks every moved file by hash.
        StateFiles.SaveInstalled(layout.InstalledGameFile, installed);
        hook?.Invoke("installed-written");
        // The same file as JournalFile.
        FileOps.TryDelete(Path.Combine(layout.StagingDir, "apply.json"));

        // A staging area that can't be cleared is only logged.
        if (!FileOps.TryDeleteDirectory(layout.StagingDir))
        {
            log.Warn("apply: could not remove " + layout.StagingDir);
        }

        log.Info($"applied {journal.Manifest.Version}: {movedCount} files put in place, {deleted} removed, {files.Count} recorded in {gameDir}");
        meter.Report();
        return installed;
    }

    /// <summary>
    /// Removing a file that left the release can be stuck behind a program that has it open at that moment. On Windows a sharing problem is
    /// retried until the same deadline as copying files in.
    /// </summary>
    private static void DeleteWithRetry(string full)
    {
        var deadline = DateTime.UtcNow + FileOps.SharingRetryFor;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Delete(full);
                return;
            }
            catch (Exception ex) when (OperatingSystem.IsWindows() && FileOps.IsSharingProblem(ex) && DateTime.UtcNow < deadline)
            {
                // Waits 50, 100, … ms, capped at 500 from the tenth attempt on. Past the deadline,
                // the filter lets the exception through.
                Thread.Sleep(Math.Min(50 * (attempt + 1), 500));
            }
        }
    }
}
