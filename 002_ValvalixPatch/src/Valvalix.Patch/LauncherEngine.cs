using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using static Valvalix.Patch.ManifestValidator;

namespace Valvalix.Patch;

/// <summary>The launcher's brain: update the game, keep the launcher itself current, manage the install, launch the game.</summary>
public sealed class LauncherEngine : ILauncherEngine, IDisposable
{
    readonly EngineOptions options;
    /// <summary>
    /// Created lazily under clientGate. Dispose nulls it.
    /// </summary>
    ReleaseClient? client;
    readonly object clientGate = new();
    // Serializes everything that moves files (updates, launcher updates, folder moves, uninstall) within this launcher.
    readonly SemaphoreSlim work = new(1, 1);
    // The last check's answer, so the disk figures can be measured again without asking the servers.
    volatile CheckedRelease? checkedRelease;

    public LauncherEngine(EngineOptions? options = null)
    {
        this.options = options ?? new EngineOptions();
        Platform = this.options.Platform ?? Platforms.Current;
        Layout = this.options.Layout ?? InstallLayout.ForCurrentOs();
        Logger = this.options.Log ?? EngineLog.For(Layout.LogsDir, "launcher");
        Settings = StateFiles.LoadSettings(Layout.SettingsFile, Logger);
        // An injected layout gets blank desktop paths rather than the current user's, so only the
        // real layout touches the user's shortcuts.
        Desktop = this.options.Desktop ?? (this.options.Layout is null
            ? DesktopPaths.ForCurrentUser(Platform) : new DesktopPaths());
        LauncherVersion = this.options.LauncherVersion ?? LauncherBoot.Version;
        Disk = this.options.Disk ?? SystemDiskSpace.Instance;
    }

    public Platform Platform { get; }
    public string LauncherVersion { get; }
    public InstallLayout Layout { get; }
    public EngineLog Logger { get; }
    public void Log(string message, Exception? ex = null)
    {
        // The "ui: " prefix marks lines that came from the window.
        if (ex is null) Logger.Info("ui: " + message);
        else Logger.Error("ui: " + message, ex);
    }
    public ServerEndpoint DefaultServer => ReleaseConfig.DefaultServer;
    public DesktopPaths Desktop { get; }
    public IDiskSpace Disk { get; }
    public LauncherSettings Settings { get; }
    public UpdateStats? LastUpdate { get; private set; }

    /// <summary>The game folder: the option, else the setting, else the layout's default folder.</summary>
    public string GameDir => (options.GameDir ?? Settings.GameDir) is { } dir ? Path.GetFullPath(dir) : Layout.DefaultGameDir;
    /// <summary>
    /// The option wins over the setting. A channel that fails validation, from either source, falls
    /// back to "live".
    /// </summary>
    public string Channel => ReleaseTargets.IsValidChannel(options.Channel ?? Settings.Channel) ? (options.Channel ?? Settings.Channel)! : "live";

    /// <summary>The path the launcher replaces to update itself — only when this process IS the installed copy. A launcher running from anywhere else never self-updates (it would replace something that isn't its own executable).</summary>
    public string? SelfUpdateExe
    {
        get
        {
            // An explicit LauncherExe option is returned as is, without the same-path check.
            var exe = options.LauncherExe;
            if (exe is null)
            {
                var own = Environment.ProcessPath;
                if (own is null || !InstallLayout.SamePath(own, Layout.LauncherExe)) return null;
                exe = own;
            }
            return exe;
        }
    }

    string StagingFilesDir => Path.Combine(Layout.StagingDir, "files");
    /// <summary>
    /// While this journal exists, an apply is unfinished: IsLaunchable and Launch both refuse.
    /// </summary>
    string JournalFile => Path.Combine(Layout.StagingDir, "apply.json");

    Func<ProcessStartInfo, Process?> Start => options.StartProcess ?? Process.Start;

    /// <summary>The release client, created on first use: its connection pool and download limiter are shared by every retry and every download we make.</summary>
    public ReleaseClient Client
    {
        get
        {
            // The limiter reads the setting on every call, so a changed limit applies without a
            // new client. For example, 500 KBps gives 512,000 bytes per second. Retries wait 500
            // ms unless the options say otherwise.
            lock (clientGate) return client ??= new ReleaseClient(
                options.BaseUrls ?? ReleaseConfig.ResolveBaseUrls(),
                options.TrustedKeys ?? ReleaseConfig.EngineTrustedKeys(),
                new RateLimiter(() => (options.DownloadLimitKBps ?? Settings.DownloadLimitKBps) * 1024L),
                Logger,
                options.HttpHandler)
            { RetryDelay = options.RetryDelay ?? TimeSpan.FromMilliseconds(500) };
        }
    }

    public void SaveSettings()
    {
        // A failed save is logged and rethrown as UpdateException, so the window gets a sentence
        // it can show.
        try { StateFiles.SaveSettings(Layout.SettingsFile, Settings); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Error("saving settings failed", e);
            throw new UpdateException("The launcher's settings couldn't be saved.", e);
        }
    }

    // -- check ---------------------------------------------------------------

    public Task<CheckResult> CheckAsync(CancellationToken ct = default) => Task.Run(() => CheckCoreAsync(ct));

    /// <summary>
    /// Run through Task.Run, so the recovery and disk reads below stay off the caller's thread.
    /// </summary>
    async Task<CheckResult> CheckCoreAsync(CancellationToken ct)
    {
        // Finish an interrupted update first, so the install is judged as it will be.
        RecoverIfIdle();
        // The install is read after recovery, so a finished journal counts.
        var installed = LoadInstalled();
        var launchable = installed is not null && IsLaunchable(installed);
        var installedVersion = launchable ? installed!.Manifest.Version : null;
        var installedInfo = launchable ? installed!.Manifest.ToReleaseInfo() : null;
        // Free space is measured before the fetch, so even an offline result carries it.
        var free = SafeFree(GameDir);

        // A fresh check clears any earlier one's answer.
        checkedRelease = null;

        Manifest latest;
        bool newLauncher;
        try
        {
            latest = await Client.FetchManifestAsync(Product.Game, Platform, Channel, ct).ConfigureAwait(false);
        }
        catch (ReleaseUnreachableException e)
        {
            Logger.Warn($"check: offline: {e.Message}", e.InnerException);
            // Offline: nothing to download or require, and no launcher update is reported.
            return new CheckResult(GameState.Offline, null, installedInfo, installedVersion, 0, 0, free, false, e.Message);
        }
        catch (ManifestRejectedException e)
        {
            // A server that answers with a bad release is a broken CDN; the installed game, if any, is untouched and still playable.
            Logger.Error($"check: the release was rejected ({e.Reason}): {e.Message}", e);
            // A rejected release still asks about the launcher, since a schema rejection says a
            // newer launcher is needed.
            return new CheckResult(GameState.Broken, null, installedInfo, installedVersion, 0, 0, free,
                await LauncherUpdateAvailableAsync(ct).ConfigureAwait(false), RejectSentence(e));
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            Logger.Error("check: no usable release server address", e);
            return new CheckResult(GameState.Broken, null, installedInfo, installedVersion, 0, 0, free, false,
                "The launcher's release server address is not valid.");
        }
        // checkedRelease is set only after a successful fetch. A failed check leaves it null, so
        // RecheckSpaceAsync runs a full check.
        newLauncher = await LauncherUpdateAvailableAsync(ct).ConfigureAwait(false);
        checkedRelease = new CheckedRelease(latest, Channel, newLauncher);

        return Against(latest, newLauncher, installed, launchable, log: true, ct);
    }

    /// <summary>
    /// The same answer as the last <see cref="CheckAsync"/>, with the disk figures re-measured against the drives as they
    /// are now: no server traffic, nothing downloaded. The window calls this when its download screen comes back onto
    /// the screen (after a game closes), where a figure measured minutes ago can say space is short when it is free.
    /// Without an earlier check for the current channel this runs a full check instead.
    /// </summary>
    public Task<CheckResult> RecheckSpaceAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var checkedNow = checkedRelease;
        // If the channel changed since the last check, the cached answer is for the wrong channel,
        // so a full check runs.
        if (checkedNow is null || checkedNow.Channel != Channel) return CheckCoreAsync(ct);

        var installed = LoadInstalled();
        // The cached release and launcher flag are reused. The install record and disk figures are
        // read fresh.
        return Task.FromResult(Against(checkedNow.Latest, checkedNow.LauncherUpdate, installed, installed is not null && IsLaunchable(installed), log: false, ct));
    });

    /// <summary>The plan for taking the current build to <paramref name="latest"/>, measured against the drives right now. Never downloads; costs far less than <see cref="CheckCoreAsync"/>.</summary>
    CheckResult Against(Manifest latest, bool launcherUpdate, InstalledGame? installed, bool launchable, bool log, CancellationToken ct)
    {
        var installedVersion = launchable ? installed!.Manifest.Version : null;
        var installedInfo = launchable ? installed!.Manifest.ToReleaseInfo() : null;
        var free = SafeFree(GameDir);

        // The channel says where the files are; the version says whether they are older than what is installed.
        if (launchable && IsOlder(latest, installed!))
        {
            // The older-release warning is logged only when log is true. RecheckSpaceAsync passes
            // false, so only a full check logs it.
            if (log) Logger.Warn($"check: the servers offer {latest.Version}, older than the installed {installedVersion}: refusing an older release", null);
            // The installed build is reported as the latest, so the window shows what is installed
            // rather than the older offer.
            return new CheckResult(GameState.UpToDate, installedInfo, installedInfo, installedVersion, 0, 0, free, launcherUpdate, null);
        }

        // The versions are compared as plain strings.
        var sameVersion = launchable && installed!.Manifest.Version == latest.Version;
        // Quick answer: a whole build on disk whose version is what the channel offers says UpToDate without scanning.
        if (sameVersion && IsWhole(installed!))
            return new CheckResult(GameState.UpToDate, latest.ToReleaseInfo(), installedInfo, installedVersion, 0, 0, free, launcherUpdate, null);

        // No scan: this is a read, not the update — nothing written, nothing to undo.
        var plan = UpdatePlanner.Build(latest, installed, GameDir, StagingFilesDir, new StagingCache(Path.Combine(Layout.StagingDir, "chunks")),
            scan: false, repair: false, meter: null, ct: ct);
        // Same version with files missing from disk falls through to UpdateAvailable ("has files
        // to fetch again").
        if (sameVersion && plan.NothingToDo)
            return new CheckResult(GameState.UpToDate, latest.ToReleaseInfo(), installedInfo, installedVersion, 0, 0, free, launcherUpdate, null);

        var geometry = Space(plan);
        if (log)
            Logger.Info($"check: {(sameVersion ? installedVersion + " has files to fetch again" : launchable ? "update " + installedVersion + " -> " + latest.Version : "install " + latest.Version)}, {plan.DownloadBytes:N0} bytes to download, {geometry.required:N0} bytes of disk needed ({geometry.freeBytes:N0} free on {geometry.volume})");
        // Anything not launchable counts as NotInstalled: no record, a missing launch file, or a
        // journal still pending.
        return new CheckResult(launchable ? GameState.UpdateAvailable : GameState.NotInstalled,
            latest.ToReleaseInfo(), installedInfo, installedVersion,
            plan.DownloadBytes, geometry.required, geometry.freeBytes, launcherUpdate, null);
    }

    // -- update --------------------------------------------------------------

    /// <summary>Bring the game files to the latest release. Always does the resumable, verified path: there is no quick mode to misuse.</summary>
    public Task UpdateAsync(bool repair, IProgress<UpdateProgress>? progress, CancellationToken ct = default) =>
        Task.Run(() => UpdateCoreAsync(repair, progress, ct));

    async Task UpdateCoreAsync(bool repair, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // WaitAsync(0) never waits. A second update fails at once instead of queuing behind the
        // first.
        if (!await work.WaitAsync(0).ConfigureAwait(false))
            throw new UpdateException("Another update is already running.");

        var clock = Stopwatch.StartNew();
        // applying turns true just before Apply, and from then on any failure reads as "finished
        // at the next start".
        var applying = false;
        try
        {
            // Recovery runs with work held, so it finishes an interrupted apply before anything is
            // planned against the folder.
            Recover();
            if (IsGameRunning) throw new UpdateException($"Close {Brand.Current.Name} before updating it.");

            Report(progress, UpdatePhase.Preparing);
            var target = await FetchOrThrowAsync(Product.Game, ct).ConfigureAwait(false);
            var installed = LoadInstalled();
            // An older release than what is installed would "update" to an older build: refuse a downgrade, keep what plays now.
            if (installed is not null && IsLaunchable(installed) && IsOlder(target, installed))
                throw new UpdateException($"The {Brand.Current.Name} servers offer {target.Version}, older than the installed {installed.Manifest.Version}, so it was not used.");

            // At least one worker, even when the option is zero or negative.
            var updater = new Updater(Layout, Client, Logger, parallelism: Math.Max(1, options.Parallelism), options.Hook);
            UpdatePlan plan;
            await using (var meter = new ProgressMeter(progress, UpdatePhase.Scanning, 0, target.Files.Count, emitFiles: true))
            {
                // Scanning hashes files synchronously, so it runs on the pool.
                plan = await Task.Run(() => UpdatePlanner.Build(target, installed, GameDir, updater.StagingFilesDir, updater.Cache,
                    scan: true, repair, meter, ct), ct).ConfigureAwait(false);
            }

            // These counts feed only the log line below.
            var by = plan.Files.GroupBy(f => f.Status).ToDictionary(g => g.Key, g => g.Count());
            var bySource = plan.Chunks.Values.GroupBy(c => c.Source).ToDictionary(g => g.Key, g => g.Count());
            Logger.Info($"{(repair ? "repair" : "update")} to {target.Version} in {GameDir}: {by.GetValueOrDefault(FileStatus.Current)} files current, {by.GetValueOrDefault(FileStatus.Staged)} staged, {by.GetValueOrDefault(FileStatus.Needed)} to build, {plan.Deletes.Count} to delete; " +
                        $"chunks: {bySource.GetValueOrDefault(ChunkSource.Cache)} cached, {bySource.GetValueOrDefault(ChunkSource.Local)} local, {bySource.GetValueOrDefault(ChunkSource.Download)} to download ({plan.DownloadBytes:N0} bytes); scanned {plan.ScannedBytes:N0} bytes");

            // The record is rewritten only when it is missing, when repairing, when the version
            // differs, or when a planned file has no entry. Otherwise it is kept as is.
            if (plan.NothingToDo)
            {
                // Byte-verified equal (or empty): nothing downloads. Refresh the local record if it was stale, clean leftovers, done.
                if (installed is null || repair || installed.Manifest.Version != target.Version ||
                    plan.Files.Any(f => !installed.Files.ContainsKey(f.File.Path)))
                    StateFiles.SaveInstalled(Layout.InstalledGameFile, new InstalledGame
                    {
                        GameDir = GameDir,
                        Manifest = target,
                        Files = plan.Files.Where(f => f.Record is not null).ToDictionary(f => f.File.Path, f => f.Record!, StringComparer.Ordinal),
                        Applied = DateTimeOffset.UtcNow,
                    });
                // Executable modes are set even when nothing downloaded, so byte-equal files still
                // end up startable.
                foreach (var exec in target.Files.Where(f => f.Exec))
                    FileOps.EnsureExec(ManifestPaths.Resolve(GameDir, exec.Path));
                FileOps.TryDeleteDirectory(Layout.StagingDir);
                LastUpdate = Stats(plan, updater, clock);
                Report(progress, UpdatePhase.Done);
                return;
            }

            // Space is checked only when there is work to do.
            var geometry = Space(plan);
            if (!geometry.fits)
                throw new UpdateException($"{Brand.Current.Name} needs {Units(geometry.required)} of free space on {geometry.volume} for this, but only {Units(geometry.freeBytes)} is free.");

            // Cache hits are already verified; local matches are verified against the original hash when read.
            await updater.DownloadAsync(plan, progress, ct).ConfigureAwait(false);
            await updater.AssembleAsync(plan, progress, ct).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested(); // last safe moment to stop: nothing in the game folder has changed yet
            // The game is checked again right before apply, since it may have been started during
            // the download.
            if (IsGameRunning) throw new UpdateException($"Close {Brand.Current.Name} before updating it. What was downloaded is kept.");
            applying = true;
            await Task.Run(() => updater.Apply(plan, progress)).ConfigureAwait(false);
            LastUpdate = Stats(plan, updater, clock);
            DesktopIntegration.UpdateInstalledSize(Layout, Desktop, target.Version, target.InstallBytes, Logger);
            Logger.Info($"update done: {LastUpdate}");
            Report(progress, UpdatePhase.Done);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A pause, not a defeat: what was downloaded stays staged and the next update resumes it.
            Logger.Info("update paused: what was downloaded stays staged");
            // Rethrown unwrapped, so the caller sees the cancellation as a pause.
            throw;
        }
        catch (UpdateException e)
        {
            // An UpdateException already carries a user sentence, so only its inner cause is
            // logged with it.
            Logger.Error($"update failed: {e.Message}", e.InnerException);
            throw;
        }
        catch (Exception e)
        {
            // Any other failure becomes one user sentence, chosen by its type and by whether apply
            // had begun.
            var sentence = Sentence(e, applying);
            Logger.Error($"update failed: {sentence}", e);
            throw new UpdateException(sentence, e);
        }
        finally { work.Release(); }
    }

    /// <summary>
    /// Files count as current or not, chunks as downloaded, cached or local. Elapsed time is taken
    /// from the clock started at the update's start.
    /// </summary>
    UpdateStats Stats(UpdatePlan plan, Updater updater, Stopwatch clock) => new(
        plan.Target.Version, plan.Files.Count,
        plan.Files.Count(f => f.Status == FileStatus.Current), plan.Files.Count(f => f.Status != FileStatus.Current),
        plan.Deletes.Count,
        updater.ChunksDownloaded, plan.Chunks.Values.Count(c => c.Source == ChunkSource.Cache), plan.Chunks.Values.Count(c => c.Source == ChunkSource.Local),
        updater.BytesDownloaded, plan.ScannedBytes, clock.Elapsed.TotalSeconds);

    async Task<Manifest> FetchOrThrowAsync(Product product, CancellationToken ct)
    {
        try { return await Client.FetchManifestAsync(product, Platform, Channel, ct).ConfigureAwait(false); }
        catch (ReleaseUnreachableException e) { throw new UpdateException(e.Message, e); }
        catch (ManifestRejectedException e) { throw new UpdateException(RejectSentence(e), e); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        { throw new UpdateException("The launcher's release server address is not valid.", e); }
    }

    /// <summary>
    /// A schema rejection is the one reason that points at updating the launcher.
    /// </summary>
    static string RejectSentence(ManifestRejectedException e) => e.Reason switch
    {
        RejectReason.Signature => $"The newest {Brand.Current.Name} release failed its signature check, so it was not used.",
        RejectReason.Schema => $"The newest {Brand.Current.Name} release needs a newer launcher.",
        RejectReason.Target => "The release server sent the wrong release, so it was not used.",
        _ => $"The newest {Brand.Current.Name} release is not valid, so it was not used.",
    };

    static string Sentence(Exception e, bool applying)
    {
        // Once applying, every failure gets the same sentence: the journal lets the next start
        // finish the apply.
        if (applying) return "The update couldn't be finished. The launcher will finish it the next time it starts.";
        return e switch
        {
            ChunkFailedException { Damaged: true } => "Downloads kept arriving damaged, so nothing was changed. Try again later.",
            ChunkFailedException => $"Lost the connection to the {Brand.Current.Name} servers. What was downloaded is kept: try again to resume.",
            ReleaseUnreachableException r => r.Message,
            ManifestRejectedException r => RejectSentence(r),
            IOException io when IsDiskFull(io) => "The disk is full. Free some space and try again: what was downloaded is kept.",
            UnauthorizedAccessException => "The launcher isn't allowed to write the game's files. Check the game folder's permissions.",
            IOException io => $"The game's files couldn't be written ({io.Message}).",
            _ => "The update failed. The launcher's log has the details.",
        };
    }

    /// <summary>
    /// Only the low 16 bits of HResult are compared. For example, 0x80070070 &amp; 0xFFFF = 0x70.
    /// The message text catches platforms whose code differs.
    /// </summary>
    static bool IsDiskFull(IOException e) =>
        (e.HResult & 0xFFFF) is 0x27 or 0x70 /* Windows: not enough space */ ||
        e.HResult == 28 /* Linux ENOSPC */ ||
        e.Message.Contains("No space left", StringComparison.Ordinal);

    /// <summary>What an update needs, where. When the game and the staging folder share a drive (or the drives can't be told
    /// apart, then against the smaller free figure of the two) the staging figure decides; on separate drives the staging
    /// drive must hold the staged files first, then the game drive what the game folder gains.</summary>
    (long required, long freeBytes, string volume, bool fits) Space(UpdatePlan plan)
    {
        // Example on separate drives: 3 GB to stage with 2 GB free on the staging drive fails on
        // the staging drive with 3 GB required. If it passes, the game drive must hold
        // GameBytesNeeded. On one drive, the staging figure alone is compared with that drive's
        // free space.
        var game = SafeFree(GameDir);
        var staging = SafeFree(Layout.StagingDir);
        var gameVolume = SafeVolume(GameDir);
        var stagingVolume = SafeVolume(Layout.StagingDir);

        if (gameVolume is null || stagingVolume is null || InstallLayout.SamePath(gameVolume, stagingVolume))
        {
            // An unknown volume must not pass on the other drive's figure: take the lesser free space of the two.
            var shared = gameVolume is null || stagingVolume is null ? Math.Min(game, staging) : game;
            // When the volume is unknown, the game folder's path stands in for its name in the
            // message.
            return (plan.StagingBytesNeeded, shared, gameVolume ?? GameDir, plan.StagingBytesNeeded <= shared);
        }
        // The staging drive is checked first: the staged files must fit there before the game
        // drive matters.
        if (plan.StagingBytesNeeded > staging) return (plan.StagingBytesNeeded, staging, stagingVolume, false);
        return (plan.GameBytesNeeded, game, gameVolume, plan.GameBytesNeeded <= game);
    }

    long SafeFree(string path)
    {
        try { return Disk.FreeBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logger.Warn($"free space of {path} unknown", e);
            // An unknown figure counts as unlimited, so a failed measure never blocks by itself.
            // On an unknown volume, Space's Math.Min then takes the other drive's figure.
            return long.MaxValue;
        }
    }

    /// <summary>The absolute drive root of <paramref name="path"/>, or null when that can't be known (never throws).</summary>
    string? SafeVolume(string path)
    {
        try { return Disk.VolumeRoot(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Examples: 1,610,612,736 bytes gives "1.5 GB", 5,242,880 gives "5 MB", and 500 or 0 gives "1
    /// KB", because of Math.Max(1, 0).
    /// </summary>
    static string Units(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.0} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0} MB",
        _ => $"{Math.Max(1, bytes / 1024)} KB",
    };

    /// <summary>
    /// Only Done carries a zero remaining time. Every other phase leaves it null.
    /// </summary>
    static void Report(IProgress<UpdateProgress>? progress, UpdatePhase phase) =>
        progress?.Report(new UpdateProgress(phase, 0, 0, 0, phase == UpdatePhase.Done ? TimeSpan.Zero : null, 0, 0, null));

    // -- installed game --------------------------------------------------------

    /// <summary>What this launcher has on record for its game folder: null when nothing is on record, or when the record
    /// names a different folder.</summary>
    public InstalledGame? LoadInstalled()
    {
        var state = StateFiles.LoadInstalled(Layout.InstalledGameFile, Logger);
        // A record for another folder, such as after the folder setting changed, counts as nothing
        // installed.
        return state is null || !InstallLayout.SamePath(state.GameDir, GameDir) ? null : state;
    }

    /// <summary>Can the game start from <paramref name="g"/>'s folder as it is? False when an update is waiting to finish, or the launch file the release names is missing — so the window says "update", never "play" then "not there".</summary>
    bool IsLaunchable(InstalledGame g)
    {
        // A pending journal means files may be half-applied, so the game is not offered to play.
        if (File.Exists(JournalFile)) return false;
        try
        {
            var launch = g.Manifest.Launch;
            // A launch path that ManifestPaths rejects counts as not launchable rather than
            // throwing.
            return launch is not null && File.Exists(ManifestPaths.Resolve(GameDir, launch.Exe));
        }
        catch (ManifestRejectedException) { return false; }
    }

    /// <summary>True when every file is on disk at its recorded size and time: nothing to download, and cheap to prove.</summary>
    bool IsWhole(InstalledGame g) => g.Manifest.Files.All(f =>
        g.Files.TryGetValue(f.Path, out var rec) &&
        rec == FileRecord.Of(ManifestPaths.Resolve(GameDir, f.Path)));

    /// <summary>Older than the installed build on the same channel, from the version string alone. Other channel, not older:
    /// the versions of the two channels are numbered independently.</summary>
    static bool IsOlder(Manifest latest, InstalledGame installed) =>
        latest.Channel == installed.Manifest.Channel &&
        VersionComparer.Instance.Compare(latest.Version, installed.Manifest.Version) < 0;

    /// <summary>Finish an interrupted update right now — safe only because <see cref="work"/> is held. A journal that can't be used drops the staged files instead.</summary>
    public void Recover()
    {
        if (!File.Exists(JournalFile)) return;
        var state = StateFiles.LoadJournal(JournalFile, Logger);
        // A journal that won't load, or whose manifest has any problem, is dropped with the whole
        // staging folder.
        if (state is null || ManifestValidator.Problems(state.Manifest).Count > 0)
        {
            Logger.Error("an interrupted update's journal can't be used; its staged files are dropped (the next update checks every file)", null);
            FileOps.TryDeleteDirectory(Layout.StagingDir);
            return;
        }
        Logger.Info($"finishing the interrupted update to {state.Manifest.Version} in {state.GameDir}");
        // Finish applies the journal's own manifest into the journal's own GameDir.
        Updater.Finish(Layout, state, Logger, progress: null, options.Hook);
    }

    /// <summary>Finish an interrupted update before reading the install, but only when no update is running — deciding "nothing to update" while files are being moved would be a lie.</summary>
    void RecoverIfIdle()
    {
        // Wait(0): if an update holds work, it owns the journal, and this returns at once. A
        // failed recovery is only logged, so a check or launch still goes on.
        if (!File.Exists(JournalFile) || !work.Wait(0)) return;
        try { Recover(); }
        catch (Exception e) { Logger.Error("finishing an interrupted update failed", e); }
        finally { work.Release(); }
    }

    // -- launcher self-update -------------------------------------------------

    /// <summary>Whether the servers are offering a launcher that differs from the one running. A version older than the running one is never offered. Cheap: one small manifest, no file transfer.</summary>
    async Task<bool> LauncherUpdateAvailableAsync(CancellationToken ct)
    {
        // A launcher that is not the installed copy is never offered an update.
        var exe = SelfUpdateExe;
        if (exe is null) return false;
        try
        {
            var latest = await Client.FetchManifestAsync(Product.Launcher, Platform, Channel, ct).ConfigureAwait(false);
            // The version guard runs before the hash comparison: an older offer is refused even
            // when its bytes differ.
            if (IsOlderLauncher(latest))
            {
                Logger.Warn($"launcher update check: the servers offer launcher {latest.Version}, older than this {LauncherVersion}: refusing an older release", null);
                return false;
            }
            // The launcher is compared by hash, not version: any different bytes count, including
            // a rebuild of the same version.
            return latest.Files[0].Sha256 != SelfSha(exe);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure but cancellation reads as "no launcher update", so the game check still
            // answers.
            Logger.Warn("launcher update check failed: " + e.Message, null);
            return false;
        }
    }

    /// <summary>True when the served launcher version sorts BEFORE the one running. Dot-separated purely-numeric parts only: a malformed version string (a tag-ish label, anything with a letter in it) is not proof either way and never blocks an update.</summary>
    bool IsOlderLauncher(Manifest m) =>
        LauncherVersion.Split('.').All(p => p.Length > 0 && p.All(char.IsAsciiDigit)) &&
        VersionComparer.Instance.Compare(m.Version, LauncherVersion) < 0;

    /// <summary>The installed launcher's hash, cached on path + size + mtime, so repeated checks don't rehash an unchanged file.</summary>
    string SelfSha(string exe)
    {
        // The hash is reused only while path, size and last-write ticks all match the cached
        // entry.
        var fi = new FileInfo(exe);
        if (selfHash is { } h && h.path == exe && h.size == fi.Length && h.mtime == fi.LastWriteTimeUtc.Ticks) return h.sha;
        var sha = Hex.Sha256File(exe);
        selfHash = (exe, fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        return sha;
    }

    /// <summary>Download, verify, and swap in the served launcher, then start it and return true; false when there is no installed copy to replace or nothing newer. The running copy is replaced only after the new file's every byte is verified.</summary>
    public Task<bool> UpdateLauncherAndRestartAsync(IProgress<UpdateProgress>? progress, CancellationToken ct = default) =>
        Task.Run(() => UpdateLauncherCoreAsync(progress, ct));

    async Task<bool> UpdateLauncherCoreAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var exe = SelfUpdateExe;
        // This returns before taking work, so a non-installed launcher never competes with an
        // update.
        if (exe is null) { Logger.Info("launcher update: this launcher is not the installed copy; it does not update itself"); return false; }
        if (!await work.WaitAsync(0).ConfigureAwait(false)) throw new UpdateException("Another update is already running.");
        try
        {
            Report(progress, UpdatePhase.Preparing);
            var latest = await FetchOrThrowAsync(Product.Launcher, ct).ConfigureAwait(false);
            var file = latest.Files[0]; // exactly one, validated
            // Identical bytes: false, and nothing is downloaded or replaced.
            if (file.Sha256 == SelfSha(exe)) return false;
            // A launcher version that moves backwards is not taken.
            if (IsOlderLauncher(latest)) { Logger.Warn($"launcher update: the servers offer launcher {latest.Version}, older than this {LauncherVersion}: refusing an older release", null); return false; }

            var newPath = LauncherFiles.NewPath(exe);
            await BuildLauncherAsync(Client, exe, file, newPath, progress, ct).ConfigureAwait(false);
            // Replace happens only after BuildLauncherAsync has verified the whole file at
            // newPath.
            LauncherFiles.Replace(exe, newPath);
            selfHash = null; // the file changed: never trust the cached hash for it
            Logger.Info($"launcher updated to {latest.Version} ({file.Sha256[..12]}); starting it");
            // Release the single-instance mutex BEFORE the new one launches — its process exits immediately on a busy mutex, which a slow machine would hit.
            var own = Environment.ProcessPath;
            // The instance is released only when this process is that exe. An option can point the
            // update at another path.
            if (own is not null && InstallLayout.SamePath(own, exe)) LauncherBoot.ReleaseInstance();
            var si = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            // --updated tells the new launcher to clear the .old file that Replace left.
            si.ArgumentList.Add("--updated");
            Start(si);
            Report(progress, UpdatePhase.Done);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // a pause, never a defeat: nothing was replaced
        catch (UpdateException e) { Logger.Error($"launcher update failed: {e.Message}", e.InnerException); throw; }
        catch (Exception e)
        {
            Logger.Error("launcher update failed", e);
            throw new UpdateException(e is ChunkFailedException or HttpRequestException
                ? "Lost the connection while downloading the new launcher."
                : "The new launcher couldn't be put in place. The launcher's log has the details.", e);
        }
        finally { work.Release(); }
    }

    /// <summary>The one builder for any game's launcher: use this launcher's own bytes where they already hold the served release, take the rest from the release store, and verify the whole file before its original name may appear. Shared with the hand-off, so one road replaces a launcher and takes a new one.</summary>
    async Task BuildLauncherAsync(ReleaseClient releaseClient, string? sourceExe, ManifestFile file, string newPath, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Where the release's chunk bytes already live in this launcher's own copy (chunk hash → offset in source).
        var local = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(sourceExe) && File.Exists(sourceExe))
        {
            await Task.Run(() =>
            {
                // Opened with ReadWrite and Delete sharing, so the running program's own file can
                // be read alongside its other handles.
                using var input = new FileStream(sourceExe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
                var chunker = new StreamChunker(input);
                long at = 0;
                // Offsets are running sums of chunk lengths. For example, chunks of 100 and 250
                // bytes sit at 0 and 100. TryAdd keeps the first offset of a repeated chunk.
                while (chunker.TryNext(out var span)) { local.TryAdd(Hex.Sha256(span.Span), at); at += span.Length; }
            }, ct).ConfigureAwait(false);
        }
        // Distinct by hash, so a chunk used twice downloads once.
        var fetch = file.Chunks.Where(c => !local.ContainsKey(c.H)).DistinctBy(c => c.H).ToList();

        // Fetch what this launcher doesn't already hold, in parallel, before the file is assembled.
        var fetched = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        await using (var meter = new ProgressMeter(progress, UpdatePhase.Downloading, fetch.Sum(c => c.Z), 1, emitFiles: true))
        {
            // At least one parallel download, even when the option is zero or negative.
            await Parallel.ForEachAsync(fetch, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.Parallelism), CancellationToken = ct },
                async (c, token) => fetched[c.H] = await releaseClient.DownloadChunkAsync(c, meter.Add, token).ConfigureAwait(false)).ConfigureAwait(false);
        }

        await using (var verify = new ProgressMeter(progress, UpdatePhase.Verifying, file.Size, 1, emitFiles: true))
        {
            var part = newPath + ".part";
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using (var files = new LocalFiles())
                {
                    await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                    // One buffer is reused for every chunk. A chunk size above FastCdc.MaxSize
                    // throws at AsMemory.
                    var buffer = new byte[FastCdc.MaxSize];
                    foreach (var c in file.Chunks)
                    {
                        var bytes = buffer.AsMemory(0, c.S);
                        // A local chunk whose read fails falls back to a fetched copy or a fresh
                        // download.
                        if (sourceExe is null || !local.TryGetValue(c.H, out var at) || !files.TryReadChunk(sourceExe, at, c.H, bytes.Span))
                        {
                            if (!fetched.TryGetValue(c.H, out var downloaded))
                                fetched[c.H] = downloaded = await releaseClient.DownloadChunkAsync(c, null, ct).ConfigureAwait(false);
                            downloaded.CopyTo(bytes);
                        }
                        // The hash covers exactly the bytes written, in file order.
                        hash.AppendData(bytes.Span);
                        await output.WriteAsync(bytes, ct).ConfigureAwait(false);
                        verify.Add(c.S);
                    }
                    // Flushed to disk before the hash is judged and the file is renamed.
                    output.Flush(flushToDisk: true);
                }
                // A mismatch deletes the .part, and newPath is never written.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                {
                    FileOps.TryDelete(part);
                    throw new UpdateException("The new launcher failed its check after download, so it was not used.");
                }
            }
            FileOps.SetMode(part, true /* the launcher is a program to start */);
            // newPath only ever receives a verified file from here.
            FileOps.MoveWithRetry(part, newPath);
            verify.FileDone(file.Path);
        }
    }

    // -- other games ------------------------------------------------------------

    /// <summary>Every OTHER game the catalog lists, each with its card art and whether its launcher is already installed here. Empty when the catalog isn't reachable — the window simply hides the section.</summary>
    public Task<IReadOnlyList<OtherGame>> OtherGamesAsync(CancellationToken ct = default) =>
        Task.Run(() => OtherGamesCoreAsync(ct));

    async Task<IReadOnlyList<OtherGame>> OtherGamesCoreAsync(CancellationToken ct)
    {
        var urls = options.CatalogUrls ?? ReleaseConfig.ResolveCatalogUrls();
        // No catalog address: no other games, without any traffic.
        if (urls.Count == 0) return [];
        var catalogClient = new CatalogClient(Client, urls, options.TrustedKeys ?? ReleaseConfig.EngineTrustedKeys(), Layout.StateDir, Logger);
        var catalog = await catalogClient.FetchAsync(ct).ConfigureAwait(false);
        if (catalog is null || catalog.Games.Count == 0) return [];

        // Each card's art is fetched through this engine's client, all cards at once.
        return await Task.WhenAll(catalog.Games.Where(g => !string.Equals(g.Slug, Brand.Current.Slug, StringComparison.OrdinalIgnoreCase) && g.Install is not null)
                                      .OrderBy(g => g.Order).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList()
                                      .Select(async g =>
                                      {
                                          // "Installed" means the game's launcher exe exists at
                                          // its brand layout's path.
                                          var layout = InstallLayout.ForBrand(g.Install!, Platform);
                                          var installed = File.Exists(layout.LauncherExe);
                                          // The card file may be null. The card then shows no art.
                                          var card = await catalogClient.CardFileAsync(g, ct).ConfigureAwait(false);
                                          return new OtherGame(g, installed, card);
                                      }).ToArray()).ConfigureAwait(false);
    }

    /// <summary>Open another game's launcher from the catalog: the installed one when it is there, else one downloaded from the entry's store and verified first.</summary>
    public Task SwitchToAsync(OtherGame game, IProgress<UpdateProgress>? progress, CancellationToken ct = default) =>
        Task.Run(() => SwitchToCoreAsync(game, progress, ct));

    async Task SwitchToCoreAsync(OtherGame game, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // This shares work with updates, so a hand-off and an update never run together.
        if (!await work.WaitAsync(0).ConfigureAwait(false)) throw new UpdateException("Another update is already running.");
        try
        {
            try
            {
                var entry = game.Entry;
                var layout = InstallLayout.ForBrand(entry.Install!, Platform);

                // When this launcher runs against an overridden release server, the launcher it starts is pointed at the entry's own store.
                var cdnOverride = Environment.GetEnvironmentVariable(ReleaseConfig.CdnVariable);

                void Relay(ProcessStartInfo info)
                {
                    // The store addresses are relayed only when this launcher itself runs under an
                    // override and the entry names stores.
                    if (string.IsNullOrWhiteSpace(cdnOverride) || entry.StoreUrls.Count <= 0) return;
                    // One value, set in the UseShellExecute=false ProcessStartInfo.Environment — never on a command line.
                    info.Environment[ReleaseConfig.CdnVariable] = string.Join(';', entry.StoreUrls);
                }

                // -- already installed: open it --
                if (File.Exists(layout.LauncherExe))
                {
                    Logger.Info($"handoff: opening already-installed {entry.Name} at {layout.LauncherExe}");
                    var direct = new ProcessStartInfo(layout.LauncherExe) { UseShellExecute = false, WorkingDirectory = layout.LauncherDir };
                    Relay(direct);
                    // A null process is reported as a failure to open.
                    if (Start(direct) is null) throw new UpdateException($"Couldn't open {entry.Name}.");
                    Report(progress, UpdatePhase.Done);
                    return;
                }

                // -- not installed: take the entry's launcher from its store --
                Report(progress, UpdatePhase.Preparing);
                // A separate client for the entry's own store, with the same keys and limit
                // setting. It is disposed when this method ends.
                using var signed = new ReleaseClient(entry.StoreUrls, options.TrustedKeys ?? ReleaseConfig.EngineTrustedKeys(),
                    new RateLimiter(() => (options.DownloadLimitKBps ?? Settings.DownloadLimitKBps) * 1024L), Logger, options.HttpHandler)
                { RetryDelay = options.RetryDelay ?? TimeSpan.FromMilliseconds(500) };
                // The entry's own channel is used, not this launcher's.
                var manifest = await signed.FetchManifestAsync(Product.Launcher, Platform, entry.Channel, ct).ConfigureAwait(false);
                var file = manifest.Files[0];

                // Into this launcher's own state, never into the target's folder.
                var dir = Path.Combine(Layout.StateDir, "handoff", entry.Slug);
                Directory.CreateDirectory(dir);
                var name = Platform == Platform.Windows ? entry.Install.WindowsLauncherExe : entry.Install.LinuxLauncherFile;
                var newPath = Path.Combine(dir, name);
                // This launcher's file is the chunk source, so bytes it shares with the target
                // launcher are not downloaded.
                await BuildLauncherAsync(signed, Environment.ProcessPath, file, newPath, progress, ct).ConfigureAwait(false);
                Logger.Info($"handoff: downloaded {entry.Name} launcher {manifest.Version} to {newPath}; starting it");
                var into = new ProcessStartInfo(newPath) { UseShellExecute = false, WorkingDirectory = dir };
                Relay(into);
                if (Start(into) is null) throw new UpdateException($"Couldn't get {entry.Name}. Check your connection and try again.");
                Report(progress, UpdatePhase.Done);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Logger.Info($"handoff to {game.Entry.Name} cancelled");
                throw; // nothing of this game changed
            }
            catch (UpdateException e)
            {
                Logger.Error($"handoff to {game.Entry.Name} failed: {e.Message}", e.InnerException);
                throw;
            }
            catch (Exception e)
            {
                Logger.Error($"handoff to {game.Entry.Name} failed", e);
                throw new UpdateException($"Couldn't get {game.Entry.Name}. Check your connection and try again.", e);
            }
        }
        finally { work.Release(); }
    }

    // -- launch & ping --------------------------------------------------------

    /// <summary>Start the game and track it until it exits. Throws if it is already running, or not installed, or won't start.</summary>
    public IGameProcess Launch()
    {
        RecoverIfIdle(); // a leftover journal would make the journal check below say "update" when nothing is pending
        if (File.Exists(JournalFile))
            throw new UpdateException($"An update didn't finish, so {Brand.Current.Name} can't start yet. Try again to finish it: the launcher's log says what stopped it.");
        var installed = LoadInstalled();
        if (installed is null)
            throw new UpdateException($"{Brand.Current.Name} isn't installed yet.");
        if (IsGameRunning) throw new UpdateException($"{Brand.Current.Name} is already running.");

        // A release without launch details can't be started, and that is said in a sentence.
        var launch = installed.Manifest.Launch ?? throw new UpdateException("This release doesn't say how to start the game.");
        var exe = ManifestPaths.Resolve(GameDir, launch.Exe); // exe/cwd/args only, never a process string
        if (!File.Exists(exe)) throw new UpdateException($"{Brand.Current.Name}'s game files are missing. Verify the game files to repair them.");

        try
        {
            FileOps.EnsureExec(exe);
            // Where setsid exists, the game runs in a session of its own, so the launcher's exit doesn't take it down.
            var setsid = OperatingSystem.IsLinux() ? new[] { "/usr/bin/setsid", "/bin/setsid" }.FirstOrDefault(File.Exists) : null;
            var info = new ProcessStartInfo(setsid ?? exe) { UseShellExecute = false, WorkingDirectory = GameDir };
            // Under setsid, the game's exe becomes setsid's first argument.
            if (setsid is not null) info.ArgumentList.Add(exe);
            // The manifest's arguments come first, then the user's LaunchArgs. Each is its own
            // argument, not a shell string.
            foreach (var a in launch.Args) info.ArgumentList.Add(a);
            foreach (var a in CommandLine.Split(Settings.LaunchArgs)) info.ArgumentList.Add(a);
            var process = Start(info) ?? throw new UpdateException($"{Brand.Current.Name} couldn't be started.");

            long startTicks;
            // If StartTime can't be read, the current UTC time stands in. The value is stored with
            // the pid in the marker.
            try { startTicks = process.StartTime.ToUniversalTime().Ticks; }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { startTicks = DateTime.UtcNow.Ticks; }
            // A failed marker write is only a warning: the game is already running.
            try { StateFiles.SaveMarker(Layout.GameRunningFile, new GameRunningMarker { Pid = process.Id, StartTicks = startTicks, Exe = exe }); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Logger.Warn("couldn't write the game-running marker", e); }
            Logger.Info($"started {exe} (pid {process.Id}) in {GameDir}: {string.Join(' ', info.ArgumentList)}");
            var handle = new GameProcessHandle(process, Layout.GameRunningFile);
            handle.Exited += (_, _) => Logger.Info($"the game (pid {handle.Id}) exited");
            // The handle is kept, so IsGameRunning answers from it first.
            game = handle;
            return handle;
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Logger.Error($"starting {exe} failed", e);
            throw new UpdateException($"{Brand.Current.Name} couldn't be started. Verify the game files and try again.", e);
        }
    }

    GameProcessHandle? game;
    (string path, long size, long mtime, string sha)? selfHash; // the last self-hash, re-checked only when the file's path, size, or mtime says it changed

    /// <summary>True when the game is still running: a process we started, or (after a restart) a live one named by the marker, or any process running from the game folder. False on a read error.</summary>
    public bool IsGameRunning
    {
        get
        {
            var tracked = game;
            // A process this launcher started is checked first. The marker covers a start from
            // before a restart.
            if (tracked is not null && !tracked.HasExited) return true;
            try
            {
                var marker = StateFiles.LoadMarker(Layout.GameRunningFile);
                if (marker is not null)
                {
                    if (GameProcesses.IsAlive(marker)) return true;
                    // The marker is removed only after the recorded process was found not alive.
                    FileOps.TryDelete(Layout.GameRunningFile); // stale: the recorded process is gone
                }
                // Any process running from the game folder counts, even one this launcher did not
                // start.
                return GameProcesses.AnyRunningUnder(GameDir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Check the configured server's connection key. Offline or no server configured are results, not exceptions.</summary>
    public Task<ServerStatus> PingServerAsync(ServerEndpoint server, CancellationToken ct = default)
    {
        var brandServer = Brand.Current.Server;
        // The brand having no server is a result, not an exception.
        if (brandServer is null) return Task.FromResult(new ServerStatus(false, null, "This game has no server."));
        return ServerPing.PingAsync(server, brandServer.ConnectionKey, ServerPing.DefaultTimeout, Logger, ct);
    }

    // -- move the game folder --------------------------------------------------

    /// <summary>Move the game to a new folder: adopted when it already holds the game, else renamed or copied and verified. A failed copy leaves the old install intact.</summary>
    public Task MoveGameAsync(string newDir, IProgress<UpdateProgress>? progress, CancellationToken ct = default) =>
        Task.Run(() => MoveGameCoreAsync(newDir, progress, ct));

    async Task MoveGameCoreAsync(string newDir, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Blank input is refused before work is taken.
        if (string.IsNullOrWhiteSpace(newDir)) throw new UpdateException("Choose a folder for the game.");
        if (!await work.WaitAsync(0).ConfigureAwait(false))
            throw new UpdateException("Wait for the update to finish before moving the game.");

        try
        {
            Recover();
            // The game is checked after Recover, with work held, so nothing starts an update
            // during the move.
            if (IsGameRunning) throw new UpdateException($"Close {Brand.Current.Name} before moving it.");

            var from = GameDir;
            var to = Path.GetFullPath(newDir);
            // Same folder after normalising: nothing to do.
            if (InstallLayout.SamePath(from, to)) return;

            var installed = LoadInstalled();
            // Null when nothing is installed or the release names no launch file. HoldsGame is
            // then always false.
            var exeRel = installed?.Manifest.Launch?.Exe;

            // Does the folder hold the game's launch file?
            bool HoldsGame(string dir) => exeRel is not null && File.Exists(ManifestPaths.Resolve(dir, exeRel));
            // A folder that doesn't exist counts as empty.
            static bool IsEmpty(string dir) => !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();

            // A chosen folder holding other things gets the game's own subfolder instead.
            if (!HoldsGame(to) && !IsEmpty(to))
            {
                // For example, a chosen "Games" folder holding other things becomes "Games" plus
                // the brand's install folder name for this OS.
                to = Path.Combine(to, OperatingSystem.IsWindows() ? Brand.Current.Install.WindowsDir : Brand.Current.Install.LinuxDir);
                if (InstallLayout.SamePath(from, to)) return;
                if (!HoldsGame(to) && !IsEmpty(to))
                    throw new UpdateException($"{to} already exists and isn't a {Brand.Current.Name} folder. Choose an empty folder.");
            }

            // The destination must not overlap the source: neither inside it nor holding it.
            if (Directory.Exists(from) && (InstallLayout.IsSameOrUnder(to, from) || InstallLayout.IsSameOrUnder(from, to)))
                throw new UpdateException("Choose a folder outside the current game folder.");

            // A folder that already holds the launch file is adopted rather than copied over.
            if (HoldsGame(to))
            {
                // The game is already there: verify it and point at it.
                await AdoptAsync(to, installed!, progress, ct).ConfigureAwait(false);
                // The setting changes after adoption, whether or not every file verified.
                SetGameDir(to);
                return;
            }

            // Nothing to carry: only the setting changes, and the old folder is left as it is.
            if (installed is null || IsEmpty(from))
            {
                Logger.Info($"game folder set to {to} (nothing installed to move)");
                SetGameDir(to);
                return;
            }

            // Files the record still proves at the old folder; used when the move was a rename and nothing was hashed.
            var trusted = installed.Files.Where(kv => FileRecord.Of(ManifestPaths.Resolve(from, kv.Key)) == kv.Value)
                .Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            // Null means the move was a rename, and the trusted set stands in for hashing.
            var verified = await MoveTreeAsync(from, to, installed.Manifest, progress, ct).ConfigureAwait(false);

            var copied = new Dictionary<string, FileRecord>(StringComparer.Ordinal);
            // A file in neither the verified nor the trusted set is left out of the new record.
            foreach (var file in installed.Manifest.Files)
                if (verified?.Contains(file.Path) ?? trusted.Contains(file.Path))
                    if (FileRecord.Of(ManifestPaths.Resolve(to, file.Path)) is { } rec) copied[file.Path] = rec;
            // Applied keeps the old value: the build itself did not change.
            StateFiles.SaveInstalled(Layout.InstalledGameFile, new InstalledGame
            {
                GameDir = to,
                Manifest = installed.Manifest,
                Files = copied,
                Applied = installed.Applied,
            });
            SetGameDir(to);
            Logger.Info($"moved the game from {from} to {to}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // nothing was cleaned; the old folder is intact
        catch (UpdateException e)
        {
            Logger.Error($"move failed: {e.Message}", e.InnerException);
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ManifestRejectedException)
        {
            Logger.Error($"move failed", e);
            throw new UpdateException(e is UnauthorizedAccessException
                ? "The launcher isn't allowed to write to that folder. Choose another."
                : $"The game folder couldn't be moved ({e.Message}). Nothing was changed.", e);
        }
        finally { work.Release(); }
    }

    /// <summary>Save the new game folder: the default folder is recorded as "no override", so a user who moved the game home again is back to the plain default.</summary>
    void SetGameDir(string dir)
    {
        // For example, moving back to the default folder stores null rather than its path.
        Settings.GameDir = InstallLayout.SamePath(dir, Layout.DefaultGameDir) ? null : dir;
        SaveSettings();
    }

    /// <summary>Our game is already in <paramref name="dir"/>: point at it. Every file is re-hashed against the manifest; only then is the state written (a crash loses nothing — the next start scans).</summary>
    async Task AdoptAsync(string dir, InstalledGame installed, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        await using (var meter = new ProgressMeter(progress, UpdatePhase.Scanning, installed.Manifest.InstallBytes, installed.Manifest.Files.Count, emitFiles: true))
        {
            var records = new Dictionary<string, FileRecord>(StringComparer.Ordinal);
            // The first file that fails stops the scan, and no record is written then.
            if (await Task.Run(() =>
            {
                foreach (var file in installed.Manifest.Files)
                {
                    var abs = ManifestPaths.Resolve(dir, file.Path);
                    meter.SetFile(file.Path);
                    // A missing or wrong-sized file fails before any hashing.
                    if (FileRecord.Of(abs) is not { } rec || rec.Size != file.Size ||
                        LocalFiles.HashFile(abs, meter.Add, ct) != file.Sha256) return false;
                    records[file.Path] = rec;
                    meter.FileDone();
                }
                return true;
            }, ct).ConfigureAwait(false))
            {
                StateFiles.SaveInstalled(Layout.InstalledGameFile, new InstalledGame
                {
                    GameDir = dir, Manifest = installed.Manifest, Files = records, Applied = DateTimeOffset.UtcNow,
                });
                Logger.Info($"adopted {dir}: it holds {installed.Manifest.Version}");
                return;
            }
            // It's our build but not whole: take the folder anyway; the next update fetches what is missing.
            Logger.Info($"pointed at {dir}: it isn't a complete {installed.Manifest.Version}; the next install keeps what is right there");
        }
    }

    /// <summary>Move the game tree from <paramref name="from"/> to <paramref name="to"/>: a rename where the folders allow it
    /// (null: nothing was hashed), else a copy that is verified afterwards. Returns the files whose copies match the manifest.
    /// A failed copy removes every file it created and leaves the source untouched; the source is removed only once the copy
    /// verified.</summary>
    async Task<HashSet<string>?> MoveTreeAsync(string from, string to, Manifest manifest,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A rename is tried only into a missing or empty destination.
        if (!Directory.Exists(to) || !Directory.EnumerateFileSystemEntries(to).Any())
        {
            var parentMade = false;
            try
            {
                // An empty destination is removed so the whole folder can be renamed into its place.
                if (Directory.Exists(to)) Directory.Delete(to);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                parentMade = true;
                // Directory.Move throws IOException when it can't rename, for example across
                // volumes, and the copy below takes over.
                Directory.Move(from, to);
                return null;
            }
            catch (IOException e)
            {
                Logger.Info($"move: can't rename {from} to {to} ({e.Message}); copying instead");
                // If the rename failed after the empty destination was removed, it is created
                // again so the copy has its folder.
                if (parentMade && !Directory.Exists(to)) Directory.CreateDirectory(to);
            }
        }

        // The source list is taken once. Progress totals, verification and the final deletion all
        // use the same list.
        var sources = Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList();
        var copied = new List<string>();   // every file the copy created in `to`: what an abort removes
        var verified = new HashSet<string>(StringComparer.Ordinal);
        var byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);

        try
        {
            // The progress total is the byte size of every source file.
            await using (var meter = new ProgressMeter(progress, UpdatePhase.Applying, sources.Sum(s => new FileInfo(s).Length), sources.Count, emitFiles: true))
            {
                await Task.Run(() =>
                {
                    var buffer = new byte[1024 * 1024];
                    foreach (var source in sources)
                    {
                        ct.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(from, source);
                        var destination = Path.Combine(to, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        meter.SetFile(relative);
                        // A buffer size of 1 turns off FileStream's own buffering. The 1 MiB array
                        // does the buffering.
                        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
                        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            // Recorded as soon as it exists, so an abort removes even a partly
                            // written copy. CreateNew throws rather than overwrite an existing
                            // file.
                            copied.Add(destination);
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                output.Write(buffer, 0, read);
                                meter.Add(read);
                            }
                            output.Flush(flushToDisk: true);
                        }
                        // Mode and time carry over with the bytes.
                        if (!OperatingSystem.IsWindows())
                            File.SetUnixFileMode(destination, File.GetUnixFileMode(source));
                        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
                        meter.FileDone();
                    }
                }, ct).ConfigureAwait(false);
            }

            // Verify every copy: manifest files against their hash (or, when the source itself differs from the manifest,
            // against the source), other files by length.
            await using (var check = new ProgressMeter(progress, UpdatePhase.Verifying, sources.Sum(s => new FileInfo(s).Length), sources.Count, emitFiles: true))
            {
                await Task.Run(() =>
                {
                    foreach (var source in sources)
                    {
                        var relative = Path.GetRelativePath(from, source);
                        var current = Path.Combine(to, relative);
                        // Manifest paths use '/'. For example, "data\a.pak" is looked up as
                        // "data/a.pak".
                        var p = relative.Replace(Path.DirectorySeparatorChar, '/');
                        check.SetFile(p);
                        if (byPath.TryGetValue(p, out var mf))
                        {
                            var seen = LocalFiles.HashFile(current, check.Add, ct);
                            // A match with the manifest means verified. A copy equal to a source
                            // that itself differs from the manifest is kept but left unverified.
                            // Anything else aborts the move.
                            if (seen == mf.Sha256) verified.Add(p);
                            else if (seen != LocalFiles.HashFile(source, null, ct)) throw new IOException($"the copy of {p} differs from the original");
                        }
                        else
                        {
                            // Files not in the manifest are compared by length only.
                            if (new FileInfo(current).Length != new FileInfo(source).Length) throw new IOException($"the copy of {p} differs from the original");
                            check.Add(new FileInfo(source).Length);
                        }
                        check.FileDone();
                    }
                }, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Undo only what this copy created.
            foreach (var created in copied) FileOps.TryDelete(created);
            // The destination folder is removed only when no file remains anywhere under it.
            if (Directory.Exists(to) && !Directory.EnumerateFiles(to, "*", SearchOption.AllDirectories).Any())
                FileOps.TryDeleteDirectory(to);
            throw;
        }

        // The copy verified: remove the old files, and the old folder once nothing is left in it.
        foreach (var source in sources)
            FileOps.TryDelete(source);
        // The old folder goes only once it holds no files and IsDangerousToDelete allows it.
        if (!Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Any() &&
            !FileOps.IsDangerousToDelete(from))
            FileOps.TryDeleteDirectory(from);

        return verified;
    }

    // -- folder and uninstall --------------------------------------------------

    /// <summary>Open one of our folders (game/logs/state) only. Any other name is refused.</summary>
    public void OpenFolder(string which)
    {
        // An unknown name throws ArgumentException, not UpdateException.
        var folder = which switch
        {
            "game" => GameDir,
            "logs" => Layout.LogsDir,
            "state" => Layout.StateDir,
            _ => throw new ArgumentException($"Unknown folder '{which}' (game, logs).", nameof(which)),
        };
        try
        {
            // The folder is created first, so there is always something to open.
            Directory.CreateDirectory(folder);
            // explorer.exe and xdg-open get the folder as one argument, never through a shell.
            var info = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("explorer.exe") { UseShellExecute = false }
                : new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            info.ArgumentList.Add(folder);
            // The process handle is disposed at once, and the viewer is not waited on.
            using var started = Start(info);
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Logger.Error($"opening {folder} failed", e);
            throw new UpdateException($"The folder couldn't be opened: {folder}", e);
        }
    }

    /// <summary>Uninstall the game and the launcher's own files. Refused while an update runs or the game is running.</summary>
    public async Task UninstallAsync(CancellationToken ct = default)
    {
        // WaitAsync(0): uninstall never queues behind an update.
        if (!await work.WaitAsync(0).ConfigureAwait(false))
            throw new UpdateException("Wait for the update to finish before uninstalling.");
        try
        {
            if (IsGameRunning) throw new UpdateException($"Close {Brand.Current.Name} before uninstalling it.");
            // GameDir is read before Task.Run, so the folder removed is the one judged here.
            var gameDir = GameDir;
            // The token only keeps the task from starting. Uninstaller.Run itself is given no
            // token.
            await Task.Run(() => Uninstaller.Run(Layout, Desktop, gameDir, Logger, Environment.ProcessPath, Start), ct).ConfigureAwait(false);
        }
        finally { work.Release(); }
    }

    public void Dispose()
    {
        // The field is cleared under the same lock that Client uses to create it.
        lock (clientGate) { client?.Dispose(); client = null; }
    }

    /// <summary>
    /// The answer of the last full check, keyed by channel, for RecheckSpaceAsync.
    /// </summary>
    sealed record CheckedRelease(Manifest Latest, string Channel, bool LauncherUpdate);
}
