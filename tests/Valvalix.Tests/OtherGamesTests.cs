using Valvalix.Patch;
using Valvalix.Stubs;

namespace Valvalix.Tests;

public sealed class OtherGamesTests
{
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task TheCatalogListsTheOtherGamesAndSwitchingFetchesOrOpensTheirLauncher()
    {
        using var rig = new Rig();
        var src = Path.Combine(rig.Root, "catalog-src");
        Directory.CreateDirectory(src);
        File.WriteAllBytes(Path.Combine(src, "card.png"), Rig.Random(1000, 9));
        string Game(string slug, string file, int order) => $$"""
            { "slug": "{{slug}}", "name": "{{slug}}", "tagline": "t", "page": "https://example.com/", "accent": "#FFC83D", "order": {{order}},
              "channel": "live", "storeUrls": ["{{slug}}/"], "card": { "path": "card.png", "sha256": "" },
              "install": { "windowsDir": "{{slug}}", "linuxDir": "{{slug}}", "windowsLauncherExe": "{{slug}}.exe", "linuxLauncherFile": "{{file}}",
                           "linuxDesktopId": "{{slug}}", "wmClass": "Other", "windowsShortcut": "{{slug}}" } }
            """;
        File.WriteAllText(Path.Combine(src, "games.json"), $$"""
            { "schema": 1, "published": "2026-12-01T00:00:00Z", "games": [ {{Game("valvalix", "selronor", 1)}}, {{Game("scrumble", "scrumble-launcher", 2)}}, {{Game("gear", "gear-launcher", 3)}} ] }
            """);
        StorePublisher.PublishCatalog(rig.Store, Path.Combine(src, "games.json"), rig.Server.Url);
        var launcher = Path.Combine(rig.Root, "src", "scrumble");
        Directory.CreateDirectory(launcher);
        File.WriteAllBytes(Path.Combine(launcher, "scrumble-launcher"), Rig.Random(300_000, 10));
        var published = StorePublisher.PublishRelease(Path.Combine(rig.Store, "scrumble"), launcher, new ReleaseSpec(Product.Launcher, Platform.Linux, "live", "2.0.0"));
        using var engine = rig.Engine();

        var games = await engine.OtherGamesAsync(Ct);

        Assert.Equal(["scrumble", "gear"], games.Select(g => g.Entry.Slug));
        Assert.All(games, g => Assert.False(g.Installed));
        Assert.Equal(Hex.Sha256File(Path.Combine(src, "card.png")), Hex.Sha256File(games[0].CardFile!));

        await engine.SwitchToAsync(games[0], null!, Ct);
        var started = rig.Started.Last().FileName;
        Assert.StartsWith(rig.Layout.StateDir, started);
        Assert.Equal(published.Files[0].Sha256, Hex.Sha256File(started));

        var installed = InstallLayout.ForBrand(games[1].Entry.Install, Platform.Linux).LauncherExe;
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        File.WriteAllText(installed, "#!/bin/sh\n");
        var gear = (await engine.OtherGamesAsync(Ct))[1];
        Assert.True(gear.Installed);
        await engine.SwitchToAsync(gear, null!, Ct);
        Assert.Equal(installed, rig.Started.Last().FileName);
    }
}
