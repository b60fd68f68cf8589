using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SelroNor.Anim;
using SelroNor.Demo;
using SelroNor.Theme;
using SelroNor.ViewModels;
using SelroNor.Views;
using Valvalix.Patch;

namespace SelroNor;

public partial class App : Application
{
    /// <summary>What <see cref="Program"/> parsed from the command line.</summary>
    public static LaunchOptions Options { get; set; } = new();

    public override void Initialize()
    {
        FontManager.Current.AddFontCollection(new Avalonia.Fonts.Inter.InterFontCollection());
        AvaloniaXamlLoader.Load(this);
        // The brushes the brand's palette has a colour for.
        Resources["AccentBrush"] = new SolidColorBrush(Kit.Accent);
        Resources["SettingsClaimLineBrush"] = new SolidColorBrush(Kit.Accent);
        Resources["BoneBrush"] = new SolidColorBrush(Kit.Bone);
        Resources["MutedBrush"] = new SolidColorBrush(Kit.Muted);
        Resources["DimBrush"] = new SolidColorBrush(Kit.Dim);
        Resources["PanelSolidBrush"] = new SolidColorBrush(Kit.Panel);
        Resources["SettingsHeadFill"] = new SolidColorBrush(Kit.WithAlpha(Kit.Panel, 0.88));
        Resources["SettingsFootFill"] = new SolidColorBrush(Kit.WithAlpha(Kit.Panel, 0.88));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = Start(Options);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The window as the launcher joins it: the demo engine under --demo, else the real one; the check once the window
    /// is up, then the demo's frozen moment; the uninstall prompt when asked for.
    /// </summary>
    public static MainWindow Start(LaunchOptions options)
    {
        ILauncherEngine engine = options.Demo ? new DemoEngine(options.DemoState ?? DemoState.Live) : new LauncherEngine();
        var vm = new MainViewModel(engine, options.Error);
        if (options.ReduceMotion) AnimClock.ReduceMotion = true;
        var window = new MainWindow(vm) { Width = options.Width, Height = options.Height };
        window.Opened += async (_, _) =>
        {
            if (options.Uninstall) window.ConfirmUninstall();
            await vm.StartAsync();
            if (options.DemoState is { } state and not DemoState.Live) DemoScript.Apply(state, vm, window);
        };
        // Another start of this launcher asks this window to the front, while it is open.
        Action front = () => Dispatcher.UIThread.Post(window.BringToFront);
        LauncherBoot.FrontRequested += front;
        window.Closed += (_, _) => LauncherBoot.FrontRequested -= front;
        return window;
    }
}
