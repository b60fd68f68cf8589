/*
 * Exercises the engine's update path against a Rig's served store: incremental updates, resuming
 * after cancellation, repair, finishing an apply cut short, refusing for disk space or bad
 * manifests, starting offline and replacing the launcher. The Hook option lets a test cancel or
 * throw at named points in the middle of an update. The rig's request log counts chunk downloads
 * to show what was fetched and what was not.
 */
using System.Text.Json.Nodes;
using Valvalix.Patch;
using Valvalix.Stubs;

namespace Valvalix.Tests;

/// <summary>Updating, pausing, repairing and finishing an update, through the engine against the served stand-in store.</summary>
public sealed class UpdateTests
{
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task UpdateFetchesOnlyChangedChunksAndRemovesDroppedFiles()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        var v1 = await rig.InstallAsync(engine);

        // Same seed as the installed big.bin, with 2000 bytes overwritten at offset 3,000,000, so
        // only the chunks around that spot change.
        var big = Rig.Random(6_000_000, 1);
        Rig.Random(2000, 2).CopyTo(big, 3_000_000);
        var v2 = rig.Publish("2.0.0", rig.Folder("v2", ("data/big.bin", big), ("data/new.txt", "new"u8.ToArray())));
        var had = v1.Files.SelectMany(f => f.Chunks).Select(c => c.H).ToHashSet();
        // The distinct chunk hashes that v1 lacks: an incremental update must make exactly this
        // many chunk requests.
        var changed = v2.Files.SelectMany(f => f.Chunks).Select(c => c.H).Where(h => !had.Contains(h)).Distinct().Count();
        // Cleared so that only requests made by the update are counted.
        rig.Requests.Clear();

        var check = await engine.CheckAsync(Ct);
        Assert.Equal(GameState.UpdateAvailable, check.State);
        Assert.Equal("1.0.0", check.InstalledVersion);
        await engine.UpdateAsync(false, null!, Ct);

        Assert.InRange(changed, 1, 3);
        Assert.Equal(changed, rig.ChunkRequests);
        // old.txt isn't in v2, so the update deletes it.
        Assert.False(File.Exists(Path.Combine(rig.GameDir, "data/old.txt")));
        Assert.Equal(Hex.Sha256(big), Hex.Sha256File(Path.Combine(rig.GameDir, "data/big.bin")));
        Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
    }

    [Fact]
    public async Task APausedDownloadResumesWithoutFetchingAnythingTwice()
    {
        using var rig = new Rig();
        using var pause = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        var v1 = rig.Publish("1.0.0", rig.Folder("v1", ("data/big.bin", Rig.Random(6_000_000, 3))));
        // The hook cancels once the first chunk has downloaded; with parallelism 1 exactly one
        // chunk request has been made at that point.
        using var engine = rig.Engine(hook: p => { if (p.StartsWith("chunk-downloaded:")) pause.Cancel(); }, parallelism: 1);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.UpdateAsync(false, null!, pause.Token));
        Assert.Equal(1, rig.ChunkRequests);
        await engine.UpdateAsync(false, null!, Ct);

        // The resumed run fetches only the rest: the total equals the number of distinct chunks,
        // so the first chunk was kept and not fetched again.
        Assert.Equal(v1.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.H).Count(), rig.ChunkRequests);
        Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
    }

    [Fact]
    public async Task RepairFindsADamagedFileAndFetchesItAgain()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        var v1 = await rig.InstallAsync(engine);
        var big = Path.Combine(rig.GameDir, "data/big.bin");
        // 64 zero bytes at offset 100 damage one chunk of the installed file.
        using (var fs = File.OpenWrite(big)) { fs.Position = 100; fs.Write(new byte[64]); }
        rig.Requests.Clear();

        // Passing true asks for a repair, which must find the damaged chunk and fetch it again.
        await engine.UpdateAsync(true, null!, Ct);

        Assert.Equal(v1.Files.Single(f => f.Path == "data/big.bin").Sha256, Hex.Sha256File(big));
        Assert.Equal(1, rig.ChunkRequests);
    }

    [Fact]
    public async Task AnApplyCutShortIsFinishedByTheNextCheck()
    {
        using var rig = new Rig();
        var v1 = rig.Publish("1.0.0", rig.Folder("v1", ("data/big.bin", Rig.Random(300_000, 4))));
        // Throwing from the hook once data/big.bin has been moved cuts the apply short, and the
        // error must say the update will finish next time.
        using (var cut = rig.Engine(hook: p => { if (p == "moved:data/big.bin") throw new IOException("power cut"); }))
        {
            var e = await Assert.ThrowsAsync<UpdateException>(() => cut.UpdateAsync(false, null!, Ct));
            Assert.Contains("finish it the next time", e.Message);
        }
        // The start script is not in place yet, so the game folder is only half applied.
        Assert.False(File.Exists(Path.Combine(rig.GameDir, "valvalix.sh")));

        // A fresh engine's check alone must finish the pending apply and report up to date.
        using var next = rig.Engine();
        var check = await next.CheckAsync(Ct);

        Assert.Equal(GameState.UpToDate, check.State);
        foreach (var f in v1.Files) Assert.Equal(f.Sha256, Hex.Sha256File(Path.Combine(rig.GameDir, f.Path)));
    }

    [Fact]
    public async Task ShortDiskSpaceIsShownAndRefused()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1", ("data/big.bin", Rig.Random(300_000, 5))));
        // 100,000 free bytes is less than the 300,000-byte file needs.
        rig.Free = 100_000;
        using var engine = rig.Engine();

        var check = await engine.CheckAsync(Ct);
        Assert.True(check.DiskBytesNeeded > check.DiskBytesFree);
        var e = await Assert.ThrowsAsync<UpdateException>(() => engine.UpdateAsync(false, null!, Ct));
        Assert.Contains("of free space", e.Message);
        // The refusal comes before the game folder is created.
        Assert.False(Directory.Exists(rig.GameDir));
    }

    [Fact]
    public async Task ABadReleaseIsRefusedWithItsSentenceAndTheGameIsUntouched()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        await rig.InstallAsync(engine, "2.0.0");
        // The served manifest is overwritten in place; Edit re-signs each change, so only the
        // first case fails on its signature.
        var file = Path.Combine(rig.Store, "game-linux", "live", "manifest.json");
        var good = File.ReadAllBytes(file);
        void Edit(Action<JsonNode> change)
        {
            var node = JsonNode.Parse(good)!;
            change(node);
            StorePublisher.WriteSigned(file, System.Text.Encoding.UTF8.GetBytes(node.ToJsonString()));
        }
        // A key other than the store's, used to sign the first bad case.
        using var otherKey = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);

        var cases = new (Action Serve, string Sentence)[]
        {
            (() => StorePublisher.WriteSigned(file, good, otherKey), "failed its signature check"),
            (() => Edit(n => n["product"] = "Launcher"), "sent the wrong release"),
            (() => Edit(n => n["schema"] = 2), "needs a newer launcher"),
            (() => Edit(n => n["files"]![0]!["size"] = 1), "is not valid"),
        };
        // Each bad manifest must show as Broken with its sentence, keep 2.0.0 as the installed
        // version, and make UpdateAsync throw with the same sentence.
        foreach (var (serve, sentence) in cases)
        {
            serve();
            var check = await engine.CheckAsync(Ct);
            Assert.Equal(GameState.Broken, check.State);
            Assert.Contains(sentence, check.Problem);
            Assert.Equal("2.0.0", check.InstalledVersion);
            Assert.Contains(sentence, (await Assert.ThrowsAsync<UpdateException>(() => engine.UpdateAsync(false, null!, Ct))).Message);
        }

        // A valid but older release counts as up to date, and an update refuses to go back to it,
        // leaving the installed files in place.
        rig.Publish("1.0.0", rig.Folder("old"));
        Assert.Equal(GameState.UpToDate, (await engine.CheckAsync(Ct)).State);
        Assert.Contains("older than the installed 2.0.0", (await Assert.ThrowsAsync<UpdateException>(() => engine.UpdateAsync(false, null!, Ct))).Message);
        Assert.True(File.Exists(Path.Combine(rig.GameDir, "data/big.bin")));
    }

    [Fact]
    public async Task AnUnreachableStoreIsOfflineAndTheGameStillStarts()
    {
        using var rig = new Rig();
        using (var online = rig.Engine()) await rig.InstallAsync(online);
        // Only the base URL differs from the engine that installed, so this check can't reach the
        // store.
        using var engine = rig.Engine(baseUrls: ["http://127.0.0.1:9/"]);

        var check = await engine.CheckAsync(Ct);

        Assert.Equal(GameState.Offline, check.State);
        Assert.Equal("Can't reach the Valvalix servers.", check.Problem);
        Assert.Equal("1.0.0", check.InstalledVersion);
        // Launch still works from the installed record.
        engine.Launch();
        var started = rig.Started.Last();
        // The script must appear either as the started file or among its arguments.
        Assert.Contains(started.ArgumentList.Prepend(started.FileName), a => a.EndsWith("valvalix.sh"));
    }

    [Fact]
    public async Task ANewerLauncherReplacesTheInstalledOneAndRestartsIt()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("game"));
        var newer = Rig.Random(500_000, 6);
        // The installed exe holds old text, and release 1.1.0 is newer than the engine's
        // LauncherVersion of 1.0.0.
        var exe = rig.Launchers(newer).Exe;
        using var engine = rig.Engine(launcherExe: exe);

        Assert.True((await engine.CheckAsync(Ct)).LauncherUpdateAvailable);
        Assert.True(await engine.UpdateLauncherAndRestartAsync(null!, Ct));

        Assert.Equal(Hex.Sha256(newer), Hex.Sha256File(exe));
        var started = rig.Started.Last();
        Assert.Equal(exe, started.FileName);
        // The restarted launcher gets --updated as its only argument.
        Assert.Equal(["--updated"], started.ArgumentList);
        // After the replacement, a check no longer reports a newer launcher.
        Assert.False((await engine.CheckAsync(Ct)).LauncherUpdateAvailable);
    }
}
