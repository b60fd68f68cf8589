/*
 * Builds a throwaway world for engine tests: a temp root holding a release store that StoreServer
 * serves over loopback, a home folder laid out as the launcher's, and a factory for engines wired
 * to both. The engine's HTTP handler logs each request path, and its default process starter logs
 * each start and runs true instead of the game. Free disk space comes from a field that tests can
 * lower. Folder, Publish, Launchers and PublishCatalog write sources under src and publish them
 * into the store, before an engine is asked to check or update.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Valvalix.Patch;
using Valvalix.Stubs;

namespace Valvalix.Tests;

/// <summary>
/// A release store published by the stand-in's own code into a temp folder and served on loopback, a launcher's folders
/// beside it, and an engine on both. Every request the engine makes is counted.
/// </summary>
sealed class Rig : IDisposable
{
    /// <summary>
    /// This is the key a test game server must hold for a ping to come back online, read from the
    /// loaded brand.
    /// </summary>
    public static string ServerKey => Brand.Current.Server!.ConnectionKey;

    /// <summary>
    /// As a module initializer this runs once, when the test assembly loads, before any test, so
    /// every engine and layout sees the temp data home and the loaded brand.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // No test touches the real home: every layout a test doesn't name lands here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("valvalix-home-").FullName);
        // The launcher's own brand, as SelroNor embeds it.
        Brand.Current = Brand.LoadFromAssembly(typeof(SelroNor.App).Assembly, "brand/brand.json");
    }

    /// <summary>
    /// Each rig gets its own temp root, and Dispose deletes it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("valvalix-test-").FullName;
    public readonly StoreServer Server;
    public readonly ConcurrentQueue<string> Requests = new();
    public readonly ConcurrentQueue<ProcessStartInfo> Started = new();
    /// <summary>
    /// This is the free space FakeDisk reports for every path; tests lower it to force a shortage.
    /// </summary>
    public long Free = long.MaxValue / 4;

    public Rig() => Server = new StoreServer(Store);

    public string Store => Path.Combine(Root, "store");
    /// <summary>
    /// Each access builds a new layout rooted at home; GameDir is that layout's default game
    /// folder.
    /// </summary>
    public InstallLayout Layout => new(Path.Combine(Root, "home"), "selronor");
    public string GameDir => Layout.DefaultGameDir;
    /// <summary>
    /// Counts only the chunk downloads among all request paths recorded so far.
    /// </summary>
    public int ChunkRequests => Requests.Count(p => p.Contains("/chunks/"));

    /// <summary>A folder of game files: a start script and whatever else is given.</summary>
    public string Folder(string name, params (string Path, byte[] Bytes)[] files)
    {
        var dir = Path.Combine(Root, "src", name);
        Directory.CreateDirectory(dir);
        // The start script writes its arguments to its own path plus .args, then sleeps a second,
        // so a started game stays running for a moment.
        File.WriteAllText(Path.Combine(dir, "valvalix.sh"), "#!/bin/sh\necho \"$@\" > \"$0.args\"\nsleep 1\n");
        // 0b111_101_101 is rwxr-xr-x, which makes the script executable.
        File.SetUnixFileMode(Path.Combine(dir, "valvalix.sh"), (UnixFileMode)0b111_101_101);
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllBytes(Path.Combine(dir, path), bytes);
        }
        return dir;
    }

    /// <summary>
    /// Every release is Linux on the live channel, with --fullscreen as its launch arg and a
    /// loopback server; only a game release names valvalix.sh as its executable.
    /// </summary>
    public Manifest Publish(string version, string folder, Product product = Product.Game) =>
        StorePublisher.PublishRelease(Store, folder, new ReleaseSpec(product, Platform.Linux, "live", version,
            product == Product.Game ? "valvalix.sh" : null, ["--fullscreen"], new ServerEndpoint("127.0.0.1", 9050),
            new ReleaseNote(version, DateTimeOffset.UtcNow, "Release " + version, ["A change."])));

    /// <summary>The installed launcher a self-update replaces, and a newer one of <paramref name="bytes"/> filed as release 1.1.0.</summary>
    public (string Exe, Manifest Newer) Launchers(byte[] bytes)
    {
        // The old exe holds text that differs from the new bytes, so a replacement shows up in its
        // hash.
        var exe = Path.Combine(Root, "installed", "selronor");
        var src = Path.Combine(Root, "src", "launcher");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        Directory.CreateDirectory(src);
        File.WriteAllText(exe, "the old launcher");
        File.WriteAllBytes(Path.Combine(src, "selronor"), bytes);
        return (exe, Publish("1.1.0", src, Product.Launcher));
    }

    /// <summary>The signed catalog of these games, in this order, each with the same card; returns the card's file.</summary>
    public string PublishCatalog(params (string Slug, string LauncherFile)[] games)
    {
        var src = Path.Combine(Root, "catalog-src");
        Directory.CreateDirectory(src);
        var card = Path.Combine(src, "card.png");
        File.WriteAllBytes(card, Random(1000, 9));
        // Order counts up from 1 in the given sequence, and every entry points at the same
        // card.png.
        string Game(string slug, string file, int order) => $$"""
            { "slug": "{{slug}}", "name": "{{slug}}", "tagline": "t", "page": "https://example.com/", "accent": "#FFC83D", "order": {{order}},
              "channel": "live", "storeUrls": ["{{slug}}/"], "card": { "path": "card.png", "sha256": "" },
              "install": { "windowsDir": "{{slug}}", "linuxDir": "{{slug}}", "windowsLauncherExe": "{{slug}}.exe", "linuxLauncherFile": "{{file}}",
                           "linuxDesktopId": "{{slug}}", "wmClass": "Other", "windowsShortcut": "{{slug}}" } }
            """;
        File.WriteAllText(Path.Combine(src, "games.json"), $$"""
            { "schema": 1, "published": "2026-12-01T00:00:00Z", "games": [ {{string.Join(", ", games.Select((g, i) => Game(g.Slug, g.LauncherFile, i + 1)))}} ] }
            """);
        // The catalog is published into the store with the server's URL as its base.
        StorePublisher.PublishCatalog(Store, Path.Combine(src, "games.json"), Server.Url);
        return card;
    }

    /// <summary>Publishes a release of a big file and a small one, and installs it.</summary>
    public async Task<Manifest> InstallAsync(LauncherEngine engine, string version = "1.0.0")
    {
        // old.txt is here so that a later release without it can show that dropped files are
        // removed.
        var m = Publish(version, Folder(version, ("data/big.bin", Random(6_000_000, 1)), ("data/old.txt", "old"u8.ToArray())));
        await engine.UpdateAsync(false, null!, TestContext.Current.CancellationToken);
        return m;
    }

    /// <summary>
    /// Options not given fall back to the recording starter, the rig's server and catalog, the
    /// counting handler and a 10 ms retry delay.
    /// </summary>
    public LauncherEngine Engine(Action<string>? hook = null, int parallelism = 4, string? launcherExe = null, IReadOnlyList<string>? baseUrls = null,
        DesktopPaths? desktop = null, Func<ProcessStartInfo, Process?>? start = null) => new(new EngineOptions
    {
        Platform = Platform.Linux,
        Layout = Layout,
        Desktop = desktop,
        LauncherVersion = "1.0.0",
        Disk = new FakeDisk(this),
        LauncherExe = launcherExe,
        StartProcess = start ?? (info =>
        {
            Started.Enqueue(info);
            // true exits at once, so callers get a real Process without any game running.
            return Process.Start("true");
        }),
        BaseUrls = baseUrls ?? [Server.Url],
        CatalogUrls = [Server.Url + "catalog.json"],
        HttpHandler = new Counting(this),
        RetryDelay = TimeSpan.FromMilliseconds(10),
        Parallelism = parallelism,
        Hook = hook,
    });

    /// <summary>
    /// A given size and seed always give the same bytes, which lets tests rebuild a release's file
    /// contents.
    /// </summary>
    public static byte[] Random(int size, int seed)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public void Dispose()
    {
        Server.Dispose();
        FileOps.TryDeleteDirectory(Root);
    }

    /// <summary>
    /// Wraps a real sockets handler and logs each request's path before passing the request on; the
    /// queue is concurrent because downloads run in parallel.
    /// </summary>
    sealed class Counting(Rig rig) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            rig.Requests.Enqueue(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Every path reports the rig's current free space and the root volume.
    /// </summary>
    sealed class FakeDisk(Rig rig) : IDiskSpace
    {
        public long FreeBytes(string path) => rig.Free;
        public string VolumeRoot(string path) => "/";
    }
}
