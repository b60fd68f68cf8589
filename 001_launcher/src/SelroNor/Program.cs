using Avalonia;

namespace SelroNor;

internal static class Program
{
    public static readonly Avalonia.Rendering.Composition.CompositionOptions Composition = new()
    {
        // Bound how much of the window gets re-drawn each frame.
        UseRegionDirtyRectClipping = true,
        MaxDirtyRects = 16,
    };

    [STAThread]
    public static int Main(string[] args)
    {
        // Brand first.
        try
        {
            Valvalix.Patch.Brand.Current =
                Valvalix.Patch.Brand.LoadFromAssembly(typeof(Program).Assembly, "brand/brand.json");
        }
        catch (Exception ex)
        {
            // A brand load failure ends the launcher with exit code 1 before arguments are parsed
            // or any window opens.
            Console.Error.WriteLine($"brand: {ex.Message}");
            return 1;
        }

        var options = LaunchOptions.Parse(args);

        // A shot is a render path, not the app: no patch phase, no click, no single-instance handshake.
        if (options.IsShot)
            return Shots.ShotMode.Run(options);

        if (!options.Demo)
        {
            var boot = Valvalix.Patch.LauncherBoot.Handle(args,
                new Valvalix.Patch.BootOptions { IconPng = BrandIconPng() });
            if (boot.Action == Valvalix.Patch.BootAction.Exit) return boot.ExitCode;
            // Boot can only switch Uninstall and Updated on; a flag given on the command line
            // stays set even when boot reports false.
            options = options with { Uninstall = options.Uninstall || boot.Uninstall,
                                     Updated = options.Updated || boot.Updated };
        }

        App.Options = options;
        // This blocks until the main window closes, so App.Options must be set before it, and the
        // exit code afterwards is always 0.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnMainWindowClose);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(Composition)
        // The taskbar/dock icon is matched through the X11 WM_CLASS.
        .With(new Avalonia.X11PlatformOptions { WmClass = Valvalix.Patch.DesktopIntegration.WmClass })
        .LogToTrace();

    /// <summary>The brand icon, embedded in the launcher as a resource.</summary>
    private static byte[] BrandIconPng()
    {
        // Runs only outside demo mode, and throws when the resource is absent.
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("brand/icon.png")
            ?? throw new InvalidOperationException("The launcher's icon resource is missing from this build.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
