/*
 * Installs a release into an empty game folder through the engine. It checks that every file
 * matches its manifest hash and that the state goes from not installed to up to date. SyncProgress
 * collects the phases reported along the way, so their order can be checked.
 */
using Valvalix.Patch;

namespace Valvalix.Tests;

public sealed class InstallTests
{
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task InstallFromNothingBuildsTheFilesAndThenIsUpToDate()
    {
        using var rig = new Rig();
        var v1 = rig.Publish("1.0.0", rig.Folder("v1", ("data/big.bin", Rig.Random(3_000_000, 1))));
        using var engine = rig.Engine();

        var check = await engine.CheckAsync(Ct);
        Assert.Equal(GameState.NotInstalled, check.State);
        Assert.True(check.DownloadBytes > 0);

        var phases = new List<UpdatePhase>();
        // SyncProgress records each phase in the order it is reported, so the last entry must be
        // Done.
        await engine.UpdateAsync(false, new SyncProgress(p => phases.Add(p.Phase)), Ct);

        foreach (var f in v1.Files) Assert.Equal(f.Sha256, Hex.Sha256File(Path.Combine(rig.GameDir, f.Path)));
        Assert.Contains(UpdatePhase.Downloading, phases);
        Assert.Equal(UpdatePhase.Done, phases[^1]);
        Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
    }
}

/// <summary>Reports on the caller's thread, so a test sees every report before the call returns.</summary>
sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value)
    {
        // The lock stops reports from different threads from adding to the caller's list at the
        // same time.
        lock (this) report(value);
    }
}
