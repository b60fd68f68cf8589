using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelroNor.Anim;
using SelroNor.Demo;

namespace SelroNor.Shots;

/// <summary>
/// Renders the window to PNG with no display and no boot: Avalonia.Headless drawing with Skia, the demo engine, and the
/// animation clock on virtual time, moved on frame by frame to --shot-at while the keys, the mouse and the tip given
/// are applied. --shot-intro writes every frame on the way.
/// </summary>
public static class ShotMode
{
    private const double Fps = 30;

    public static int Run(LaunchOptions options)
    {
        // Only SetupWithoutStarting is called, so no main loop runs: the loop below drives the
        // dispatcher itself through RunJobs.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false, OverlayPopups = true })
            .SetupWithoutStarting();
        // The animation clock moves only when Advance is called, so a frame shows the same thing
        // on every machine.
        AnimClock.UseVirtualTime();

        // Shots always run on the demo engine. With no --demo-state the timers run from a fresh
        // check.
        var window = App.Start(options with { Demo = true, DemoState = options.DemoState ?? DemoState.Live });
        window.Show();
        // --shot-intro names a folder, and it is created before the first frame is written into
        // it.
        if (options.ShotIntroDir is { } dir) Directory.CreateDirectory(dir);

        // Keys go in a third of a second apart after the window settles; the mouse and the tip come first.
        var frames = (int)Math.Round(Math.Max(0, options.ShotAt) * Fps);
        var real = Stopwatch.StartNew();
        // --shot-at=2 gives 60 frames, and frames 0 to 60 make 61 passes. A negative time gives
        // one pass, at frame 0.
        for (var frame = 0; frame <= frames; frame++)
        {
            var t = frame / Fps;
            // Frame 0 renders at time zero; each later frame moves the clock on by 1/30 s.
            if (frame > 0) AnimClock.Advance(1 / Fps);
            // The mouse moves at frame 6 and the tip opens at frame 8 (0.25 × 30 = 7.5, rounded to
            // even). With a shorter shot both land on the last frame.
            if (frame == Frame(0.2, frames) && options.ShotMouse is { } mouse) window.MouseMove(mouse, RawInputModifiers.None);
            if (frame == Frame(0.25, frames) && options.ShotTip is { } tip) OpenTip(window, tip, options.ShotMouse is null);
            // Key k goes in at 0.3 + k/3 s: frames 9, 19 and 29 for the first three keys. Keys
            // timed past the end all land on the last frame.
            for (var k = 0; k < options.ShotKeys.Length; k++)
                if (frame == Frame(0.3 + k / 3.0, frames)) Press(window, options.ShotKeys[k]);

            // The demo's own timers run on real time: give them what the clock has shown.
            var ahead = TimeSpan.FromSeconds(t) - real.Elapsed;
            // The loop sleeps only when it runs ahead of the clock. A slow render is never made up
            // for, so the real timers may lag the clock.
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            // The queued input, layout and timer work runs before each capture.
            Dispatcher.UIThread.RunJobs();

            // The files are named frame-0000.png, frame-0001.png and so on. The first failed
            // capture stops the run with exit code 1.
            if (options.ShotIntroDir is { } intro && !Save(window, Path.Combine(intro, $"frame-{frame:D4}.png"))) return 1;
        }
        return options.ShotPath is { } path && !Save(window, path) ? 1 : 0;
    }

    /// <summary>
    /// Clamped to the last frame, so an event timed after --shot-at still happens once, on the
    /// final frame.
    /// </summary>
    private static int Frame(double seconds, int last) => Math.Min(last, (int)Math.Round(seconds * Fps));

    private static void Press(Window window, string name)
    {
        if (!Enum.TryParse<Key>(name, ignoreCase: true, out var key))
        {
            Console.Error.WriteLine($"shot: '{name}' is not a key name; it was left out.");
            return;
        }
        // Each key is a press and a release with no modifiers, so a chord such as Ctrl+S cannot be
        // given.
        window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
    }

    /// <summary>Opens the tooltip of the control of that name; the pointer goes to its centre first unless --shot-mouse put it somewhere.</summary>
    private static void OpenTip(Window window, string name, bool pointToIt)
    {
        // The first visual descendant with that Name wins. A popup's controls are only searched if
        // they are in the window's visual tree.
        var control = window.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);
        if (control is null)
        {
            Console.Error.WriteLine($"shot: no control named '{name}' for --shot-tip.");
            return;
        }
        // A tip with no placement of its own opens at the pointer.
        if (pointToIt && control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window) is { } centre)
            window.MouseMove(centre, RawInputModifiers.None);
        ToolTip.SetIsOpen(control, true);
    }

    private static bool Save(Window window, string path)
    {
        using var frame = window.CaptureRenderedFrame();
        if (frame is null)
        {
            Console.Error.WriteLine("shot: nothing was rendered.");
            return false;
        }
        // The output folder is created on demand. A bare file name resolves against the working
        // directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (folder is not null) Directory.CreateDirectory(folder);
        frame.Save(path);
        return true;
    }
}
