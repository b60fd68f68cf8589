/*
 * Simulates the launcher's engine with timed delays and a seeded random generator; it touches no
 * network and writes no game files. The constructor turns the chosen DemoState into an installed
 * version and a frozen flag, and every later call branches on those two values. In Live,
 * operations run their course with short delays, and UpdateAsync, MoveGameAsync and UninstallAsync
 * change the installed version or game folder. In the frozen states, many calls skip their delays
 * or stop at a fixed snapshot, awaiting an infinite delay until the token is cancelled, so a
 * screen stays put. Phase is the shared helper that paces most progress reports at ten per second.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Valvalix.Patch;
using SelroNor.Views;

namespace SelroNor.Demo;

/// <summary>
/// The fake launcher. Everything is timers and randomness, nothing else.
/// </summary>
public sealed class DemoEngine : ILauncherEngine
{
    private const long MB = 1_048_576;
    private const long FullDownload = 1_299_227_607;
    private const long FullInstall = 2_586_000_000;
    private const long UpdateDownload = 192_937_984;
    private const int FullFiles = 1204;
    private const int UpdateFiles = 86;

    /// <summary>
    /// Fixed at construction; every state branch below reads it and nothing reassigns it.
    /// </summary>
    private readonly DemoState _state;
    /// <summary>
    /// True for every state but Live; it cuts delays to zero and makes a launched game run until
    /// closed.
    /// </summary>
    private readonly bool _frozen;
    /// <summary>
    /// Null means not installed; a finished update sets it to "0.3" and uninstalling clears it.
    /// </summary>
    private string? _installed;
    /// <summary>
    /// Bytes counted so far by the download loop. Because it is a field, it survives a cancelled
    /// UpdateAsync, so the next call continues from the same count; it returns to zero only when an
    /// update finishes.
    /// </summary>
    private long _staged;

    public LauncherSettings Settings { get; } = new();

    public DemoEngine(DemoState state)
    {
        _state = state;
        _frozen = state != DemoState.Live;
        // Example: Live, UpdateAvailable and Error start on 0.2, so an update is offered; any
        // state not listed, such as Offline or LauncherUpdate, starts on 0.3.
        _installed = state switch
        {
            DemoState.NotInstalled or DemoState.Checking or DemoState.Downloading
                or DemoState.Paused or DemoState.OfflineNotInstalled
                or DemoState.DiskFull => null,
            DemoState.Live or DemoState.UpdateAvailable or DemoState.Error => "0.2",
            _ => "0.3",
        };
        // GameDir falls back to this OS default until a move sets Settings.GameDir.
        _gameDir = InstallLayout.ForCurrentOs().DefaultGameDir;
        Settings.LastSeenVersion = _installed;
    }

    public DemoState State => _state;
    public Platform Platform => OperatingSystem.IsWindows() ? Platform.Windows : Platform.Linux;
    public string LauncherVersion => "0.3";

    public ServerEndpoint? DefaultServer => ReleaseConfig.DefaultServer;
    public string GameDir => Settings.GameDir ?? _gameDir;
    public void SaveSettings() { }

    /// <summary>
    /// Built anew on each read; index 0 is the latest release only because Releases is kept newest
    /// first.
    /// </summary>
    private static ReleaseInfo Latest => new(
        "0.3", "8cd814d", DemoNotes.Releases[0].Date, "live",
        FullInstall, DemoNotes.Releases, ReleaseConfig.DefaultServer);

    /// <summary>
    /// For 0.2, SkipWhile drops notes until it meets 0.2's own entry, leaving 0.2 and 0.1; the date
    /// comes from index 1 for the same ordering reason.
    /// </summary>
    private ReleaseInfo? Installed =>
        _installed is null ? null
        : _installed == "0.3" ? Latest
        : new(_installed, "1df4c73", DemoNotes.Releases[1].Date,
              "live", 2_522_036_864,
              DemoNotes.Releases.SkipWhile(n => n.Version != _installed).ToList(),
              ReleaseConfig.DefaultServer);

    public async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        // Checking never finishes: the infinite delay ends only by cancellation, which throws, so
        // the check stays in progress.
        if (_state == DemoState.Checking)
            await Task.Delay(Timeout.Infinite, ct);
        // Only Live waits, so every frozen state answers at once.
        if (!_frozen)
            await Task.Delay(1100, ct);

        // Offline states report no latest release; DiskFull is the fresh-install result with a
        // different last argument; both launcher-update states call the game up to date and flag
        // only the launcher. The fallback picks by version: null gives NotInstalled, 0.2 gives
        // UpdateAvailable, 0.3 gives UpToDate.
        return _state switch
        {
            DemoState.Offline or DemoState.OfflineNotInstalled =>
                new(GameState.Offline, null, Installed, _installed,
                    0, 0, 44_023_414_784L, false,
                    $"Can't reach the {Brand.Current.Name} servers."),

            DemoState.DiskFull =>
                new(GameState.NotInstalled, Latest, null, null,
                    FullDownload, 2_753_772_160L, 1_181_116_006L),

            DemoState.LauncherUpdate or DemoState.LauncherUpdateFailed =>
                new(GameState.UpToDate, Latest, Installed, _installed,
                    0, 0, 44_023_414_784L, LauncherUpdateAvailable: true),

            _ => _installed is null
                ? new(GameState.NotInstalled, Latest, null, null,
                      FullDownload, 2_753_772_160L, 44_023_414_784L)
                : _installed != "0.3"
                ? new(GameState.UpdateAvailable, Latest, Installed, _installed,
                      UpdateDownload, 440_401_920L, 44_023_414_784L)
                : new(GameState.UpToDate, Latest, Installed, _installed,
                      0, 0, 44_023_414_784L),
        };
    }

    // The faked 1.1 s "check" already stands in for measuring, and state
    // freezes freeze it too.
    public Task<CheckResult> RecheckSpaceAsync(CancellationToken ct = default)
        => CheckAsync(ct);

    public async Task UpdateAsync(bool repair, IProgress<UpdateProgress> progress, CancellationToken ct = default)
    {
        var install = _installed is null;
        // A repair uses the full install size, a first install the full download, and anything
        // else only the update; the repair figures are replaced after scanning below.
        var total = repair ? FullInstall : install ? FullDownload : UpdateDownload;
        var files = repair || install ? FullFiles : UpdateFiles;

        switch (_state)
        {
            // Frozen snapshot: one report of a download partway in, then an infinite wait. The
            // shown time left traces to (1,299,227,607 − 432,327,475) / 40,055,603.2 ≈ 21.6 s.
            case DemoState.Downloading or DemoState.Paused:
            {
                long done = 432_327_475;
                var rate = 40_055_603.2;
                progress.Report(new UpdateProgress(UpdatePhase.Downloading, done, FullDownload, rate,
                    TimeSpan.FromSeconds((FullDownload - done) / rate), 312, FullFiles,
                    "data/levels/highlands.pck"));
                await Task.Delay(Timeout.Infinite, ct);
                break;
            }
            // Reports a partial update download, yields once, then faults the returned task with
            // an UpdateException before any phase runs.
            case DemoState.Error:
            {
                progress.Report(new UpdateProgress(UpdatePhase.Downloading, 63_963_136, UpdateDownload,
                    32_925_286.4, TimeSpan.FromSeconds(4), 22, UpdateFiles));
                await Task.Yield();
                throw new UpdateException("A file failed its check three times, so the update stopped. Nothing was changed.");
            }
        }

        await Phase(UpdatePhase.Preparing, 0.5, 0, 0, 0, progress, ct);
        // A first install skips scanning; a repair scans for 3 s instead of 1.1 s.
        if (!install)
            await Phase(UpdatePhase.Scanning, repair ? 3.0 : 1.1, FullInstall, FullFiles, 0, progress, ct);

        // After the scan, a repair fetches only a small fixed amount over 2 files, so it finishes
        // far sooner than a full download.
        if (repair) { total = 9_437_184; files = 2; }

        double smooth = 0;
        // Each 100 ms tick draws a rate from a base of about 38.3 million bytes per second. Two
        // sine waves of different period move it by up to ±16% and ±9%, and random jitter adds up
        // to ±2.5% more.
        while (_staged < total)
        {
            await Task.Delay(100, ct);
            double t = Environment.TickCount64 / 1000.0;
            double raw = 38_273_024.0 * (1 + 0.16 * Math.Sin(t * 1.3) + 0.09 * Math.Sin(t * 3.7 + 1)
                                          + 0.05 * (_rng.NextDouble() - 0.5));
            // A positive limit in KB/s caps the rate at 97–100% of limit × 1024 bytes; zero or
            // less leaves it uncapped. Example: a limit of 1000 allows at most 1,024,000 bytes per
            // second.
            if (Settings.DownloadLimitKBps > 0)
                raw = Math.Min(raw, Settings.DownloadLimitKBps * 1024.0 * (0.97 + 0.03 * _rng.NextDouble()));
            // Adds a tenth of a second's worth of bytes, clamped so the count never passes total
            // and the loop ends exactly on it.
            _staged = Math.Min(total, _staged + (long)(raw * 0.1));
            // The first tick seeds the average with the raw rate; later ticks close 4% of the gap,
            // so the shown speed lags the jitter.
            smooth = smooth <= 0 ? raw : smooth + (raw - smooth) * 0.04;
            // Files done are proportional to bytes: with 1204 files and half the bytes staged, 602
            // are reported.
            int done = (int)(files * _staged / (double)total);
            progress.Report(new UpdateProgress(UpdatePhase.Downloading, _staged, total, smooth,
                TimeSpan.FromSeconds((total - _staged) / Math.Max(1, smooth)), done, files));
        }

        // Two applying passes of 1 s and then 0.7 s; the second reports no bytes, so its rate
        // falls back to 0.
        await Phase(UpdatePhase.Applying, 1.0, repair ? 9_437_184 : total, files, 0, progress, ct);
        await Phase(UpdatePhase.Applying, 0.7, 0, files, 0, progress, ct);
        // Marks the game current and resets the byte count, so the next update starts from zero.
        _installed = "0.3";
        _staged = 0;
        progress.Report(new UpdateProgress(UpdatePhase.Done, total, total, 0, TimeSpan.Zero, files, files));
    }

    private static async Task Phase(UpdatePhase phase, double seconds, long bytes, int files, double rate,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Ten steps per second, at least one: 0.5 s gives 5 reports 100 ms apart, at fractions 0.2
        // to 1.0, with the time left going from 0.4 s down to 0.
        int steps = Math.Max(1, (int)(seconds * 10));
        for (int i = 1; i <= steps; i++)
        {
            await Task.Delay(100, ct);
            double a = i / (double)steps;
            // With bytes, the rate is the even pace bytes / seconds; with none, it is the given
            // rate, which every caller here passes as 0.
            double r = bytes > 0 ? bytes / seconds : rate;
            progress.Report(new UpdateProgress(phase, (long)(bytes * a), bytes, r,
                TimeSpan.FromSeconds(seconds * (1 - a)), (int)(files * a), files));
        }
    }

    public async Task<bool> UpdateLauncherAndRestartAsync(IProgress<UpdateProgress> progress, CancellationToken ct = default)
    {
        // LauncherUpdate holds a partial download on screen; LauncherUpdateFailed reports one and
        // then faults.
        if (_state == DemoState.LauncherUpdate)
        {
            progress.Report(new UpdateProgress(UpdatePhase.Downloading, 22_439_526, 40_474_214, 13_002_342.4,
                TimeSpan.FromSeconds(1.5), 0, 1, Brand.Current.Install.WmClass));
            await Task.Delay(Timeout.Infinite, ct);
        }
        if (_state == DemoState.LauncherUpdateFailed)
        {
            progress.Report(new UpdateProgress(UpdatePhase.Downloading, 9_437_184, 40_474_214, 13_002_342.4,
                TimeSpan.FromSeconds(2.5), 0, 1, Brand.Current.Install.WmClass));
            await Task.Yield();
            throw new UpdateException("Lost the connection while downloading the new launcher.");
        }
        await Phase(UpdatePhase.Downloading, 2.5, 40_474_214, 1, 0, progress, ct);
        // Returns false whenever it completes at all.
        return false;
    }

    private DemoGame? _game;
    private string? _gameDir;

    public IGameProcess Launch()
    {
        // Launching with nothing installed throws instead of returning a process.
        if (_installed is null) throw new UpdateException($"{Brand.Current.Name} isn't installed yet.");
        // Live games exit after 20 s, while frozen states keep one running forever. Each launch
        // replaces _game, so IsGameRunning tracks only the latest.
        _game = new DemoGame(_frozen ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(20));
        return _game;
    }

    public bool IsGameRunning => _game is { HasExited: false };

    private sealed class DemoGame : IGameProcess
    {
        public bool HasExited { get; private set; }
        public event EventHandler? Exited;

        public DemoGame(TimeSpan runFor)
        {
            // An infinite span starts no timer, so HasExited stays false and Exited never fires.
            if (runFor == Timeout.InfiniteTimeSpan) return;
            // Once the delay ends, the continuation sets HasExited and raises Exited; no token is
            // passed, so nothing stops it early.
            Task.Delay(runFor).ContinueWith(_ => { HasExited = true; Exited?.Invoke(this, EventArgs.Empty); });
        }
    }

    /// <summary>
    /// Fixed seed 7, so the same sequence of calls yields the same rate jitter and ping values on
    /// every run.
    /// </summary>
    private readonly Random _rng = new(7);

    public async Task<ServerStatus> PingServerAsync(ServerEndpoint server, CancellationToken ct = default)
    {
        // A brand without a server fails before any delay.
        if (Brand.Current.Server is null)
            return new ServerStatus(false, null, "This game has no server.");
        if (_state is DemoState.Offline or DemoState.OfflineNotInstalled)
        {
            // Only Live actually waits the 3 s the message names.
            if (!_frozen) await Task.Delay(3000, ct);
            return new ServerStatus(false, null,
                $"The {Brand.Current.Server.Name.ToLowerInvariant()} didn't answer within 3 seconds.");
        }
        // Live waits 180–379 ms and reports a latency of 33–44; frozen states report 38 with no
        // wait.
        if (!_frozen) await Task.Delay(180 + _rng.Next(200), ct);
        return new ServerStatus(true, _frozen ? 38 : 33 + _rng.Next(12), null);
    }

    public async Task MoveGameAsync(string newDir, IProgress<UpdateProgress> progress, CancellationToken ct = default)
    {
        // With nothing installed, a 2.5 s pass reports zero bytes and files; otherwise it reports
        // the full install size moving.
        await Phase(UpdatePhase.Applying, 2.5, _installed is null ? 0 : FullInstall,
            _installed is null ? 0 : FullFiles, 0, progress, ct);
        // GameDir then returns this new location; the folder name differs between Windows and
        // Linux.
        Settings.GameDir = Path.Combine(newDir,
            OperatingSystem.IsWindows() ? Brand.Current.Install.WindowsDir : Brand.Current.Install.LinuxDir);
    }

    public void OpenFolder(string which) { }
    public async Task UninstallAsync(CancellationToken ct = default)
    {
        // Frozen states skip the wait; either way, the game then counts as not installed, so
        // Installed becomes null and Launch throws.
        await Task.Delay(_frozen ? 0 : 1200, ct);
        _installed = null;
    }

    public Task<IReadOnlyList<OtherGame>> OtherGamesAsync(CancellationToken ct = default)
    {
        // Every other state gets an empty list.
        if (_state is not (DemoState.Live or DemoState.OtherGames or DemoState.OtherGamesSwitching))
            return Task.FromResult<IReadOnlyList<OtherGame>>(Array.Empty<OtherGame>());
        var all = new List<OtherGame>();
        // Every catalog game but this one's own brand.
        if (!string.Equals(Brand.Current.Slug, "valvalix", StringComparison.OrdinalIgnoreCase))
            all.Add(new OtherGame(new CatalogGame("valvalix", "Valvalix", "Claim the valley. Survive the winter.",
                "https://valley-game.example/", "#FF8C26", 10, "live",
                new[] { "https://valley-game.example/" },
                new BrandInstall("Valvalix", "valvalix", "SelroNor.exe", "selronor", "valvalix", "SelroNor", "Valvalix"),
                new CatalogCard("games/valvalix/card.png", "")),
                true, IfExists("/hq/projects/dev/games/valvalix/launcher/brands/valvalix/card.png")));
        // The same case-insensitive slug test as above, so the current brand never lists itself.
        if (!string.Equals(Brand.Current.Slug, "scrumble", StringComparison.OrdinalIgnoreCase))
            all.Add(new OtherGame(new CatalogGame("scrumble", "Scrumble", "Sprint the meadow. Survive together.",
                "https://studio-games.example/games/scrumble/", "#FFC83D", 20, "live",
                new[] { "https://valley-game.example/games/scrumble/" },
                new BrandInstall("Scrumble", "scrumble", "ScrumbleLauncher.exe", "scrumble-launcher", "scrumble", "ScrumbleLauncher", "Scrumble"),
                new CatalogCard("games/scrumble/card.png", "")),
                true, IfExists("/hq/projects/dev/games/scrumble/playtest/brand/card.png")));
        // One that isn't installed, so that state shows too.
        all.Add(new OtherGame(new CatalogGame("gear-to-glory", "Gear to Glory", "Build your company. Chase your legend.",
            "https://studio-games.example/games/", "#60A5FA", 30, "live",
            new[] { "https://valley-game.example/games/gear-to-glory/" },
            new BrandInstall("Gear to Glory", "gear-to-glory", "GearToGloryLauncher.exe", "gear-to-glory-launcher", "gear-to-glory", "GearToGloryLauncher", "Gear to Glory"),
            new CatalogCard("games/gear-to-glory/card.png", "")),
            false, null));
        // Entries keep the order in which they were added; the final one is the only entry flagged
        // as not installed.
        return Task.FromResult<IReadOnlyList<OtherGame>>(all);
    }

    /// <summary>The card art where it exists on this machine, else null.</summary>
    internal static string? IfExists(string path) => File.Exists(path) ? path : null;

    public async Task SwitchToAsync(OtherGame game, IProgress<UpdateProgress> progress, CancellationToken ct = default)
    {
        if (_state == DemoState.OtherGamesSwitching)
        {
            // Frozen screenshot: a bar in flight.
            progress.Report(new UpdateProgress(UpdatePhase.Downloading, 9_529_458, 14_889_779, 23_697_817.6,
                TimeSpan.FromSeconds(1), 0, 1, game.Entry.Install.LinuxLauncherFile));
            await Task.Delay(Timeout.Infinite, ct);
        }
        // Outside the frozen state, a 1.8 s single-file download is reported and the method
        // returns.
        await Phase(UpdatePhase.Downloading, 1.8, 14_889_779, 1, 0, progress, ct);
    }

    public void Log(string message, Exception? ex = null) =>
        Trace.WriteLine("demo: " + message + (ex is null ? "" : ": " + ex));
}

/// <summary>Patch notes for the demo.</summary>
public static class DemoNotes
{
    /// <summary>
    /// Invariant culture makes the parse independent of the machine's locale.
    /// </summary>
    private static DateTimeOffset At(string iso) =>
        DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture);

    /// <summary>
    /// Kept newest first; Latest and Installed both index and skip into this order.
    /// </summary>
    public static readonly IReadOnlyList<ReleaseNote> Releases = new[]
    {
        new ReleaseNote("0.3", At("2026-07-16T00:00:00Z"), "Multiplayer on the valley server", new[]
        {
            "Play online: rooms with a five-letter code, chat and team picks.",
            "Lost your connection? Rejoin the match and take your clan back.",
            "Watch any room live, with a caster bar for the crowd.",
            "Archers on high ground now reach farther.",
            "Lakes and bridges reshaped: crossings are fewer, and they matter.",
        }),
        new ReleaseNote("0.2", At("2026-07-10T00:00:00Z"), "The ambush, rebuilt", new[]
        {
            "Ambushes spring harder, and the bait turns back in time.",
            "Riders break off when they're hit instead of dying in place.",
            "Soldiers clearing a region now hunt its villagers anywhere in it.",
            "Grouped units keep together on the march.",
        }),
        new ReleaseNote("0.1", At("2026-07-01T00:00:00Z"), "The first valley", new[]
        {
            "Villagers band together against a lone soldier.",
            "Fleets sail together; a ship under attack breaks off.",
            "Population capped at 60: plan your beds.",
            "Wildlife is rarer, and walkers stay out of unknown land.",
        }),
    };
}
