using System.Diagnostics;
using Valvalix.Patch;

namespace Valvalix.Tests;

/// <summary>The launcher's start before any window: one launcher per brand, and a single-file build installing itself.</summary>
public sealed class BootTests
{
    /// <summary>
    /// Only these bytes are written; the install test expects icon.png to hold exactly them.
    /// </summary>
    static readonly BootOptions Icon = new() { IconPng = [137, 80, 78, 71] };

    [Fact]
    public void ASecondStartBringsTheFirstToTheFrontAndExitsAndUpdatedClearsTheOldFile()
    {
        // LauncherBoot keeps its one-launcher hold and FrontRequested in static state, so each
        // test unhooks and releases in its finally.
        using var rig = new Rig();
        var fronts = 0;
        Action front = () => Interlocked.Increment(ref fronts);
        LauncherBoot.FrontRequested += front;
        Directory.CreateDirectory(rig.Layout.LauncherDir);
        // The replaced launcher left behind by a self-update; a start with --updated is expected
        // to delete it.
        File.WriteAllText(rig.Layout.LauncherExe + ".old", "the replaced launcher");
        var downloaded = Path.Combine(rig.Root, "SelroNor");
        File.WriteAllText(downloaded, "a single-file build started from elsewhere");
        BootResult Start(string? from, params string[] args) =>
            LauncherBoot.Handle(args, Icon, rig.Layout, new DesktopPaths(), from, from is not null, _ => null);
        try
        {
            // The first start takes the hold. The second, though started from another file and
            // asking to uninstall, finds it taken, raises one front request and exits 0 without
            // installing itself.
            var first = Start(null, "--updated");
            var second = Start(downloaded, "--uninstall");

            Assert.Equal((BootAction.Continue, true), (first.Action, first.Updated));
            Assert.False(File.Exists(rig.Layout.LauncherExe + ".old"));
            Assert.Equal((BootAction.Exit, 0, true), (second.Action, second.ExitCode, second.Uninstall));
            Assert.False(File.Exists(rig.Layout.LauncherExe));
            // The front request may arrive on another thread, so wait for it instead of reading it
            // once.
            SpinWait.SpinUntil(() => Volatile.Read(ref fronts) == 1, TimeSpan.FromSeconds(5));
            Assert.Equal(1, fronts);

            // Once released, a plain start takes the hold again and continues.
            LauncherBoot.ReleaseInstance();
            Assert.Equal(BootAction.Continue, Start(null).Action);
        }
        finally
        {
            LauncherBoot.FrontRequested -= front;
            LauncherBoot.ReleaseInstance();
        }
    }

    [Fact]
    public void ASingleFileLauncherStartedElsewhereInstallsItselfAndStartsThatCopy()
    {
        using var rig = new Rig();
        var downloaded = Path.Combine(rig.Root, "Downloads", "SelroNor");
        Directory.CreateDirectory(Path.GetDirectoryName(downloaded)!);
        File.WriteAllBytes(downloaded, Rig.Random(10_000, 11));
        var desktop = new DesktopPaths(Path.Combine(rig.Root, "applications"));
        var started = new List<ProcessStartInfo>();

        // Started as a single-file build from Downloads: it copies itself to LauncherExe, makes it
        // executable, writes the desktop entry and icon, starts the copy with the same arguments
        // and exits 0.
        var result = LauncherBoot.Handle(["--uninstall"], Icon, rig.Layout, desktop, downloaded, true, info => { started.Add(info); return null; });

        Assert.Equal((BootAction.Exit, 0), (result.Action, result.ExitCode));
        Assert.Equal(Hex.Sha256File(downloaded), Hex.Sha256File(rig.Layout.LauncherExe));
        Assert.True(File.GetUnixFileMode(rig.Layout.LauncherExe).HasFlag(UnixFileMode.UserExecute));
        var entry = File.ReadAllText(Path.Combine(desktop.Applications!, "valvalix.desktop"));
        Assert.Contains($"Exec=\"{rig.Layout.LauncherExe}\"", entry);
        Assert.Contains("Icon=" + Path.Combine(rig.Layout.LauncherDir, "icon.png"), entry);
        Assert.Equal(Icon.IconPng, File.ReadAllBytes(Path.Combine(rig.Layout.LauncherDir, "icon.png")));
        Assert.Equal((rig.Layout.LauncherExe, "--uninstall"), (started.Single().FileName, started.Single().ArgumentList.Single()));

        // The installed copy can't be started: this one runs on, and is still the one launcher.
        var unstarted = LauncherBoot.Handle([], Icon, rig.Layout, desktop, downloaded, true, _ => throw new System.ComponentModel.Win32Exception());
        try
        {
            Assert.Equal(BootAction.Continue, unstarted.Action);
            // The copy that could not be started still holds the instance, so a further start
            // exits.
            Assert.Equal(BootAction.Exit, LauncherBoot.Handle([], Icon, rig.Layout, desktop, null, false, _ => null).Action);
        }
        finally { LauncherBoot.ReleaseInstance(); }
    }
}
