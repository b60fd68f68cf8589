/*
 * Drives the engine end to end for launching the game, pinging a game server over UDP, saving
 * settings and throttling downloads, and opening folders. Every test builds its own Rig, so the
 * store, the folders and the recorded process starts are never shared between tests. Where a test
 * needs an install or saved settings, a first engine makes them and is disposed before the engine
 * under test is built.
 */
using System.Diagnostics;
using Valvalix.Patch;
using Valvalix.Stubs;

namespace Valvalix.Tests;

/// <summary>Playing, the server line, the settings, and the folders, through the engine.</summary>
public sealed class GameTests
{
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task LaunchStartsTheReleaseExeWithItsArgsAndTheSettingsArgsAndSeesItExit()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1"));
        using (var installer = rig.Engine()) await installer.UpdateAsync(false, null!, Ct);
        // The real Process.Start replaces the rig's recorder so the script actually runs: it
        // writes its arguments to valvalix.sh.args beside itself and sleeps a second, which gives
        // the running checks below a window to run.
        using var engine = rig.Engine(start: Process.Start);
        engine.Settings.LaunchArgs = "--name \"Two Words\"";

        // While that first game is still running, a second Launch must throw, so IsGameRunning and
        // the refusal are checked before waiting for the exit.
        var game = engine.Launch();
        var exited = new TaskCompletionSource();
        game.Exited += (_, _) => exited.TrySetResult();
        Assert.True(engine.IsGameRunning);
        Assert.Throws<UpdateException>(() => engine.Launch());
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), Ct);

        Assert.False(engine.IsGameRunning);
        // The release's own args come first (--fullscreen from Rig.Publish), then the settings
        // args split with their quotes dropped; echo joins them with spaces, so the quoted "Two
        // Words" ends up as two words.
        Assert.Equal("--fullscreen --name Two Words", File.ReadAllText(Path.Combine(rig.GameDir, "valvalix.sh.args")).Trim());
        // Once the game has exited, its running marker file is gone.
        Assert.False(File.Exists(rig.Layout.GameRunningFile));
    }

    [Fact]
    public async Task ThePingIsOnlineWithTheKeyAndOfflineWithAnotherOrNoServer()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();
        using var right = new GameServer(0, Rig.ServerKey);
        using var wrong = new GameServer(0, "another key");

        var online = await engine.PingServerAsync(new ServerEndpoint("127.0.0.1", right.Port), Ct);
        var refused = await engine.PingServerAsync(new ServerEndpoint("127.0.0.1", wrong.Port), Ct);
        // A port just released by FreeUdpPort has no listener, and a .invalid host never resolves,
        // so both must report offline with some problem text.
        var nobody = await engine.PingServerAsync(new ServerEndpoint("127.0.0.1", FreeUdpPort()), Ct);
        var noHost = await engine.PingServerAsync(new ServerEndpoint("no-such-host.invalid", 9050), Ct);

        Assert.True(online.Online);
        // A null PingMs becomes 0 and fails the range check.
        Assert.InRange(online.PingMs ?? 0, 1, 3000);
        Assert.False(refused.Online);
        Assert.Equal("The valley server refused this launcher's key.", refused.Problem);
        Assert.False(nobody.Online);
        Assert.NotNull(nobody.Problem);
        Assert.False(noHost.Online);
        Assert.NotNull(noHost.Problem);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused IPv4 UDP port; the socket closes on return, so the
    /// number can be handed to a ping.
    /// </summary>
    static int FreeUdpPort()
    {
        using var probe = new System.Net.Sockets.UdpClient(0, System.Net.Sockets.AddressFamily.InterNetwork);
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task TheDownloadLimitIsSavedAndSlowsTheDownloadToIt()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1", ("data/big.bin", Rig.Random(512 * 1024, 7))));
        using (var first = rig.Engine())
        {
            first.Settings.DownloadLimitKBps = 256;
            first.Settings.CloseOnLaunch = true;
            // A first engine saves these settings, and a fresh engine must read them back, which
            // shows they were persisted.
            first.SaveSettings();
        }
        using var engine = rig.Engine();
        Assert.Equal(256, engine.Settings.DownloadLimitKBps);
        Assert.True(engine.Settings.CloseOnLaunch);

        var clock = Stopwatch.StartNew();
        await engine.UpdateAsync(false, null!, Ct);

        // 512 KB at 256 KB/s: two seconds, less the burst allowed at the start.
        Assert.InRange(clock.Elapsed.TotalSeconds, 1.6, 10);
    }

    [Fact]
    public void OpenFolderOpensOnlyTheGameAndLogsFolders()
    {
        using var rig = new Rig();
        using var engine = rig.Engine();

        engine.OpenFolder("game");
        engine.OpenFolder("logs");

        // Each named folder opens as a single xdg-open call with the folder as its only argument;
        // any other string throws ArgumentException.
        Assert.Equal([("xdg-open", rig.GameDir), ("xdg-open", rig.Layout.LogsDir)], rig.Started.Select(s => (s.FileName, s.ArgumentList.Single())));
        Assert.Throws<ArgumentException>(() => engine.OpenFolder("/etc"));
    }
}
