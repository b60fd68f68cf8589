// Stand-in tools: publish releases and the catalog into a store folder, serve it, and run the game server.
using Valvalix.Patch;
using Valvalix.Stubs;

var command = args.FirstOrDefault();
var options = new Dictionary<string, string>();
for (var i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string? fallback = null) =>
    options.TryGetValue(name, out var v) ? v : fallback ?? throw new ArgumentException($"--{name} is required.");

switch (command)
{
    case "publish":
    {
        var note = options.TryGetValue("note", out var n) && n.Split('|') is [var title, .. var items]
            ? new ReleaseNote(Opt("version"), DateTimeOffset.UtcNow, title, items) : null;
        var server = options.TryGetValue("server", out var s) && s.Split(':') is [var host, var port] ? new ServerEndpoint(host, int.Parse(port)) : null;
        var spec = new ReleaseSpec(Enum.Parse<Product>(Opt("product", "game"), true), Enum.Parse<Platform>(Opt("platform", "linux"), true),
            Opt("channel", "live"), Opt("version"), options.GetValueOrDefault("exe"), CommandLine.Split(options.GetValueOrDefault("args")), server, note);
        var m = StorePublisher.PublishRelease(Opt("store"), Opt("from"), spec);
        Console.WriteLine($"published {m.Target} {m.Version} on {m.Channel}: {m.Files.Count} files, {m.InstallBytes:N0} bytes");
        return 0;
    }
    case "catalog":
    {
        var c = StorePublisher.PublishCatalog(Opt("store"), Opt("games"), Opt("base"));
        Console.WriteLine($"published the catalog: {string.Join(", ", c.Games.Select(g => g.Slug))}");
        return 0;
    }
    case "serve":
    {
        using var store = new StoreServer(Opt("store"), int.Parse(Opt("port", "8080")));
        Console.WriteLine($"serving {Opt("store")} at {store.Url} (Ctrl+C stops)");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
    case "game-server":
    {
        using var server = new GameServer(int.Parse(Opt("port", "9050")), Opt("key"));
        Console.WriteLine($"game server on 127.0.0.1:{server.Port} (Ctrl+C stops)");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
    default:
        Console.Error.WriteLine("""
            usage: valvalix-stubs publish --store DIR --from DIR --version V [--product game|launcher] [--platform linux|windows]
                                          [--channel live] [--exe FILE] [--args "..."] [--server HOST:PORT] [--note "Title|item|item"]
                   valvalix-stubs catalog --store DIR --games FILE --base URL
                   valvalix-stubs serve --store DIR [--port 8080]
                   valvalix-stubs game-server --key KEY [--port 9050]
            """);
        return 2;
}
