using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Chrome = Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelroNor.Anim;
using SelroNor.Controls;
using SelroNor.Demo;
using SelroNor.Theme;
using SelroNor.ViewModels;

namespace SelroNor.Views;

public partial class MainWindow : Window, IUiHost
{
    private readonly MainViewModel _vm;
    private readonly SettingsView _settings;
    private readonly ConfirmUninstallView _confirm;
    private bool _lastByKey;
    private bool _settingsShown;
    private PageSwap? _swap;

    public MainWindow() : this(new MainViewModel(new DemoEngine(DemoState.UpToDate), null)) { }

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        // DataContext is set before the XAML loads so its bindings find the view model.
        InitializeComponent();
        _vm.Attach(this);

        // The settings page, laid over the stage and hidden until the gear is
        // touched. The main page stays in the tree while it is up.
        _settings = new SettingsView
        {
            DataContext = vm,
            IsVisible = false
        };

        _settings.CloseRequested += CloseSettings;
        // Added after InitializeComponent, the settings page is placed after the pages declared in
        // XAML.
        PageHost.Children.Add(_settings);

        NotesView.KeepWithNext = static o => o is NoteRow r && r.KeepWithNext;
        NotesView.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<NoteRow>((_, _) => BuildNoteTemplate());

        // Prompts rest over whichever page is up.
        Dialogs.Behind = () => _settingsShown ? _settings : MainPage;

        _confirm = new ConfirmUninstallView { DataContext = vm };
        _confirm.Answered += OnUninstallAnswer;

        SetUpChrome();

        // Rescale the stage isotropically so the window can be any size but
        // keeps the kit's aspect; the backdrop and embers scale with it.
        // This window's own changes: a class handler added here would pile up with every window made.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TopLevel.ClientSizeProperty) Rescale();
            else if (e.Property == WindowStateProperty) OnWindowState();
        };

        // Increase animation clock rate while the window is focused so
        // time-based visuals (ember drift/fade, backdrop shading, button
        // pulse) run at the smoother cadence only when the user is looking.
        Activated += (_, _) => { AnimClock.SetRate(15); _vm.WindowActivated(); };
        // The clock runs at 15 while focused and 10 otherwise.
        Deactivated += (_, _) => AnimClock.SetRate(10);

        // Bubble without handledEventsToo means a control that consumes Esc or Enter keeps it, and
        // this window never sees it.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble, handledEventsToo: false);
        // Tunnel with handledEventsToo sees every key before any child can handle it, so
        // _lastByKey always records whether the latest input came from the keyboard or the
        // pointer. Focus calls use it to choose NavigationMethod.Tab.
        AddHandler(KeyDownEvent, (_, _) => _lastByKey = true, RoutingStrategies.Tunnel, handledEventsToo: true);
        // This is the pointer half of the same flag. A press anywhere clears it, even one a
        // control has already handled.
        AddHandler(PointerPressedEvent, (_, _) => _lastByKey = false, RoutingStrategies.Tunnel, handledEventsToo: true);

        _vm.PropertyChanged += OnVmChanged;
        AnimClock.MotionChanged += OnMotion;
        // AnimClock is static and would keep this window reachable through OnMotion. The handler
        // is dropped when the window closes.
        Closed += (_, _) => AnimClock.MotionChanged -= OnMotion;
        // This sets the embers from the current motion setting once, before any change arrives.
        OnMotion();
        Rescale();
    }

    private void OnMotion()
    {
        // Embers: off entirely on ReduceMotion; on when the skin holds them.
        Embers.IsVisible = BrandText.UseEmbers && !AnimClock.ReduceMotion;
    }

    public MainViewModel ViewModel => _vm;

    // ---- chrome --------------------------------------------------------

    private void SetUpChrome()
    {
        MinButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();

        if (OperatingSystem.IsWindows())
        {
            // Windows: the OS provides drag, snap and the caption buttons.
            WindowDecorations = WindowDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 40;
            Chrome.WindowDecorationProperties.SetElementRole(DragStrip, WindowDecorationsElementRole.TitleBar);
            Chrome.WindowDecorationProperties.SetElementRole(MinButton, WindowDecorationsElementRole.MinimizeButton);
            Chrome.WindowDecorationProperties.SetElementRole(CloseButton, WindowDecorationsElementRole.CloseButton);
        }
        else
        {
            // Everywhere else: no native frame; our own strip moves and
            // maximises the window and drawn grips resize it.
            WindowDecorations = WindowDecorations.None;
            AddGrips();
        }

        DragStrip.PointerPressed += (_, e) =>
        {
            // Only the left button acts. A double click toggles maximise, and a single press
            // starts a move.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else
                BeginMoveDrag(e);
        };
    }

    // Resize handles off-Windows: eight strips on the drawn frame.
    private void AddGrips()
    {
        void Grip(WindowEdge which, StandardCursorType cursor,
                  HorizontalAlignment h, VerticalAlignment v, double w, double ht)
        {
            var c = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(cursor),
                HorizontalAlignment = h,
                VerticalAlignment = v,
                Width = w,
                Height = ht
            };

            c.PointerPressed += (_, e) =>
            {
                // Resizing starts only from the Normal state; a maximised or minimised window
                // ignores the grips.
                if (WindowState != WindowState.Normal) return;
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    BeginResizeDrag(which, e);
            };

            Grips.Children.Add(c);
        }

        const double edge = 5;
        Grip(WindowEdge.West, StandardCursorType.LeftSide,
             HorizontalAlignment.Left, VerticalAlignment.Stretch, edge, double.NaN);
        Grip(WindowEdge.East, StandardCursorType.RightSide,
             HorizontalAlignment.Right, VerticalAlignment.Stretch, edge, double.NaN);
        Grip(WindowEdge.North, StandardCursorType.TopSide,
             HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, edge);
        Grip(WindowEdge.South, StandardCursorType.BottomSide,
             HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, edge);

        // Corners are larger than the 5-pixel edges and are added after them, so they sit on top
        // where the strips meet.
        const double c = 12;
        Grip(WindowEdge.NorthWest, StandardCursorType.TopLeftCorner,
             HorizontalAlignment.Left, VerticalAlignment.Top, c, c);
        Grip(WindowEdge.NorthEast, StandardCursorType.TopRightCorner,
             HorizontalAlignment.Right, VerticalAlignment.Top, c, c);
        Grip(WindowEdge.SouthWest, StandardCursorType.BottomLeftCorner,
             HorizontalAlignment.Left, VerticalAlignment.Bottom, c, c);
        Grip(WindowEdge.SouthEast, StandardCursorType.BottomRightCorner,
             HorizontalAlignment.Right, VerticalAlignment.Bottom, c, c);
    }

    private void Rescale()
    {
        var s = ClientSize;
        // A zero or negative client size gives no usable scale, so the last transform is kept.
        if (s.Width <= 0 || s.Height <= 0) return;
        var scale = Kit.ScaleFor(s);
        StageScale.LayoutTransform = new ScaleTransform(scale, scale);

        // The backdrop and embers grow in step with the stage.
        BackdropView.ShadeEdge = 510 * scale;
        BackdropView.Scale = scale;
        Embers.RailEdge = 510 * scale;
        Embers.Scale = scale;
    }

    private void OnWindowState()
    {
        // Minimising pauses the clock and the ping, and every other state resumes both.
        bool paused = WindowState == WindowState.Minimized;
        AnimClock.SetPaused(paused);
        _vm.SetPingActive(!paused);
        // Resize handles are irrelevant to a frameless maximised window
        Grips.IsVisible = WindowState == WindowState.Normal;
    }

    // ---- view model -> chrome ------------------------------------------

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Switching wins over a launcher update (0.62 over 0.55). While settings are up their 0.5
        // dim stays, and CloseSettings recomputes the same value.
        if (e.PropertyName is nameof(MainViewModel.IsLauncherUpdate) or nameof(MainViewModel.IsSwitching))
        {
            // Dim the backdrop while switching servers or updating the launcher itself.
            if (!_settingsShown)
                BackdropView.Dim = _vm.IsSwitching ? 0.62 : _vm.IsLauncherUpdate ? 0.55 : 0;
        }
    }

    // ---- keys ----------------------------------------------------------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The topmost open prompt takes Esc first.
            if (Dialogs.Escape())
            {
                e.Handled = true;
                return;
            }
            if (_settingsShown)
            {
                CloseSettings();
                e.Handled = true;
            }
            else if (_vm.IsSwitching)
            {
                // Esc cancels the inline switch back to the old destination.
                _vm.CancelSwitchCommand.Execute(null);
                e.Handled = true;
            }
            else if (_vm.IsOtherGamesTab)
            {
                _vm.ShowNotesTabCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter && !Dialogs.IsOpen && !_settingsShown && !_vm.IsSwitching)
        {
            // Only route Enter to GO when nothing else owns it: a focused
            // button other than GO keeps it.
            if (FocusManager?.GetFocusedElement() is Button b && !ReferenceEquals(b, GoButton))
                return;

            if (_vm.GoCommand.CanExecute(null)) _vm.GoCommand.Execute(null);
            // This is marked handled even when GO can't run, so Enter never reaches anything else.
            e.Handled = true;
        }
    }

    // ---- page swap -----------------------------------------------------

    public void ShowSettings()
    {
        if (_settingsShown) return;
        _settingsShown = true;
        // This is captured now because onDone runs only when the swap ends, and input in between
        // may flip _lastByKey.
        var key = _lastByKey;
        // Any swap still in progress is finished before a new one is made, so _swap only ever
        // tracks one transition.
        _swap?.Finish();
        _swap = new PageSwap(MainPage, _settings, toSettings: true, onDone: () =>
        {
            // Focus the page's first control unless a prompt holds it.
            if (!Dialogs.IsOpen) _settings.InitialFocus.Focus(key ? NavigationMethod.Tab : NavigationMethod.Unspecified);
        });
        BackdropView.Dim = 0.5;
        Embers.Opacity = 0.35;
        PlaceDragStrip();
    }

    public void CloseSettings()
    {
        if (!_settingsShown) return;   // idempotent: Esc and Back can both arrive
        _settingsShown = false;
        var key = _lastByKey;
        _swap?.Finish();
        _swap = new PageSwap(_settings, MainPage, toSettings: false, onDone: () =>
        {
            // The gear is back in play, and — unlike opening, which leaves with a
            // click — a keypress is allowed to put the focus on it.
            if (key && !Dialogs.IsOpen && GearButton.IsEffectivelyVisible)
                GearButton.Focus(NavigationMethod.Tab);
        });
        BackdropView.Dim = _vm.IsSwitching ? 0.62 : _vm.IsLauncherUpdate ? 0.55 : 0;
        Embers.Opacity = 1;
        PlaceDragStrip();
    }

    private void PlaceDragStrip()
    {
        // While the page is up the strip starts right of its Back control.
        DragStrip.Margin = new Thickness(
            _settingsShown ? 40 + Math.Max(120, _settings.Back.Bounds.Width) + 12 : 0,
            0, 0, 0);
    }


    // ---- the uninstall question ----------------------------------------

    public void ConfirmUninstall()
    {
        // The same prompt instance is reused, so a second request while it is open is ignored.
        if (Dialogs.Contains(_confirm)) return;

        // Closing the prompt without an answer keeps the game; the safe
        // button takes the focus.
        Dialogs.Show(_confirm, () => Dialogs.Close(_confirm, _lastByKey), _confirm.SafeButton, _lastByKey);
    }

    private void OnUninstallAnswer(bool uninstall)
    {
        // The prompt closes before the answer is acted on, for either choice.
        Dialogs.Close(_confirm, _lastByKey);
        if (!uninstall) return;
        CloseSettings();
        _vm.UninstallAsync();
    }

    public async System.Threading.Tasks.Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // A cancelled picker returns no folders, which gives null here. A folder with no local
        // path also yields null.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public void Exit() => Close();

    /// <summary>
    /// Brings the window to the front: restore it if minimised and take focus.
    /// </summary>
    public void BringToFront()
    {
        // A minimised window is restored before it is shown and activated.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }
}
