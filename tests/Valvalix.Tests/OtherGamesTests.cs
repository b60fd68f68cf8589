/*
 * Publishes a catalog of three games and a launcher release for one of them. It then checks that
 * the engine lists only the second and third entries and how switching behaves: an uninstalled
 * game's launcher is fetched into the state folder and started, while an installed one is started
 * from its install path.
 */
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
        var card = rig.PublishCatalog(("valvalix", "selronor"), ("scrumble", "scrumble-launcher"), ("gear", "gear-launcher"));
        var launcher = Path.Combine(rig.Root, "src", "scrumble");
        Directory.CreateDirectory(launcher);
        File.WriteAllBytes(Path.Combine(launcher, "scrumble-launcher"), Rig.Random(300_000, 10));
        // The scrumble launcher is published under store/scrumble, the folder its catalog entry's
        // relative storeUrls names.
        var published = StorePublisher.PublishRelease(Path.Combine(rig.Store, "scrumble"), launcher, new ReleaseSpec(Product.Launcher, Platform.Linux, "live", "2.0.0"));
        using var engine = rig.Engine();

        var games = await engine.OtherGamesAsync(Ct);

        Assert.Equal(["scrumble", "gear"], games.Select(g => g.Entry.Slug));
        Assert.All(games, g => Assert.False(g.Installed));
        // The listed card must be the same bytes as the one published.
        Assert.Equal(Hex.Sha256File(card), Hex.Sha256File(games[0].CardFile!));

        await engine.SwitchToAsync(games[0], null!, Ct);
        var started = rig.Started.Last().FileName;
        Assert.StartsWith(rig.Layout.StateDir, started);
        Assert.Equal(published.Files[0].Sha256, Hex.Sha256File(started));

        // A file at the brand's launcher path is what makes gear count as installed on the next
        // listing.
        var installed = InstallLayout.ForBrand(games[1].Entry.Install, Platform.Linux).LauncherExe;
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        File.WriteAllText(installed, "#!/bin/sh\n");
        var gear = (await engine.OtherGamesAsync(Ct))[1];
        Assert.True(gear.Installed);
        await engine.SwitchToAsync(gear, null!, Ct);
        Assert.Equal(installed, rig.Started.Last().FileName);
    }
}
