/*
 * Tests that drive the launcher window headlessly. Each test builds a window around a view model
 * made from a demo state, a launch-option parse error, launch options, or an engine over a local
 * release store. It then acts through clicks, keys or commands and polls with Until until the view
 * model or its controls reach the expected screen. WindowTests run on the demo engine. LiveTests
 * publish releases into a Rig and run the real engine, and also start the shot mode as a separate
 * process. Two pieces of process-wide state are set inside tests and reset before they end:
 * AnimClock.ReduceMotion and the CDN environment variable.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using SelroNor.Controls;
using SelroNor.Demo;
using SelroNor.ViewModels;
using SelroNor.Views;
using Valvalix.Patch;

namespace Valvalix.Tests;

/// <summary>The window's jobs, through MainWindow and MainViewModel on the demo engine.</summary>
public sealed class WindowTests
{
    [AvaloniaFact]
    public async Task EveryDemoStateOpensTheScreenItNamesAndABadOneNamesTheGoodOnes()
    {
        // One check per demo state. Each predicate tests what that state must put on screen, so a
        // state that opens the wrong view, or the right view with wrong details such as DiskFull's
        // space texts, fails here.
        var expected = new Dictionary<DemoState, Func<Shown, bool>>
        {
            [DemoState.Checking] = s => s.Vm.View == LauncherView.Checking,
            [DemoState.NotInstalled] = s => s.Vm.View == LauncherView.NotInstalled,
            [DemoState.Downloading] = s => s.Vm.View == LauncherView.Downloading && s.Vm.ShowTransfer,
            [DemoState.Paused] = s => s.Vm.View == LauncherView.Paused,
            [DemoState.UpdateAvailable] = s => s.Vm.View == LauncherView.UpdateAvailable,
            [DemoState.UpToDate] = s => s.Vm.View == LauncherView.UpToDate,
            [DemoState.Running] = s => s.Vm.View == LauncherView.Running,
            [DemoState.Offline] = s => s.Vm.View == LauncherView.Offline,
            [DemoState.OfflineNotInstalled] = s => s.Vm.View == LauncherView.OfflineNotInstalled,
            [DemoState.DiskFull] = s => s.Vm.View == LauncherView.DiskFull && !s.Vm.GoEnabled && s.Vm.GoSub == "Needs 1.5 GB more space"
                && s.Vm.StatusText.StartsWith("Needs 2.6 GB free") && s.Vm.StatusActionText == "Move…",
            [DemoState.Error] = s => s.Vm.View == LauncherView.Error,
            [DemoState.LauncherUpdate] = s => s.Vm.IsLauncherUpdate && !s.Vm.HasLauncherUpdateProblem,
            [DemoState.LauncherUpdateFailed] = s => s.Vm.HasLauncherUpdateProblem,
            [DemoState.Settings] = s => s.Find<SettingsView>().IsVisible,
            [DemoState.Uninstall] = s => s.Find<DialogHost>("Dialogs").Contains(s.Find<ConfirmUninstallView>()),
            [DemoState.OtherGames] = s => s.Vm.IsOtherGamesTab && s.Vm.OtherGames.Count == 2,
            [DemoState.OtherGamesSwitching] = s => s.Vm.IsSwitching,
        };
        // GetValues yields the states sorted by value, and Order sorts the keys the same way.
        // Skipping the lowest-valued state, which has no entry, means adding a DemoState without a
        // check here breaks this assertion.
        Assert.Equal(Enum.GetValues<DemoState>().Skip(1), expected.Keys.Order());
        // Each state gets a fresh window that is closed before the next one opens, so one state's
        // screen can't satisfy another's check.
        foreach (var (state, shows) in expected)
        {
            var shown = new Shown(state);
            // The view model reaches its screen asynchronously, so the predicate is polled rather
            // than asserted once.
            await shown.Until(() => shows(shown));
            shown.Window.Close();
        }

        // A parse error goes in where a state would. The window must fall back to the Error screen
        // and list the valid state names in ProblemText.
        var bad = new Shown(null, SelroNor.LaunchOptions.Parse(["--demo-state=nonsense"]).Error);
        await bad.Until(() => bad.Vm.View == LauncherView.Error);
        Assert.StartsWith("Unknown demo state 'nonsense'. One of: Checking, NotInstalled,", bad.Find<TextBlock>("ProblemText").Text);
        // A non-numeric --shot-at fails with its own message and names the bad value.
        Assert.Equal("--shot-at wants seconds, not 'soon'.", SelroNor.LaunchOptions.Parse(["--shot-at=soon"]).Error);
    }

    [AvaloniaFact]
    public async Task InstallShowsTheTransferPanelAndPauseKeepsWhatWasFetched()
    {
        var s = new Shown(DemoState.NotInstalled);
        await s.Until(() => s.Vm.View == LauncherView.NotInstalled);
        Assert.Equal("INSTALL", s.Vm.GoLabel);

        s.Click(s.Find<Button>("GoButton"));
        // Waiting for both a nonzero fraction and a rate text ensures the transfer has really
        // begun before the panel texts are checked.
        await s.Until(() => s.Vm.Fraction > 0 && s.Vm.RateText.Length > 0);
        Assert.True(s.Vm.ShowTransfer);
        Assert.StartsWith("INSTALLING ", s.Vm.GoLabel);
        Assert.Matches(@"^\d+%$", s.Vm.PercentText);
        Assert.Contains(" of 1.2 GB", s.Vm.BytesText);

        s.Click(s.Find<Button>("PauseButton"));
        await s.Until(() => s.Vm.View == LauncherView.Paused);
        // The fraction at pause is kept so the resume check can require progress beyond it.
        var held = s.Vm.Fraction;
        Assert.Equal("RESUME", s.Vm.GoLabel);
        s.Click(s.Find<Button>("GoButton"));
        await s.Until(() => s.Vm.View == LauncherView.Downloading && s.Vm.Fraction > held);
    }

    [Fact]
    public void TheSweepHasLeftTheTrackWhenItsCycleEnds()
    {
        // Late in a cycle the box has run past the track's end, so starting again shows no jump.
        SpinWait.SpinUntil(() => SelroNor.Anim.AnimClock.Now / 1.6 % 1 is > 0.9 and < 0.97);
        var (x0, x1) = ClaimProgress.Sweep(100);
        // At that phase, at most half a unit of the sweep may overlap a 100-wide track.
        Assert.True(x1 - x0 <= 0.5, $"{x0}..{x1} still shows");
    }

    [AvaloniaFact]
    public async Task TheLiveDemoUpdatesPlaysAndChecksAgainWhenTheGameCloses()
    {
        var s = new Shown(DemoState.Live);
        await s.Until(() => s.Vm.View == LauncherView.UpdateAvailable);
        Assert.Equal("UPDATE", s.Vm.GoLabel);

        s.Vm.GoCommand.Execute(null);
        await s.Until(() => s.Vm.ShowTransfer && s.Vm.GoLabel.StartsWith("UPDATING "));
        // The update takes longer than a screen change, so the wait gets a longer limit.
        await s.Until(() => s.Vm.View == LauncherView.UpToDate, 20);
        Assert.Equal("v0.3 installed", s.Vm.GameVersionText);

        s.Vm.GoCommand.Execute(null);
        await s.Until(() => s.Vm.View == LauncherView.Running);
        Assert.Equal("PLAYING", s.Vm.GoLabel);
        // Running must end by itself once the game closes, and the engine checks again back to
        // UpToDate with PLAY restored.
        await s.Until(() => s.Vm.View == LauncherView.UpToDate, 30);
        Assert.Equal("PLAY", s.Vm.GoLabel);
    }

    [AvaloniaFact]
    public async Task CloseOnLaunchClosesTheWindowOnceTheGameStarts()
    {
        var s = new Shown(DemoState.UpToDate);
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        // Index 1 of the close choice makes the launcher close on launch.
        s.Vm.CloseIndex = 1;

        // Enter acts as the Go button on this screen.
        s.Key(Key.Enter);

        await s.Until(() => s.Closed);
        // Closing the window leaves the game running.
        Assert.True(s.Vm.Engine.IsGameRunning);
    }

    [AvaloniaFact]
    public async Task VerifyInTheSettingsRunsARepair()
    {
        var s = new Shown(DemoState.UpToDate);
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        s.Click(s.Find<Button>("GearButton"));
        var settings = s.Find<SettingsView>();
        Assert.True(settings.IsVisible);

        s.Vm.VerifyCommand.Execute(null);

        await s.Until(() => s.Vm.GoLabel.StartsWith("REPAIRING"));
        // Starting the repair also closes the settings pane.
        await s.Until(() => !settings.IsVisible);
    }

    [AvaloniaFact]
    public async Task OfflineShowsTheBoxPlaysOfflineAndTheServerIsOffline()
    {
        var s = new Shown(DemoState.Offline);
        // Offline needs both the Offline view and the server line reporting offline.
        await s.Until(() => s.Vm.View == LauncherView.Offline && s.Vm.ServerOffline);
        Assert.True(s.Vm.BoxIsWarn);
        Assert.Contains("You can still play", s.Vm.StatusText);
        Assert.Equal("Offline · playing v0.3", s.Vm.GoSub);

        // Go stays usable offline and starts the installed version.
        s.Vm.GoCommand.Execute(null);

        await s.Until(() => s.Vm.View == LauncherView.Running);
    }

    [AvaloniaFact]
    public async Task TheLauncherUpdateOverlayShowsItsFailureAndContinueCarriesOn()
    {
        var s = new Shown(DemoState.LauncherUpdateFailed);
        await s.Until(() => s.Vm.HasLauncherUpdateProblem);
        Assert.True(s.Vm.IsLauncherUpdate);
        Assert.Equal("THE LAUNCHER DIDN'T UPDATE", s.Vm.LauncherUpdateTitle);
        Assert.StartsWith("Lost the connection while downloading the new launcher.", s.Vm.LauncherUpdateProblem);

        s.Vm.ContinueCommand.Execute(null);

        // Continue drops the overlay and carries on to the normal screen.
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        Assert.False(s.Vm.IsLauncherUpdate);
    }

    [AvaloniaFact]
    public async Task TheServerLineAsksThenShowsOnlineWithItsRoundTrip()
    {
        var s = new Shown(DemoState.Live);
        // Asserted straight after construction, before any wait, so asking is the state the window
        // starts in.
        Assert.True(s.Vm.ServerAsking);
        Assert.Equal("Asking whether it's up…", s.Vm.ServerLine);

        await s.Until(() => s.Vm.ServerOnline);

        // A two-digit round trip maps to four bars here.
        Assert.Matches(@"^\d\d ms$", s.Vm.PingText);
        Assert.Equal(4, s.Vm.PingBars);
        Assert.Equal("Online play is open", s.Vm.ServerLine);
    }

    [AvaloniaFact]
    public async Task SettingsChangeSaveAndShowAgainAndThePaneFollowsTheRow()
    {
        var s = new Shown(DemoState.UpToDate);
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        var saves = 0;
        s.Vm.Saved += () => saves++;
        s.Click(s.Find<Button>("GearButton"));
        var settings = s.Find<SettingsView>();
        // A null RenderTransform marks the end of the pane's slide-in. Clicking earlier could hit
        // controls still moving.
        await s.Until(() => settings.RenderTransform is null);
        // In logical order the Segmented rows are the download limit, close on launch and reduce
        // motion, as the assertion below pairs them.
        var choices = settings.GetLogicalDescendants().OfType<Segmented>().ToList();

        s.Click((Button)choices[0].Children[2]);
        s.Click((Button)choices[1].Children[1]);
        s.Click((Button)choices[2].Children[1]);

        var engine = s.Vm.Engine.Settings;
        // The third limit choice is 20 × 1024 = 20480 KBps. The other two rows' second choices
        // turn their options on.
        Assert.Equal((20 * 1024, true, true), (engine.DownloadLimitKBps, engine.CloseOnLaunch, engine.ReduceMotion));
        // Each of the three clicks saves at once, with no separate save step.
        Assert.Equal(3, saves);
        Assert.True(SelroNor.Anim.AnimClock.ReduceMotion);
        s.Key(Key.Escape);
        await s.Until(() => !settings.IsVisible);
        s.Vm.SettingsCommand.Execute(null);
        // Reopening must show the saved choices again, not defaults.
        Assert.Equal([2, 1, 1], choices.Select(c => c.SelectedIndex));
        // A new view model on the same engine reads the saved limit, so the text comes from engine
        // settings rather than view-model state.
        Assert.Equal("At most 20 MB/s: a busy line stays usable.", new MainViewModel(s.Vm.Engine).LimitLine);

        s.Window.MouseMove(new Avalonia.Point(5, 715), Avalonia.Input.RawInputModifiers.None);
        // Focusing a row by keyboard sets the pane title to that row.
        s.Find<Button>("LogsButton").Focus();
        s.Key(Key.None);
        Assert.Equal("LOGS", s.Find<TextBlock>("PaneTitle").Text);
        // ReduceMotion is static and shared with other tests, such as the sweep test, so it is
        // turned back off.
        SelroNor.Anim.AnimClock.ReduceMotion = false;
    }

    [AvaloniaFact]
    public async Task MoveTakesTheGameToThePickedFolder()
    {
        var s = new Shown(DemoState.UpToDate);
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        var picked = Path.Combine(Path.GetTempPath(), "picked");
        // The host answers the folder prompt with this path, so no dialog opens.
        s.Vm.Attach(new PickingHost(s.Window, picked));

        s.Vm.MoveCommand.Execute(null);

        await s.Until(() => s.Vm.View == LauncherView.Downloading && s.Vm.GoLabel == "MOVING");
        await s.Until(() => s.Vm.View == LauncherView.UpToDate, 10);
        // The game lands in a valvalix folder inside the one picked.
        Assert.Equal(Path.Combine(picked, "valvalix"), s.Vm.GameDir);
    }

    [AvaloniaFact]
    public async Task AFolderPickedBeforeAnInstallThatCantHoldTheGameSaysWhy()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1"));
        using var engine = rig.Engine();
        var s = new Shown(new MainWindow(new MainViewModel(engine)));
        // StartAsync runs in the background, and the Until below waits for its result.
        _ = s.Vm.StartAsync();
        await s.Until(() => s.Vm.View == LauncherView.NotInstalled);
        var picked = Path.Combine(rig.Root, "picked");
        // A valvalix folder holding a file the launcher didn't write makes the picked place
        // unusable before any install.
        Directory.CreateDirectory(Path.Combine(picked, "valvalix"));
        File.WriteAllText(Path.Combine(picked, "valvalix", "notes.txt"), "someone else's");
        s.Vm.Attach(new PickingHost(s.Window, picked));

        s.Vm.MoveCommand.Execute(null);

        await s.Until(() => s.Vm.View == LauncherView.Error);
        Assert.Contains("isn't a Valvalix folder", s.Vm.StatusText);
        // A refused move leaves the game directory where it was.
        Assert.Equal(rig.GameDir, s.Vm.GameDir);
    }

    /// <summary>
    /// Forwards every host call to the window, except the folder pick, which returns the given
    /// folder at once.
    /// </summary>
    sealed class PickingHost(MainWindow window, string folder) : IUiHost
    {
        public void ShowSettings() => window.ShowSettings();
        public void CloseSettings() => window.CloseSettings();
        public void ConfirmUninstall() => window.ConfirmUninstall();
        public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(folder);
        public void Exit() => window.Exit();
    }

    [AvaloniaFact]
    public async Task UninstallAsksFirstKeepClosesThePromptAndUninstallClosesTheWindow()
    {
        var s = new Shown(DemoState.Settings);
        await s.Until(() => s.Find<SettingsView>().IsVisible);
        var dialogs = s.Find<DialogHost>("Dialogs");
        // Opens the prompt and waits until it has fully faded in. The dialog host reports open at
        // once, before the fade.
        async Task<ConfirmUninstallView> Ask()
        {
            s.Vm.UninstallCommand.Execute(null);
            Assert.True(dialogs.IsOpen);
            var prompt = s.Find<ConfirmUninstallView>();
            await s.Until(() => prompt.Opacity >= 1);
            return prompt;
        }

        var first = await Ask();
        s.Key(Key.Escape);
        Assert.False(dialogs.IsOpen);
        // After Escape the host is closed at once, but the prompt leaves the tree only when its
        // fade-out ends.
        await s.Until(() => first.Parent is null);
        s.Click((await Ask()).FindControl<Button>("KeepButton")!);
        Assert.False(dialogs.IsOpen);
        // The prompt must open correctly even while the previous one is still fading out.
        await Ask(); // asked again at once, while the last prompt still fades out
        s.Key(Key.Escape);
        await s.Until(() => first.Parent is null);
        // Neither Escape nor Keep may close the window.
        Assert.False(s.Closed);

        s.Click((await Ask()).FindControl<Button>("RemoveButton")!);

        await s.Until(() => s.Closed);
        // Remove both closes the window and uninstalls, so a fresh check finds nothing installed.
        Assert.Equal(GameState.NotInstalled, (await s.Vm.Engine.CheckAsync(TestContext.Current.CancellationToken)).State);
    }

    [AvaloniaFact]
    public async Task OtherGamesListTheCardsAndEscCancelsASwitch()
    {
        var s = new Shown(DemoState.OtherGames);
        await s.Until(() => s.Vm.IsOtherGamesTab && s.Vm.HasOtherGames);
        Assert.Equal(["Scrumble", "Gear to Glory"], s.Vm.OtherGames.Select(g => g.Name));
        // Only the first card is installed, so choosing the second starts a download switch.
        Assert.Equal([true, false], s.Vm.OtherGames.Select(g => g.Installed));

        s.Vm.OtherGames[1].ChooseCommand.Execute(null);
        await s.Until(() => s.Vm.IsSwitching);
        Assert.Equal("GETTING GEAR TO GLORY", s.Vm.SwitchTitle);
        s.Key(Key.Escape);

        // Escape cancels the switch back to the current game's screen and keeps the window open.
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);
        Assert.False(s.Closed);
    }

    [AvaloniaFact]
    public async Task NotesShowThePitchBeforeAnInstallAndMarkWhatIsNewAfterIt()
    {
        var before = new Shown(DemoState.NotInstalled);
        await before.Until(() => before.Vm.View == LauncherView.NotInstalled);
        Assert.Equal("The game", before.Vm.NotesTitle);
        Assert.Equal(Brand.Current.Pitch, before.Vm.NoteRows.Select(r => r.Text));

        var after = new Shown(DemoState.UpdateAvailable);
        await after.Until(() => after.Vm.View == LauncherView.UpdateAvailable);
        var heads = after.Vm.NoteRows.Where(r => r.IsHeader).ToList();
        Assert.Equal(["NEW · v0.3", "v0.2", "v0.1"], heads.Select(h => h.Tag));
        // Only the newest header is claimed as new. The aside names the version the notes count
        // from.
        Assert.Equal([true, false, false], heads.Select(h => h.IsClaimed));
        Assert.Equal("new since v0.2", after.Vm.NotesAside);
    }
}

/// <summary>The live launcher: the window on the real engine, and the shot mode, as a user starts them.</summary>
public sealed class LiveTests
{
    [AvaloniaFact]
    public async Task TheLiveWindowChecksTheServedStoreOffersInstallAndInstalls()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1"));
        // With the CDN variable pointing at the rig's server, default launch options build the
        // real engine. The finally clause clears it so later tests don't see it.
        Environment.SetEnvironmentVariable(ReleaseConfig.CdnVariable, rig.Server.Url);
        try
        {
            var live = new Shown(new SelroNor.LaunchOptions());
            await live.Until(() => live.Vm.View == LauncherView.NotInstalled);
            Assert.IsType<LauncherEngine>(live.Vm.Engine);
            Assert.Equal("INSTALL", live.Vm.GoLabel);

            live.Vm.GoCommand.Execute(null);

            // A real install over the local server gets a longer limit.
            await live.Until(() => live.Vm.View == LauncherView.UpToDate, 15);
            Assert.Equal("v1.0.0 installed", live.Vm.GameVersionText);
            Assert.True(File.Exists(Path.Combine(live.Vm.GameDir, "valvalix.sh")));
        }
        finally { Environment.SetEnvironmentVariable(ReleaseConfig.CdnVariable, null); }
    }

    [AvaloniaFact]
    public async Task AGameThatEndsAtOnceBringsPlayBack()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1"));
        // The game has ended before its process is handed back, as one that fails at its start does.
        using var engine = rig.Engine(start: info => { var p = System.Diagnostics.Process.Start(info)!; p.WaitForExit(); return p; });
        // Installing before the window opens makes it start on UpToDate.
        await engine.UpdateAsync(false, null!, TestContext.Current.CancellationToken);
        var s = new Shown(new MainWindow(new MainViewModel(engine)));
        _ = s.Vm.StartAsync();
        await s.Until(() => s.Vm.View == LauncherView.UpToDate);

        s.Vm.GoCommand.Execute(null);

        // The window must return to UpToDate on its own, with the args file beside the game script
        // present.
        await s.Until(() => s.Vm.View == LauncherView.UpToDate && File.Exists(Path.Combine(rig.GameDir, "valvalix.sh.args")), 10);
    }

    [AvaloniaFact]
    public async Task ALauncherThatDidNotUpdateCarriesOnListsTheOtherGamesAndPlays()
    {
        using var rig = new Rig();
        rig.Publish("1.0.0", rig.Folder("v1"));
        // The new launcher is filed, but its bytes can't be had.
        var (exe, newer) = rig.Launchers(Rig.Random(300_000, 11));
        // Deleting the first chunk of the newer launcher's first file makes its download fail
        // while its manifest stays published.
        File.Delete(Path.Combine(rig.Store, "chunks", newer.Files[0].Chunks[0].H));
        rig.PublishCatalog(("scrumble", "scrumble-launcher"));
        using var engine = rig.Engine(launcherExe: exe);
        await engine.UpdateAsync(false, null!, TestContext.Current.CancellationToken);
        var s = new Shown(new MainWindow(new MainViewModel(engine)));
        _ = s.Vm.StartAsync();
        await s.Until(() => s.Vm.HasLauncherUpdateProblem);
        s.Vm.ContinueCommand.Execute(null);
        await s.Until(() => s.Vm.View == LauncherView.UpToDate && s.Vm.HasOtherGames);

        s.Vm.GoCommand.Execute(null);
        // Pressing Play retries the launcher update first, which fails the same way.
        await s.Until(() => s.Vm.HasLauncherUpdateProblem); // Play asks first, and the launcher tries again
        s.Vm.ContinueCommand.Execute(null);

        // After Continue the game script is started, as seen in the recorded start arguments.
        await s.Until(() => rig.Started.Any(i => i.ArgumentList.Contains(Path.Combine(rig.GameDir, "valvalix.sh"))));
    }

    [Fact]
    public async Task AShotIsWrittenAtTheRequestedSize()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("valvalix-shot-").FullName, "shot.png");
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardError = true };
        // The app assembly runs under dotnet as its own process, so the shot mode is tested as a
        // user starts it.
        foreach (var a in new[] { typeof(SelroNor.App).Assembly.Location, "--shot=" + png, "--size=640x360", "--demo-state=DiskFull", "--shot-at=0.5" })
            info.ArgumentList.Add(a);
        using var shot = System.Diagnostics.Process.Start(info)!;
        await shot.WaitForExitAsync(TestContext.Current.CancellationToken);

        Assert.Equal(0, shot.ExitCode);
        // In a PNG, bytes 16–19 and 20–23 are the IHDR width and height, stored big-endian.
        var header = File.ReadAllBytes(png)[16..24];
        Assert.Equal((640, 360), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4))));
    }
}
