using Valvalix.Patch;

namespace Valvalix.Tests;

/// <summary>Moving the game folder and uninstalling, through the engine.</summary>
public sealed class FolderTests
{
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Every file is compared by hash, not just found.
    /// </summary>
    static void AssertHolds(Manifest m, string dir)
    {
        foreach (var f in m.Files) Assert.Equal(f.Sha256, Hex.Sha256File(Path.Combine(dir, f.Path)));
    }

    [Fact]
    public async Task MoveRenamesTheFolderAndTheNextStartFindsIt()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        var m = await rig.InstallAsync(engine);
        var to = Path.Combine(rig.Root, "elsewhere", "game");

        await engine.MoveGameAsync(to, null!, Ct);

        AssertHolds(m, to);
        // The old folder is gone, so the files were moved, not copied.
        Assert.False(Directory.Exists(rig.GameDir));
        // A new engine reads the folder back from the saved settings.
        using var next = rig.Engine();
        Assert.Equal(to, next.GameDir);
        Assert.Equal(GameState.UpToDate, (await next.CheckAsync(Ct)).State);
    }

    [Fact]
    public async Task MoveToAnotherDriveCopiesAndVerifies()
    {
        // /dev/shm is usually a memory file system apart from the temp folder; without it there is
        // no second file system to move to.
        if (!Directory.Exists("/dev/shm")) Assert.Skip("no second file system here");
        using var rig = new Rig();
        using var engine = rig.Engine();
        var m = await rig.InstallAsync(engine);
        // This lies outside Root, which Rig deletes, so the finally removes it; the GUID keeps
        // runs apart.
        var to = Path.Combine("/dev/shm", "valvalix-move-" + Guid.NewGuid().ToString("N"));
        try
        {
            await engine.MoveGameAsync(to, null!, Ct);

            AssertHolds(m, to);
            Assert.False(Directory.Exists(rig.GameDir));
            Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
        }
        finally { FileOps.TryDeleteDirectory(to); }
    }

    [Fact]
    public async Task MoveAdoptsAFolderThatAlreadyHoldsTheGame()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        var m = await rig.InstallAsync(engine);
        var copy = Path.Combine(rig.Root, "copy");
        foreach (var f in m.Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, f.Path))!);
            File.Copy(Path.Combine(rig.GameDir, f.Path), Path.Combine(copy, f.Path));
        }
        // Cleared so the count at the end covers only the move and the check; zero chunk requests
        // then means the copy was adopted without downloading.
        rig.Requests.Clear();

        await engine.MoveGameAsync(copy, null!, Ct);

        Assert.Equal(copy, engine.GameDir);
        // The original folder is left in place.
        Assert.True(Directory.Exists(rig.GameDir));
        Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
        Assert.Equal(0, rig.ChunkRequests);
    }

    [Fact]
    public async Task WithNothingInstalledMoveOnlySetsTheFolder()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        var to = Path.Combine(rig.Root, "chosen");

        await engine.MoveGameAsync(to, null!, Ct);

        Assert.Equal(to, engine.GameDir);
        Assert.Equal(to, StateFiles.LoadSettings(rig.Layout.SettingsFile, null).GameDir);
        // With nothing to move, the chosen folder is saved but not created.
        Assert.False(Directory.Exists(to));
    }

    [Fact]
    public async Task UninstallRemovesTheGameTheLauncherAndItsDesktopEntry()
    {
        using var rig = new Rig();
        var desktop = new DesktopPaths(Path.Combine(rig.Root, "applications"));
        DesktopIntegration.Install(rig.Layout, desktop, [1, 2, 3], EngineLog.For(rig.Layout.LogsDir, "launcher"));
        var entry = Path.Combine(desktop.Applications!, "valvalix.desktop");
        // The entry carries the brand's window class before the uninstall removes it.
        Assert.Contains("StartupWMClass=SelroNor", File.ReadAllText(entry));
        using var engine = rig.Engine(desktop: desktop);
        await rig.InstallAsync(engine);

        await engine.UninstallAsync(Ct);

        Assert.False(Directory.Exists(rig.GameDir));
        Assert.False(Directory.Exists(rig.Layout.Root));
        Assert.False(File.Exists(entry));
    }
}
