using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelroNor;
using SelroNor.Demo;
using SelroNor.ViewModels;
using SelroNor.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Valvalix.Tests.Shown))]
// One application and one dispatcher for every window test, as the launcher has: its animation clock is made once.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace Valvalix.Tests;

/// <summary>The launcher's window as App joins it, on the demo engine, shown on the headless platform.</summary>
sealed class Shown
{
    /// <summary>
    /// The assembly attribute above names this class, and the headless test runner builds the
    /// application from this static method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public readonly MainWindow Window;
    public bool Closed;

    public Shown(DemoState? state, string? error = null) : this(new LaunchOptions { Demo = true, DemoState = state, Error = error }) { }

    public Shown(LaunchOptions options) : this(App.Start(options)) { }

    public Shown(MainWindow window)
    {
        Window = window;
        // Subscribed before Show, so Key can tell when a press has already closed the window.
        Window.Closed += (_, _) => Closed = true;
        Window.Show();
    }

    public MainViewModel Vm => Window.ViewModel;

    /// <summary>Runs the window's work until <paramref name="done"/> holds.</summary>
    public async Task Until(Func<bool> done, double seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Queued dispatcher work runs before each check, so a state the window has posted is
            // seen without waiting for the next round.
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"still {Vm.View}: {Vm.GoLabel} / {Vm.StatusText}");
            // The pause lets work off the UI thread move on before the next round of jobs.
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// First throws when nothing matches. With no name, the first control of the type in visual
    /// order is taken.
    /// </summary>
    public T Find<T>(string? name = null) where T : Control =>
        Window.GetVisualDescendants().OfType<T>().First(c => name is null || c.Name == name);

    /// <summary>A left click in the middle of the button, as the mouse gives it.</summary>
    public void Click(Button button)
    {
        // Queued work runs first, so Bounds reflects the latest layout before the centre is worked
        // out.
        Dispatcher.UIThread.RunJobs();
        // TranslatePoint gives null when the button is not in the window's visual tree.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), Window)
            ?? throw new InvalidOperationException(button.Name + " is not on the window");
        Window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
        Window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    public void Key(Key key)
    {
        Window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        // A press can close the window, and no release is then sent to it.
        if (!Closed) Window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }
}
