/*
 * Turns the launcher's state into one screen. Every change to View reruns Refresh, which redraws
 * the big button, the status line and the progress panel for that state. CheckAsync asks the
 * engine for a CheckResult, Apply maps it to a view, and Go sends the big button to install,
 * update, resume, play or retry as that view says. DispatcherTimers keep the screen current while
 * it is idle, short of disk space, watching a game started elsewhere, or pinging the server. Long
 * jobs share _work, _progress, _repair and _moving, which OnProgress and RefreshProgress read.
 * Failures go through Retry, then Fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SelroNor.Anim;
using SelroNor.Controls;
using SelroNor.Views;
using Valvalix.Patch;

namespace SelroNor.ViewModels;

/// <summary>
/// The launcher main window: one screen that changes shape with the state of the game.
/// A view model, not a controller: <see cref="MainWindow"/> owns the dialogs and the window;
/// it lends both through <see cref="IUiHost"/>.
/// </summary>
public sealed class MainViewModel : Observable
{
    /// <summary>
    /// All network, disk, process and settings work goes through the engine; this class only reacts
    /// to its results and exceptions.
    /// </summary>
    private readonly ILauncherEngine _engine;
    /// <summary>
    /// A message handed in at construction; when it is non-null, StartAsync shows it as an error
    /// and never runs the first check.
    /// </summary>
    private readonly string? _startupProblem;
    /// <summary>
    /// Null until Attach runs; every use is null-conditional or guarded, so commands fired before
    /// attaching quietly do nothing.
    /// </summary>
    private IUiHost? _ui;

    /// <summary>
    /// The last CheckResult passed to Apply; versions, byte counts and the server endpoint are read
    /// from here, and null means no answer has arrived yet.
    /// </summary>
    private CheckResult? _check;
    /// <summary>
    /// Cancellation for the running download, repair or move; Pause cancels it, and RunUpdateAsync
    /// tells a pause from a failure by whether this source was cancelled.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// The newest progress report, kept so Refresh can redraw the panel when the view changes
    /// between reports.
    /// </summary>
    private UpdateProgress? _progress;
    /// <summary>
    /// The message for the Error, Offline and OfflineNotInstalled boxes; Apply overwrites it from
    /// each result, and Fail sets it directly.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// What the Error view's button runs, with the label and tooltip below; Retry sets all three
    /// together so they can't disagree.
    /// </summary>
    private Func<Task>? _retry;
    private string _retryWhat = "Check for updates";
    private string _retryTip = "Asks the " + Brand.Current.Name + " servers again.";
    /// <summary>
    /// Whether the current or paused job is a repair; it survives a pause so Go resumes a paused
    /// repair as a repair, and a finished update clears it.
    /// </summary>
    private bool _repair;
    /// <summary>
    /// True only while a folder move runs, so RefreshProgress titles and phrases the panel as a
    /// move and disables pausing.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Makes StartAsync a one-shot even if the window reports ready twice.
    /// </summary>
    private bool _started;
    /// <summary>
    /// The game process this launcher started; null when no game runs or when the running game was
    /// found already open, which is the case the run timer covers.
    /// </summary>
    private IGameProcess? _game;
    private DispatcherTimer? _pingTimer;
    private DispatcherTimer? _diskTimer;
    private DispatcherTimer? _updateTimer;
    private DispatcherTimer? _runTimer;
    /// <summary>
    /// Stops a timer tick and a window activation from running two quiet checks at once.
    /// </summary>
    private bool _quietChecking;
    /// <summary>
    /// The last ping answer; null until the first ping returns, which RefreshServer shows as
    /// Asking.
    /// </summary>
    private ServerStatus? _server;
    /// <summary>
    /// The bar fraction at the moment Resume was pressed; while the resumed job is still preparing
    /// or checking, the bar holds at this value instead of dropping to zero, and the first fetching
    /// report clears it.
    /// </summary>
    private double? _hold;
    /// <summary>
    /// UTC time of the last check that answered; MinValue makes the first window activation count
    /// as stale.
    /// </summary>
    private DateTime _checkedAt = DateTime.MinValue;
    private const string ServerWhat = "Where online rooms, matches and rejoins run.";

    /// <summary>
    /// Speed limits in KB/s, one per dropdown entry and in the same order as LimitLine; 0 means no
    /// limit, and 50 * 1024 is the 50 MB/s entry.
    /// </summary>
    private static readonly int[] LimitsKBps = { 0, 50 * 1024, 20 * 1024, 5 * 1024 };
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FrontAfter = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long Play waits for its pre-launch check before starting the installed game anyway.
    /// </summary>
    private static readonly TimeSpan PlayCheckLimit = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan RunningEvery = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long a failed launcher update stays on screen unless Continue is pressed first.
    /// </summary>
    private static readonly TimeSpan LauncherProblemHold = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Reads the saved settings into the three dropdown indices, wires each command to its guard
    /// property, then draws the first shape; nothing reaches the network until StartAsync.
    /// </summary>
    public MainViewModel(ILauncherEngine engine, string? startupProblem = null)
    {
        _engine = engine;
        _startupProblem = startupProblem;
        _motionIndex = engine.Settings.ReduceMotion ? 1 : 0;
        // AnimClock is static, so it is set here for the first frames to follow the saved choice.
        AnimClock.ReduceMotion = engine.Settings.ReduceMotion;

        // Where a command has a guard, the guard's property setter calls Refresh on the command
        // when its value changes; GoEnabled does that for GoCommand.
        GoCommand = new RelayCommand(Go, () => GoEnabled);
        PauseCommand = new RelayCommand(() => _work?.Cancel(), () => PauseEnabled);
        StatusActionCommand = new RelayCommand(StatusAction, () => HasStatusAction);
        SettingsCommand = new RelayCommand(() => _ui?.ShowSettings());
        VerifyCommand = new RelayCommand(Verify, () => CanVerify);
        MoveCommand = new RelayCommand(() => MoveAsync(), () => CanMove);
        OpenLogsCommand = new RelayCommand(() => SafeOpen("logs"));
        OpenGameFolderCommand = new RelayCommand(() => SafeOpen("game"));
        UninstallCommand = new RelayCommand(() => _ui?.ConfirmUninstall(), () => CanUninstall);
        // _continue exists only while UpdateLauncherAsync holds a problem on screen; at any other
        // time this command does nothing.
        ContinueCommand = new RelayCommand(() => _continue?.TrySetResult());
        ShowNotesTabCommand = new RelayCommand(() => IsOtherGamesTab = false);
        ShowOtherGamesTabCommand = new RelayCommand(() => { if (HasOtherGames) IsOtherGamesTab = true; });
        CancelSwitchCommand = new RelayCommand(CancelSwitch);

        // A saved limit missing from the table gives IndexOf -1, which Max turns into 0, the
        // unlimited entry; a saved 5120 gives index 3.
        _limitIndex = Math.Max(0, Array.IndexOf(LimitsKBps, engine.Settings.DownloadLimitKBps));
        _closeIndex = engine.Settings.CloseOnLaunch ? 1 : 0;
        BuildNotes(null);
        // The View setter refreshes only when the value changes, so the first shape has to be
        // drawn by an explicit call.
        Refresh();
        // With no ping answer yet this shows Asking, or clears the address when the brand has no
        // server.
        RefreshServer();
    }

    public ILauncherEngine Engine => _engine;

    /// <summary>
    /// Must be called before the dialogs, the folder picker or Exit can work; MoveAsync returns at
    /// once while it is missing.
    /// </summary>
    public void Attach(IUiHost ui) => _ui = ui;

    // ------------------------------------------------------------ shape

    private LauncherView _view;
    /// <summary>
    /// The one value that selects the screen; setting it to a new value reruns Refresh, so callers
    /// never redraw by hand after changing it.
    /// </summary>
    public LauncherView View
    {
        get => _view;
        private set { if (Set(ref _view, value)) Refresh(); }
    }

    public RelayCommand GoCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand StatusActionCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand VerifyCommand { get; }
    public RelayCommand MoveCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand OpenGameFolderCommand { get; }
    public RelayCommand UninstallCommand { get; }

    /// <summary>Dismisses the launcher-update problem before its hold runs out.</summary>
    public RelayCommand ContinueCommand { get; }

    public RelayCommand ShowNotesTabCommand { get; }
    public RelayCommand ShowOtherGamesTabCommand { get; }
    public RelayCommand CancelSwitchCommand { get; }

    // ------------------------------------------------------------ the big button

    private string _goLabel = "PLAY";
    public string GoLabel { get => _goLabel; private set => Set(ref _goLabel, value); }

    private string _goSub = "";
    /// <summary>
    /// Raising HasGoSub on change lets the sub-line collapse when the text is empty.
    /// </summary>
    public string GoSub { get => _goSub; private set { if (Set(ref _goSub, value)) Raise(nameof(HasGoSub)); } }
    public bool HasGoSub => GoSub.Length > 0;

    private string _goTipTitle = "";
    public string GoTipTitle { get => _goTipTitle; private set => Set(ref _goTipTitle, value); }

    private string _goTip = "";
    public string GoTip { get => _goTip; private set => Set(ref _goTip, value); }

    private bool _goEnabled;
    public bool GoEnabled
    {
        get => _goEnabled;
        // Refreshing the command keeps clicks and Enter in step with the button, and GoKey changes
        // with it.
        private set { if (Set(ref _goEnabled, value)) { GoCommand.Refresh(); Raise(nameof(GoKey)); } }
    }

    /// <summary>Hints Enter while the big button can be pressed.</summary>
    public string GoKey => GoEnabled ? "Enter" : "";

    private bool _jobShown;
    public bool JobShown { get => _jobShown; private set => Set(ref _jobShown, value); }

    private bool _jobRunning;
    /// <summary>
    /// ShowGear is derived from this flag, so the gear hides while a job runs.
    /// </summary>
    public bool JobRunning { get => _jobRunning; private set { if (Set(ref _jobRunning, value)) Raise(nameof(ShowGear)); } }

    // ------------------------------------------------------------ live transfer panel

    /// <summary>The gear hides here: while fetching, Settings moves to the pill under the bar.</summary>
    public bool ShowGear => !JobRunning;

    private bool _pauseEnabled;
    /// <summary>
    /// Refreshing PauseCommand keeps the pause button's enabled state in step with this flag.
    /// </summary>
    public bool PauseEnabled { get => _pauseEnabled; private set { if (Set(ref _pauseEnabled, value)) PauseCommand.Refresh(); } }

    private string _pauseTip = "";
    public string PauseTip { get => _pauseTip; private set => Set(ref _pauseTip, value); }

    // ------------------------------------------------------------ status line and box

    private StatusLook _status = StatusLook.Quiet;
    /// <summary>
    /// Status decides which of the transfer panel, quiet line or box is visible; the four derived
    /// flags are raised together so only one shows at a time.
    /// </summary>
    public StatusLook Status
    {
        get => _status;
        private set
        {
            if (!Set(ref _status, value)) return;
            Raise(nameof(ShowTransfer));
            Raise(nameof(ShowQuiet));
            Raise(nameof(ShowBox));
            Raise(nameof(BoxIsWarn));
        }
    }
    public bool ShowTransfer => Status == StatusLook.Transfer;
    public bool ShowQuiet => Status == StatusLook.Quiet;

    /// <summary>
    /// The requirements panel shows only before an install, and only when the brand has such text.
    /// </summary>
    public bool ShowNeeds => BrandText.HasNeeds && View == LauncherView.NotInstalled;
    public bool ShowBox => Status is StatusLook.Warn or StatusLook.Problem;
    public bool BoxIsWarn => Status == StatusLook.Warn;

    private string _statusText = "";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private GlyphKind _statusGlyph;
    /// <summary>The line's icon. <see cref="GlyphKind.None"/> (the default) shows no icon at all.</summary>
    public GlyphKind StatusGlyph
    {
        get => _statusGlyph;
        private set { if (Set(ref _statusGlyph, value)) Raise(nameof(HasStatusGlyph)); }
    }
    /// <summary>
    /// GlyphKind.None means no icon, so the view can drop the icon's space entirely.
    /// </summary>
    public bool HasStatusGlyph => StatusGlyph is not GlyphKind.None;

    private string _statusAction = "";
    public string StatusActionText
    {
        get => _statusAction;
        // An empty text hides the action and disables its command, which is why both
        // HasStatusAction and the command are refreshed here.
        private set { if (Set(ref _statusAction, value)) { Raise(nameof(HasStatusAction)); StatusActionCommand.Refresh(); } }
    }

    private string _statusActionTip = "";
    public string StatusActionTip { get => _statusActionTip; private set => Set(ref _statusActionTip, value); }
    public bool HasStatusAction => StatusActionText.Length > 0;

    // ------------------------------------------------------------ transfer text

    private string _transfer = "";
    public string TransferText { get => _transfer; private set => Set(ref _transfer, value); }
    private string _percent = "";
    public string PercentText { get => _percent; private set => Set(ref _percent, value); }
    private string _bytes = "";
    public string BytesText { get => _bytes; private set => Set(ref _bytes, value); }
    private string _rate = "";
    public string RateText { get => _rate; private set => Set(ref _rate, value); }
    private double _fraction;
    public double Fraction { get => _fraction; private set => Set(ref _fraction, value); }
    private bool _indeterminate;
    public bool Indeterminate { get => _indeterminate; private set => Set(ref _indeterminate, value); }
    private bool _paused;
    public bool ProgressPaused { get => _paused; private set => Set(ref _paused, value); }

    // ------------------------------------------------------------ the launcher updating itself

    public bool IsLauncherUpdate => View == LauncherView.LauncherUpdate;
    public bool IsSwitching => View == LauncherView.Switching;

    private string _launcherUpdateProblem = "";
    /// <summary>
    /// Set when the new launcher couldn't be updated this time: showing it is better
    /// than going silent, with the reason and "this one still works" in plain words.
    /// </summary>
    public string LauncherUpdateProblem
    {
        get => _launcherUpdateProblem;
        private set { if (Set(ref _launcherUpdateProblem, value)) { Raise(nameof(HasLauncherUpdateProblem)); Raise(nameof(LauncherUpdateTitle)); } }
    }
    public bool HasLauncherUpdateProblem => LauncherUpdateProblem.Length > 0;
    public string LauncherUpdateTitle => HasLauncherUpdateProblem ? "THE LAUNCHER DIDN'T UPDATE" : "UPDATING THE LAUNCHER";
    /// <summary>
    /// IsMain is false only for the two full-window pages: the launcher update and the game switch.
    /// </summary>
    public bool IsMain => View is not LauncherView.LauncherUpdate and not LauncherView.Switching;
    public bool IsChecking => View == LauncherView.Checking;

    // ------------------------------------------------------------ other games

    private bool _isOtherGamesTab;

    /// <summary>
    /// The catalog entries wrapped as items; a new list raises the count and the flag, and can
    /// force the tab back to the notes.
    /// </summary>
    public IReadOnlyList<OtherGameItem> OtherGames
    {
        get => _otherGames;
        private set
        {
            if (!Set(ref _otherGames, value)) return;
            Raise(nameof(HasOtherGames));
            Raise(nameof(OtherGamesCount));
            // A brand without other games has no products page at all: never open onto it.
            if (!HasOtherGames && _isOtherGamesTab) IsOtherGamesTab = false;
        }
    }

    /// <summary>
    /// Both a catalog in the brand and a non-empty loaded list are needed before the other-games
    /// tab is offered.
    /// </summary>
    public bool HasOtherGames => Brand.Current.CatalogUrls.Count > 0 && OtherGames.Count > 0;
    public string OtherGamesCount => OtherGames.Count.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Public setter, so the view can bind the tab two-way; the notes tab is always its opposite.
    /// </summary>
    public bool IsOtherGamesTab
    {
        get => _isOtherGamesTab;
        set { if (Set(ref _isOtherGamesTab, value)) Raise(nameof(IsNotesTab)); }
    }
    public bool IsNotesTab => !_isOtherGamesTab;
    public string NotesTabLabel => NotesTitle.ToUpperInvariant();

    /// <summary>Status line while the launcher hops to another game.</summary>
    public string SwitchGameNameUpper => _switchTarget?.Name.ToUpperInvariant() ?? "";

    /// <summary>The linked game's card art, or null when there is none to show.</summary>
    public Avalonia.Media.Imaging.Bitmap? SwitchCardBitmap => _switchTarget?.CardBitmap;

    /// <summary>
    /// Lets the card art placeholder show when the target game has no bitmap.
    /// </summary>
    public bool HasSwitchCardBitmap => SwitchCardBitmap != null;

    /// <summary>Headline while switching: what's happening to which game.</summary>
    public string SwitchTitle
    {
        get
        {
            // With no switch target every switch text is empty, so the page shows nothing stale.
            if (_switchTarget is not { } g) return "";
            // The problem is checked before Installed, so a failed hand-off always reads COULDN'T
            // GET, even for a game that is installed.
            if (HasSwitchProblem) return "COULDN'T GET " + g.Name.ToUpperInvariant();
            return g.Installed ? "OPENING " + g.Name.ToUpperInvariant() : "GETTING " + g.Name.ToUpperInvariant();
        }
    }

    /// <summary>Body copy under the headline while the switch runs.</summary>
    public string SwitchDescription
    {
        get
        {
            if (_switchTarget is not { } g) return "";
            return g.Installed
                ? "Starting " + g.Name + "'s launcher. This window will close once it opens."
                : $"Fetching {g.Name}'s launcher from the signed store. {Brand.Current.Name} stays untouched.";
        }
    }

    /// <summary>
    /// Empty while a switch runs; CancelSwitch clears it when the player backs out of a failure.
    /// </summary>
    private string _switchProblem = "";
    /// <summary>Set when the hand-off didn't happen, so the card turns into a way forward.</summary>
    public string SwitchProblem
    {
        get => _switchProblem;
        private set { if (Set(ref _switchProblem, value)) { Raise(nameof(HasSwitchProblem)); Raise(nameof(SwitchTitle)); } }
    }
    /// <summary>
    /// SwitchTitle reads this flag, which is why the SwitchProblem setter also raises SwitchTitle.
    /// </summary>
    public bool HasSwitchProblem => SwitchProblem.Length > 0;

    /// <summary>The switch page's detail line: the download bytes once they're known.</summary>
    public string SwitchStatusLine => !string.IsNullOrEmpty(BytesText) ? BytesText : "Checking signed manifest…";

    /// <summary>
    /// The view to go back to when a switch is cancelled or its failure is dismissed.
    /// </summary>
    private LauncherView _beforeSwitch = LauncherView.UpToDate;
    private OtherGameItem? _switchTarget;
    private IReadOnlyList<OtherGameItem> _otherGames = Array.Empty<OtherGameItem>();
    /// <summary>
    /// Set before the catalog request goes out, so CheckAsync asks for the other games at most once
    /// per run, whether or not the request succeeds.
    /// </summary>
    private bool _otherGamesLoaded;
    /// <summary>
    /// Cancellation for the switch in progress; CancelSwitch cancels it, and SwitchToGameAsync
    /// reads it to tell a cancel from a failure.
    /// </summary>
    private CancellationTokenSource? _switchWork;

    // ------------------------------------------------------------ release notes

    private IReadOnlyList<NoteRow> _rows = Array.Empty<NoteRow>();
    public IReadOnlyList<NoteRow> NoteRows
    {
        get => _rows;
        // HasNotes and NoNotes are raised together so the list and the empty text swap cleanly.
        private set { if (Set(ref _rows, value)) { Raise(nameof(HasNotes)); Raise(nameof(NoNotes)); } }
    }
    public bool HasNotes => NoteRows.Count > 0;
    public bool NoNotes => NoteRows.Count == 0;

    private string _notesTitle = "What's new";
    public string NotesTitle
    {
        get => _notesTitle;
        // The tab label is the title in upper case, so a title change raises it too.
        private set { if (Set(ref _notesTitle, value)) Raise(nameof(NotesTabLabel)); }
    }

    private string _notesAside = "";
    public string NotesAside { get => _notesAside; private set => Set(ref _notesAside, value); }

    private bool _notesAsideNew;
    public bool NotesAsideNew { get => _notesAsideNew; private set => Set(ref _notesAsideNew, value); }

    private string _notesEmpty = "";
    public string NotesEmptyText { get => _notesEmpty; private set => Set(ref _notesEmpty, value); }

    // ------------------------------------------------------------ server

    public static string ServerName => Brand.Current.Server?.Name ?? "";
    /// <summary>
    /// A brand without a server hides the whole server block and skips every ping.
    /// </summary>
    public bool HasServer => Brand.Current.Server != null;

    private ServerLook _serverLook;
    public ServerLook ServerLook
    {
        get => _serverLook;
        // The three look flags are raised together so exactly one status style is active.
        private set { if (Set(ref _serverLook, value)) { Raise(nameof(ServerOnline)); Raise(nameof(ServerOffline)); Raise(nameof(ServerAsking)); } }
    }
    public bool ServerOnline => ServerLook == ServerLook.Online;
    public bool ServerOffline => ServerLook == ServerLook.Offline;
    public bool ServerAsking => ServerLook == ServerLook.Asking;

    private string _pingText = "";
    /// <summary>Prose number: "12 ms". The bars are the at-a-glance half.</summary>
    public string PingText { get => _pingText; private set => Set(ref _pingText, value); }

    private int _pingBars;
    public int PingBars { get => _pingBars; private set => Set(ref _pingBars, value); }

    private string _serverAddress = "";
    public string ServerAddress { get => _serverAddress; private set => Set(ref _serverAddress, value); }

    private string _serverTip = "";
    public string ServerTip { get => _serverTip; private set => Set(ref _serverTip, value); }

    private string _serverLine = "";
    public string ServerLine { get => _serverLine; private set => Set(ref _serverLine, value); }

    // ------------------------------------------------------------ folder and limit

    private ServerEndpoint? Server =>
        HasServer ? _check?.Latest?.Server ?? _check?.Installed?.Server ?? _engine.DefaultServer : null;
    /// <summary>
    /// The full folder path; GameDirShort is the shortened form used in labels, and both are raised
    /// after a move.
    /// </summary>
    public string GameDir => _engine.GameDir;
    public string GameDirShort => Format.Folder(_engine.GameDir);
    /// <summary>
    /// Joins the short folder, the installed size and the free space with " · "; the size appears
    /// only once something is installed, and the free space only when the check reported more than
    /// zero bytes.
    /// </summary>
    public string GameDirLine
    {
        get
        {
            var parts = new List<string> { GameDirShort };
            if (_check?.Installed is { } i) parts.Add(Format.Bytes(i.InstallBytes) + " installed");
            // With no check yet the comparison is against null and is false, so the free-space
            // part is left out.
            if (_check?.DiskBytesFree > 0) parts.Add(Format.Bytes(_check.DiskBytesFree) + " free on its drive");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Index into LimitsKBps, saved as the KB/s value and not as the index.
    /// </summary>
    private int _limitIndex;
    /// <summary>One dropdown entry per fixed value, so the two can never drift apart.</summary>
    public int LimitIndex
    {
        get => _limitIndex;
        set
        {
            // Out-of-range input is clamped before Set, so 7 becomes 3; an unchanged value returns
            // before anything is saved.
            if (!Set(ref _limitIndex, Math.Clamp(value, 0, LimitsKBps.Length - 1))) return;
            _engine.Settings.DownloadLimitKBps = LimitsKBps[_limitIndex];
            SaveSettings();
            Raise(nameof(LimitLine));
        }
    }
    /// <summary>
    /// Cases follow the order of LimitsKBps; any index from 3 up falls to the last line.
    /// </summary>
    public string LimitLine => LimitIndex switch
    {
        0 => "Downloads as fast as your connection allows.",
        1 => "At most 50 MB/s: room left for others on a fast line.",
        2 => "At most 20 MB/s: a busy line stays usable.",
        _ => "At most 5 MB/s: slow, but the line stays free for others.",
    };

    /// <summary>
    /// 1 means close the launcher when the game starts, 0 means wait behind it.
    /// </summary>
    private int _closeIndex;
    /// <summary>Choices instead of a checkbox: a checkbox can't say what leaving it off does.</summary>
    public int CloseIndex
    {
        get => _closeIndex;
        set
        {
            // Only 0 and 1 are valid; other values are clamped to the nearer one.
            if (!Set(ref _closeIndex, Math.Clamp(value, 0, 1))) return;
            _engine.Settings.CloseOnLaunch = _closeIndex == 1;
            SaveSettings();
            Raise(nameof(CloseLine));
            // The Play tooltip in the UpToDate view depends on CloseOnLaunch, so the screen is
            // redrawn.
            Refresh();
        }
    }
    public string CloseLine => CloseIndex == 1
        ? "The launcher closes once the game has started."
        : "The launcher waits behind the game and checks for updates when you close it.";

    public string LauncherVersionText => "launcher " + _engine.LauncherVersion;
    /// <summary>
    /// Drives the version label: "v" plus the installed version, or "not installed" when there is
    /// no check or no install.
    /// </summary>
    public string GameVersionText => _check?.InstalledVersion is { } v ? "v" + v + " installed" : "not installed";

    /// <summary>Everything a bug report needs in one line: game version and commit, launcher, server.</summary>
    public string LogsTip
    {
        get
        {
            // The commit is added in parentheses only when the installed release reports one.
            string game = _check?.InstalledVersion is { } v
                ? "game v" + v + (string.IsNullOrEmpty(_check.Installed?.Commit) ? "" : " (" + _check.Installed!.Commit + ")")
                : "game not installed";
            // Ends with the server endpoint when one is known, so a copied tooltip carries
            // everything a report needs.
            return $"Opens the folder with launcher.log. For a bug report: {game} · launcher {_engine.LauncherVersion}"
                 + (Server is { } b ? $" · server {b}" : "") + ".";
        }
    }

    /// <summary>
    /// 1 means reduced motion; saved as a bool in the settings.
    /// </summary>
    private int _motionIndex;
    /// <summary>One toggle for the launcher's animation clock, saved with the settings.</summary>
    public int MotionIndex
    {
        get => _motionIndex;
        set
        {
            if (!Set(ref _motionIndex, Math.Clamp(value, 0, 1))) return;
            _engine.Settings.ReduceMotion = _motionIndex == 1;
            SaveSettings();
            // Read back from the settings so the clock and the saved value can't differ.
            AnimClock.ReduceMotion = _engine.Settings.ReduceMotion;
            Raise(nameof(MotionLine));
        }
    }
    public string MotionLine => MotionIndex == 1
        ? "Everything holds still but what you're waiting on."
        : Brand.Current.Copy.MotionFull;

    // ------------------------------------------------------------ settings gating

    private bool Busy => View is LauncherView.Downloading or LauncherView.Running
        or LauncherView.LauncherUpdate or LauncherView.Switching;

    /// <summary>
    /// Needs an installed game and no running job; a paused job blocks it too, so a verify can't
    /// start over a half-finished update.
    /// </summary>
    public bool CanVerify => _check?.InstalledVersion != null && !Busy && View != LauncherView.Paused;
    public bool CanMove => !Busy && View != LauncherView.Paused;
    public bool CanUninstall => !Busy;
    /// <summary>
    /// Picks the reason the verify button is off: nothing installed comes before busy.
    /// </summary>
    public string VerifyLine => CanVerify
        ? "Reads every installed file and fetches any that differ from the release."
        : _check?.InstalledVersion == null
            ? "Nothing to verify until the game is installed."
            : "Wait for the download or the game to finish first.";
    public string UninstallLine => "Removes the game, the launcher and its shortcuts. Your saves stay.";

    /// <summary>
    /// A failed save is only logged; Saved still fires, so listeners run on every attempt.
    /// </summary>
    private void SaveSettings()
    {
        try { _engine.SaveSettings(); }
        catch (Exception ex) { _engine.Log("saving the settings failed", ex); }
        Saved?.Invoke();
    }

    /// <summary>Raised after every settings save.</summary>
    public event Action? Saved;

    /// <summary>
    /// The folder name is passed through unchanged; failures are logged and never reach the screen.
    /// </summary>
    private void SafeOpen(string which)
    {
        try { _engine.OpenFolder(which); }
        catch (Exception ex) { _engine.Log($"opening the {which} folder failed", ex); }
    }

    // ============================================================ behaviour

    /// <summary>
    /// Runs once when the window is up. Everything here reaches the network, and the
    /// window must already be on screen when it fails: not before.
    /// </summary>
    public async Task StartAsync()
    {
        // A second call returns at once, so the first check runs only once.
        if (_started) return;
        _started = true;
        // A startup problem stops everything else: no check, no pinging, no timers.
        if (_startupProblem != null) { Fail(_startupProblem); return; }
        await CheckAsync();
    }

    /// <summary>
    /// Shows Checking, asks the engine, applies the answer, and then either hands over to the
    /// launcher update or starts the background watches.
    /// </summary>
    private async Task CheckAsync()
    {
        // The disk watch is stopped first; Apply restarts it if the new answer is still short of
        // space.
        StopDiskWatch();
        View = LauncherView.Checking;
        // Clears the notes to the loading placeholder while the answer is out.
        BuildNotes(null);
        CheckResult r;
        try { r = await _engine.CheckAsync(); }
        catch (Exception ex)
        {
            _engine.Log("the check failed", ex);
            // Retry is set before Fail because Fail redraws the Error view, whose button reads the
            // retry label.
            Retry(() => CheckAsync(), "Check for updates", "Asks the " + Brand.Current.Name + " servers again.");
            Fail("The launcher couldn't check for updates. The log has the details.");
            return;
        }
        Apply(r);
        // Stamped after Apply, so WindowActivated and the disk watch measure staleness from the
        // last answer that reached the screen.
        _checkedAt = DateTime.UtcNow;
        // The new launcher comes before the game: there's no point updating the game
        // with the launcher about to be replaced.
        if (r.LauncherUpdateAvailable && r.State != GameState.Offline)
        {
            await UpdateLauncherAsync();
            if (IsLauncherUpdate) return; // the new launcher is starting; one that didn't update carries on
        }
        // Pinging and the update watch start only once the screen shows the game's state, not
        // during a launcher hand-off.
        StartPinging();
        StartUpdateWatch();
        // Fired without waiting, so a slow catalog never holds up the main screen.
        if (!_otherGamesLoaded) _ = LoadOtherGamesAsync();
    }

    /// <summary>The things this publisher has made, off the signed catalog.</summary>
    public async Task LoadOtherGamesAsync()
    {
        // A brand without a catalog returns before the flag is set.
        if (Brand.Current.CatalogUrls.Count == 0) return;
        _otherGamesLoaded = true;
        try
        {
            var list = await _engine.OtherGamesAsync();
            // Each item gets SwitchToGame as its action, so a click on a card starts the hand-off.
            OtherGames = list.Select(g => new OtherGameItem(g, SwitchToGame)).ToList();
        }
        catch (Exception ex) { _engine.Log("loading other games failed", ex); }
    }

    /// <summary>
    /// Opens the linked game's launcher (installing it first when it isn't there) and then gets
    /// out of the way.
    /// </summary>
    public void SwitchToGame(OtherGameItem item)
    {
        // Ignored while a download, launcher update or switch runs; other views, Running and
        // Paused among them, can switch.
        if (View is LauncherView.Downloading or LauncherView.LauncherUpdate or LauncherView.Switching) return;
        _ = SwitchToGameAsync(item);
    }

    /// <summary>
    /// Stores the target and the view to return to, shows the switch page, and hands off to the
    /// engine; success exits this launcher, a cancel returns, and a failure stays on the page as a
    /// problem.
    /// </summary>
    private async Task SwitchToGameAsync(OtherGameItem item)
    {
        _beforeSwitch = View;
        _switchTarget = item;
        SwitchProblem = "";
        // These properties read _switchTarget directly, so each is raised by hand after the target
        // changes.
        Raise(nameof(SwitchGameNameUpper));
        Raise(nameof(SwitchCardBitmap));
        Raise(nameof(HasSwitchCardBitmap));
        Raise(nameof(SwitchTitle));
        Raise(nameof(SwitchDescription));
        _switchWork = new CancellationTokenSource();
        // A fresh Preparing report makes the switch page start with an indeterminate bar instead
        // of the last job's numbers.
        _progress = new UpdateProgress(UpdatePhase.Preparing, 0, 0, 0, null, 0, 1, null);
        View = LauncherView.Switching;
        try
        {
            await _engine.SwitchToAsync(item.Game, new Progress<UpdateProgress>(OnProgress),
                _switchWork.Token);
            // The other launcher is now open, so this one exits.
            _ui?.Exit();
        }
        catch (OperationCanceledException) when (_switchWork.IsCancellationRequested)
        {
            // A cancel restores the earlier screen and leaves no target behind.
            _switchTarget = null;
            View = _beforeSwitch;
        }
        catch (Exception ex)
        {
            _engine.Log($"switching to {item.Name} failed", ex);
            // UpdateException messages are meant for the player and are shown as they are; any
            // other error gets a plain connection hint.
            SwitchProblem = ex is UpdateException
                ? ex.Message
                : $"Couldn't get {item.Name}. Check your connection and try again.";
        }
    }

    /// <summary>Backing out: of a hand-off failure, or of fetching what the hand-off needs.</summary>
    private void CancelSwitch()
    {
        // Does nothing outside the switch page.
        if (View != LauncherView.Switching) return;
        // With a problem showing, backing out dismisses it and returns; otherwise it cancels the
        // running fetch, and SwitchToGameAsync does the return.
        if (HasSwitchProblem)
        {
            SwitchProblem = "";
            _switchTarget = null;
            View = _beforeSwitch;
            return;
        }
        _switchWork?.Cancel();
    }

    /// <summary>Keeps an open window current: new release, with the notes and all.</summary>
    private void StartUpdateWatch()
    {
        // The timer is built once and reused; a later call only restarts it when it is stopped.
        _updateTimer ??= new DispatcherTimer(UpdateEvery, DispatcherPriority.Background,
            (_, _) => _ = QuietCheckAsync());
        if (!_updateTimer.IsEnabled) _updateTimer.Start();
    }

    /// <summary>
    /// A background check that changes the screen only when the answer differs, and only from an
    /// idle view.
    /// </summary>
    private async Task QuietCheckAsync()
    {
        // Runs only from UpToDate or Offline, so a download, a game, an error or a disk watch is
        // never interrupted.
        if (View is not (LauncherView.UpToDate or LauncherView.Offline) || _quietChecking) return;
        _quietChecking = true;
        try
        {
            // Someone may start the game (or a download) while the answer is out.
            var was = View;
            var r = await _engine.CheckAsync();
            _checkedAt = DateTime.UtcNow;
            // If the view changed while the answer was out, the answer is dropped rather than
            // pulling the screen from under the player.
            if (View != was) return;
            // Nothing new means the same state, the same latest version and no launcher update;
            // then nothing is redrawn and nothing is logged.
            if (r.State == _check?.State && r.Latest?.Version == _check?.Latest?.Version
                && !r.LauncherUpdateAvailable) return;
            _engine.Log($"check: newer than what was shown: {r.State}, latest {r.Latest?.Version ?? "-"}"
                + (r.LauncherUpdateAvailable ? ", a launcher update" : ""));
            Apply(r);
            // A new launcher found this way is installed right away, the same as at startup.
            if (r.LauncherUpdateAvailable && r.State != GameState.Offline) await UpdateLauncherAsync();
        }
        catch (Exception ex) { _engine.Log("the quiet check failed", ex); }
        finally { _quietChecking = false; }
    }

    /// <summary>
    /// Checks once before starting the game, so a fresh release is fetched instead of the old
    /// one — but only for a moment. A slow answer is abandoned and the installed game starts
    /// at once: Play must not hang behind the check.
    /// </summary>
    private async Task PlayAsync()
    {
        // The view before the check is kept; it is restored when the check gives no answer, so
        // Launch starts from the screen the player pressed.
        var was = View;
        View = LauncherView.Checking;
        CheckResult? r = null;
        try
        {
            // The token asks the engine to stop at six seconds, and WhenAny against a delay of the
            // same length ends the wait at six seconds whatever the engine does with the token.
            using var cts = new CancellationTokenSource(PlayCheckLimit);
            var ask = _engine.CheckAsync(cts.Token);
            if (await Task.WhenAny(ask, Task.Delay(PlayCheckLimit)) == ask) r = await ask;
            else _engine.Log($"check before play: no answer in {PlayCheckLimit.TotalSeconds:0} s: starting the installed game");
        }
        catch (Exception ex) { _engine.Log("check before play failed: starting the installed game", ex); }
        // With an answer, the answer decides: the game starts only if Apply left the view at
        // UpToDate or Offline.
        if (r != null)
        {
            _checkedAt = DateTime.UtcNow;
            Apply(r);
            if (r.LauncherUpdateAvailable && r.State != GameState.Offline)
            {
                await UpdateLauncherAsync();
                if (IsLauncherUpdate) return;
            }
            // A fresh release, a short disk or an error leaves the player on that screen, with the
            // big button offering the next step.
            if (View is LauncherView.UpToDate or LauncherView.Offline) Launch();
            return;
        }
        // No answer: the installed game starts as the player asked.
        View = was;
        Launch();
    }

    /// <summary>
    /// Records the result, redraws the notes and labels, and maps the game state to a view; a
    /// running game overrides every state.
    /// </summary>
    private void Apply(CheckResult r)
    {
        _check = r;
        BuildNotes(r);
        Raise(nameof(GameDirLine));
        Raise(nameof(GameVersionText));
        Raise(nameof(LogsTip));
        // While the game runs, the screen stays Running whatever the check said, and the run watch
        // covers a game this launcher didn't start.
        if (_engine.IsGameRunning)
        {
            View = LauncherView.Running;
            StartRunWatch();
            return;
        }
        // Each result replaces the last problem message, including with null.
        _problem = r.Problem;
        // Not installed or outdated turns into DiskFull when DiskShort says the drive can't hold
        // it; offline splits on whether anything is installed; any other state, Broken among them,
        // is an error.
        View = r.State switch
        {
            GameState.NotInstalled => DiskShort(r) ? LauncherView.DiskFull : LauncherView.NotInstalled,
            GameState.UpdateAvailable => DiskShort(r) ? LauncherView.DiskFull : LauncherView.UpdateAvailable,
            GameState.UpToDate => LauncherView.UpToDate,
            GameState.Offline => r.InstalledVersion != null ? LauncherView.Offline : LauncherView.OfflineNotInstalled,
            _ => LauncherView.Error,
        };
        if (View == LauncherView.Error)
        {
            // ??= keeps a message from the result and only fills in a default.
            _problem ??= "The newest release couldn't be read. Nothing was changed.";
            Retry(() => CheckAsync(), "Check for updates", "Asks the " + Brand.Current.Name + " servers again.");
        }
        // DiskFull starts the disk watch so the install begins once space returns.
        if (View == LauncherView.DiskFull) StartDiskWatch();
        // Refresh runs even when the view didn't change, since the versions and sizes in the
        // labels may have.
        Refresh();
        RefreshServer();
    }

    /// <summary>
    /// Sets what the Error view's button does, with its label and tooltip; it doesn't change the
    /// view.
    /// </summary>
    private void Retry(Func<Task> what, string words, string tip)
    {
        _retry = what;
        _retryWhat = words;
        _retryTip = tip;
    }

    /// <summary>While nothing else happens, short means short: start the moment the space is back.</summary>
    private void StartDiskWatch()
    {
        // Every five seconds while DiskFull shows; RecheckDiskAsync exits at once from any other
        // view.
        _diskTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,
            (_, _) => _ = RecheckDiskAsync());
        if (!_diskTimer.IsEnabled) _diskTimer.Start();
    }

    private void StopDiskWatch() => _diskTimer?.Stop();

    /// <summary>
    /// Reads the drive once. Most ticks answer from the filesystem and nothing more; only
    /// when the space looks like it's back does the launcher re-check the files, which is
    /// what actually starts the download.
    /// </summary>
    public async Task RecheckDiskAsync()
    {
        // Outside DiskFull, or while a recheck is still running, the tick does nothing.
        if (View != LauncherView.DiskFull || _rechecking) return;
        _rechecking = true;
        try
        {
            // Cheap look first: no network while the space still isn't there.
            var r = await _engine.RecheckSpaceAsync();
            // And now and then, so a release that changed meanwhile is offered too.
            if (!DiskShort(r) || DateTime.UtcNow - _checkedAt > UpdateEvery)
            {
                r = await _engine.CheckAsync();
                _checkedAt = DateTime.UtcNow;
            }
            // The result is applied unless it is still short for an install or update; any other
            // outcome leaves DiskFull and stops the watch.
            if (View == LauncherView.DiskFull
                && !(DiskShort(r) && r.State is GameState.NotInstalled or GameState.UpdateAvailable))
            {
                StopDiskWatch();
                Apply(r);
            }
        }
        catch (Exception ex) { _engine.Log("re-checking the free space failed", ex); }
        finally { _rechecking = false; }
    }

    /// <summary>Coming back to the window asks once: the moment space is freed is not a timer's business.</summary>
    public void WindowActivated()
    {
        // Coming back to the window picks its one action: disk space, a running game, or a quiet
        // check when the last one is over a minute old.
        if (View == LauncherView.DiskFull) _ = RecheckDiskAsync();
        else if (View == LauncherView.Running) _ = RecheckRunningAsync();
        else if (DateTime.UtcNow - _checkedAt > FrontAfter) _ = QuietCheckAsync();
    }

    /// <summary>
    /// Zero free bytes counts as unknown and never as short; 12 GB needed with 8 GB free is short.
    /// </summary>
    private static bool DiskShort(CheckResult r) =>
        r.DiskBytesFree > 0 && r.DiskBytesNeeded > r.DiskBytesFree;

    /// <summary>The notes panel: the game's pitch before an install, the release notes after it.</summary>
    private void BuildNotes(CheckResult? r)
    {
        // Null draws the placeholder while a check is out.
        if (r == null)
        {
            NotesTitle = "What's new";
            NotesAside = "";
            NotesAsideNew = false;
            NoteRows = Array.Empty<NoteRow>();
            NotesEmptyText = "Reading the release notes…";
            return;
        }
        var installed = r.InstalledVersion;
        if (installed == null)
        {
            // Nothing installed: this is the pitch plus what's about to be needed.
            NotesTitle = "The game";
            NotesAsideNew = false;
            NotesAside = r.DownloadBytes > 0 ? Format.Rough(r.DownloadBytes) : "";
            NoteRows = GamePitch.Lines.Select(l => NoteRow.Bullet(l, false)).ToList();
            return;
        }
        NotesTitle = "What's new";
        // Current means the result has no newer release but does report the installed one, so the
        // aside names the installed version.
        var current = r.Latest == null && r.Installed != null;
        // Notes come from the newest release when there is one, else from the installed release,
        // else none.
        var releases = r.Latest?.Notes
            ?? r.Installed?.Notes
            ?? Array.Empty<ReleaseNote>();
        var rows = new List<NoteRow>();
        int fresh = 0;
        for (int i = 0; i < releases.Count; i++)
        {
            var n = releases[i];
            // With v1.2 installed and notes for 1.4, 1.3 and 1.2, the first two count as new,
            // fresh ends at 2 and the aside reads "new since v1.2".
            bool isNew = Format.CompareVersions(n.Version, installed) > 0;
            if (isNew) fresh++;
            // Gaps go only between releases, never before the first.
            if (i > 0) rows.Add(NoteRow.Gap());
            rows.Add(NoteRow.Head(n, isNew));
            rows.AddRange(n.Items.Select(t => NoteRow.Bullet(t, isNew)));
            if (isNew) rows.Add(NoteRow.Foot());
        }
        NoteRows = rows;
        NotesAsideNew = fresh > 0;
        // Installed-and-current comes first, then new releases since the installed version, then a
        // release count, then nothing.
        NotesAside = current ? "v" + installed + " installed"
            : fresh > 0 ? "new since v" + installed
            : releases.Count > 0 ? (releases.Count == 1 ? "1 release" : releases.Count + " releases")
            : "";
        // The empty text explains why there are no notes: offline, unreadable, or a release
        // without notes.
        NotesEmptyText = r.State switch
        {
            GameState.Offline => "The notes come with the release: they show here once the launcher reaches the " + Brand.Current.Name + " servers.",
            GameState.Broken => "No notes: the release couldn't be read.",
            _ => "This release has no notes.",
        };
    }

    /// <summary>The single big button: start, install, update, retry — whichever the view says.</summary>
    private void Go()
    {
        // Each view that enables the button has a case here; Checking, Running and the job views
        // fall through and do nothing.
        switch (View)
        {
            case LauncherView.NotInstalled:
            case LauncherView.UpdateAvailable:
            case LauncherView.Paused:
                // Resuming keeps the bar where it stopped; a fresh install or update starts from
                // an empty hold.
                _hold = View == LauncherView.Paused ? Fraction : null;
                // Repair is resumed only from Paused; from NotInstalled or UpdateAvailable it is
                // always a plain update.
                RunUpdateAsync(repair: _repair && View == LauncherView.Paused);
                break;
            case LauncherView.DiskFull:
                // Not a second check: the watch already looks, and this only settles it now.
                _ = RecheckDiskAsync();
                break;
            case LauncherView.UpToDate:
            case LauncherView.Offline:
                _ = PlayAsync();
                break;
            case LauncherView.OfflineNotInstalled:
                _ = CheckAsync();
                break;
            case LauncherView.Error:
                (_retry ?? CheckAsync)();
                break;
        }
    }

    /// <summary>The one true path: fetch what differs, then verify the whole of it.</summary>
    private async Task RunUpdateAsync(bool repair)
    {
        // A game that is running blocks the update; the screen switches to Running and watches it.
        if (_engine.IsGameRunning)
        {
            View = LauncherView.Running;
            StartRunWatch();
            return;
        }
        // A fresh source per job, so a pause from an earlier job can't cancel this one.
        _repair = repair;
        _moving = false;
        _work = new CancellationTokenSource();
        _progress = new UpdateProgress(UpdatePhase.Preparing);
        View = LauncherView.Downloading;
        var progress = new Progress<UpdateProgress>(OnProgress);
        try
        {
            // On success the repair flag is cleared before the new check, so the next screen isn't
            // drawn as a repair.
            await _engine.UpdateAsync(repair, progress, _work.Token);
            _repair = false;
            await CheckAsync();
        }
        catch (OperationCanceledException) when (_work.IsCancellationRequested)
        {
            // What was fetched is already on disk.
            View = LauncherView.Paused;
        }
        catch (UpdateException ex)
        {
            // The engine's own message is shown; the retry repeats the same kind of job.
            _engine.Log("the update failed: " + ex.Message, ex);
            // The retry resumes the same job, so a failed repair retries as a repair.
            Retry(() => RunUpdateAsync(repair), ResumeWords(repair), ResumeTip(repair));
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            _engine.Log("the update failed", ex);
            Retry(() => RunUpdateAsync(repair), ResumeWords(repair), ResumeTip(repair));
            Fail("The update stopped on an unexpected problem. Nothing was changed; the log has the details.");
        }
    }

    /// <summary>
    /// Labels the retry: with v2.1 latest and something installed it reads "Resume the v2.1
    /// update"; with nothing installed, "Resume installing v2.1"; a repair doesn't name a version.
    /// </summary>
    private string ResumeWords(bool repair)
    {
        var v = LatestVersion;
        return !repair ? (_check?.InstalledVersion != null ? "Resume the v" + v + " update" : "Resume installing v" + v)
            : "Repair the game's files";
    }

    private string ResumeTip(bool repair) => !repair
        ? "Picks up where it stopped: what was already fetched is kept."
        : "Reads the installed files again and fetches the ones that differ.";

    /// <summary>
    /// Every report is kept, but the panel is redrawn only while a job view shows, so a late report
    /// can't paint over another screen.
    /// </summary>
    private void OnProgress(UpdateProgress p)
    {
        _progress = p;
        if (View is LauncherView.Downloading or LauncherView.LauncherUpdate or LauncherView.Switching) RefreshProgress();
    }

    /// <summary>
    /// Starts the game, subscribes to its exit, records the played version, then shows Running or
    /// exits the launcher; any failure shows the Error view with a retry that starts the game
    /// again.
    /// </summary>
    private void Launch()
    {
        try
        {
            _game = _engine.Launch();
            // The exit handler brings the launcher back to a fresh check after the game closes.
            _game.Exited += OnGameExited;
            // A game that has already ended never raises Exited to a listener added now.
            if (_game.HasExited) OnGameExited(_game, EventArgs.Empty);
            // Remember what was just played.
            if ((_check?.Latest?.Version ?? _check?.InstalledVersion) is { } played
                && _engine.Settings.LastSeenVersion != played)
            {
                // The newest known version counts as played, falling back to the installed one.
                _engine.Settings.LastSeenVersion = played;
                SaveSettings();
            }
            View = LauncherView.Running;
            // With close-on-launch the launcher exits right after the game starts.
            if (_engine.Settings.CloseOnLaunch) _ui?.Exit();
        }
        catch (UpdateException ex)
        {
            _engine.Log("starting the game failed: " + ex.Message, ex);
            // Launch is synchronous, so the retry wraps it in a completed task.
            Retry(() => { Launch(); return Task.CompletedTask; }, "Start " + Brand.Current.Name, "Starts the game again.");
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            _engine.Log("starting the game failed", ex);
            Retry(() => { Launch(); return Task.CompletedTask; }, "Start " + Brand.Current.Name, "Starts the game again.");
            Fail(Brand.Current.Name + " didn't start. The log has the details.");
        }
    }

    /// <summary>
    /// Exited may be raised off the UI thread, so the work is posted to the dispatcher.
    /// </summary>
    private void OnGameExited(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // The first handler clears _game, so a second call, from the HasExited path or the
            // event, does nothing.
            if (_game == null) return; // heard already
            _game.Exited -= OnGameExited;
            _game = null;
            _ = CheckAsync();
        });

    /// <summary>
    /// Watches a game the launcher was reopened against (Process.Exited never fires for what
    /// this launcher didn't start). One timer, alive only while the Running shape is showing.
    /// </summary>
    private void StartRunWatch()
    {
        // A game this launcher started reports its own exit, so no timer is needed for it.
        if (_game != null) return;
        _runTimer ??= new DispatcherTimer(RunningEvery, DispatcherPriority.Background,
            (_, _) => _ = RecheckRunningAsync());
        if (!_runTimer.IsEnabled) _runTimer.Start();
    }

    private void StopRunWatch() => _runTimer?.Stop();

    /// <summary>
    /// Guards RecheckDiskAsync against overlapping runs.
    /// </summary>
    private bool _rechecking;

    /// <summary>
    /// Polls a game found running but not started here; when it has closed, it stops the timer and
    /// checks again.
    /// </summary>
    private async Task RecheckRunningAsync()
    {
        // Leaving Running, or a game with its own exit event, ends the watch.
        if (View != LauncherView.Running || _game != null) { StopRunWatch(); return; }
        if (_runChecking) return;
        _runChecking = true;
        // The process query runs on the thread pool so the UI thread doesn't block; a game still
        // running waits for the next tick.
        try { if (await Task.Run(() => _engine.IsGameRunning)) return; }
        catch (Exception ex) { _engine.Log("asking whether the game still runs failed", ex); return; }
        finally { _runChecking = false; }
        // The view may have changed during the query, so the state is checked again before acting.
        if (View != LauncherView.Running || _game != null) return;
        StopRunWatch();
        _engine.Log("the game this launcher didn't start has closed");
        await CheckAsync();
    }

    /// <summary>
    /// Guards RecheckRunningAsync against overlapping ticks.
    /// </summary>
    private bool _runChecking;

    /// <summary>
    /// Fetches the new launcher, puts it in place, and opens it before this copy exits.
    /// A failure here is reported, not hidden: a launcher that refuses to say why it
    /// didn't update is a trap, and the one that's running already works.
    /// </summary>
    private async Task UpdateLauncherAsync()
    {
        // Shows the launcher-update page, asks the engine to fetch and restart, and exits on
        // success; a failure is shown for a few seconds and then the game's screen returns.
        View = LauncherView.LauncherUpdate;
        _progress = new UpdateProgress(UpdatePhase.Preparing);
        RefreshProgress();
        try
        {
            // True means the new launcher is starting, so this copy exits; false falls through to
            // the game's screen below.
            if (await _engine.UpdateLauncherAndRestartAsync(new Progress<UpdateProgress>(OnProgress), CancellationToken.None))
            {
                _ui?.Exit();
                return;
            }
        }
        catch (Exception ex)
        {
            _engine.Log("the launcher's own update failed", ex);
            var why = ex is UpdateException ? ex.Message : "The new launcher couldn't be put in place.";
            // The message names this launcher's version and says it will try again at the next
            // start.
            LauncherUpdateProblem = why + " This one (" + _engine.LauncherVersion + ") carries on and tries again next start.";
            // The page waits for Continue or for the hold, whichever comes first; the source is
            // dropped afterwards so a late press does nothing.
            _continue = new TaskCompletionSource();
            await Task.WhenAny(_continue.Task, Task.Delay(LauncherProblemHold));
            _continue = null;
            LauncherUpdateProblem = "";
        }
        // The last result is applied again, marked as having no launcher update, to bring back the
        // game's screen.
        if (_check != null) Apply(_check with { LauncherUpdateAvailable = false });
        // Pinging starts here because CheckAsync returns early when this method leaves the page
        // up.
        StartPinging();
    }

    /// <summary>
    /// Completed by ContinueCommand; non-null only while a launcher-update problem is held on
    /// screen.
    /// </summary>
    private TaskCompletionSource? _continue;

    // ------------------------------------------------------------ settings commands

    private void Verify()
    {
        // The settings dialog closes first so the progress panel can be seen.
        _ui?.CloseSettings();
        // The repair path already reads every installed file, so this is one pass, not two.
        if (CanVerify) _ = RunUpdateAsync(repair: true);
    }

    /// <summary>
    /// Picks a folder, then either just points the engine at it when nothing is installed, or moves
    /// the installed game with progress and a pausable source.
    /// </summary>
    private async Task MoveAsync()
    {
        if (_ui == null) return;
        var dir = await _ui.PickFolderAsync("Choose where " + Brand.Current.Name + " lives");
        // A cancelled picker returns null or empty, and nothing changes.
        if (string.IsNullOrEmpty(dir)) return;
        _ui.CloseSettings();
        // With nothing installed there is nothing to move, so no progress is shown and reports are
        // discarded.
        if (_check?.InstalledVersion == null)
        {
            try { await _engine.MoveGameAsync(dir, new Progress<UpdateProgress>(_ => { }), CancellationToken.None); }
            catch (Exception ex)
            {
                _engine.Log("choosing the game folder failed", ex);
                Retry(() => CheckAsync(), "Check for updates", "Asks the " + Brand.Current.Name + " servers again.");
                Fail(ex is UpdateException ? ex.Message : "The game folder couldn't be set. Nothing was changed.");
                return;
            }
            Raise(nameof(GameDir));
            Raise(nameof(GameDirShort));
            await CheckAsync();
            return;
        }
        // From here the move uses the download panel, titled as a move.
        _moving = true;
        _work = new CancellationTokenSource();
        _progress = new UpdateProgress(UpdatePhase.Preparing);
        View = LauncherView.Downloading;
        try
        {
            // Reports go to OnProgress, so the panel follows the move like a download.
            await _engine.MoveGameAsync(dir, new Progress<UpdateProgress>(OnProgress), _work.Token);
            _moving = false;
            Raise(nameof(GameDir));
            Raise(nameof(GameDirShort));
            await CheckAsync();
        }
        catch (Exception ex)
        {
            // The move flag is cleared before Fail redraws, so the error screen isn't drawn as a
            // move.
            _moving = false;
            _engine.Log("moving the game failed", ex);
            Retry(() => CheckAsync(), "Check for updates", "Asks the " + Brand.Current.Name + " servers again.");
            Fail(ex is UpdateException ? ex.Message : "The game folder couldn't be moved. Nothing was changed.");
        }
    }

    /// <summary>
    /// Removes everything through the engine and exits; a failure shows the Error view with a check
    /// as its retry.
    /// </summary>
    public async Task UninstallAsync()
    {
        try
        {
            await _engine.UninstallAsync(CancellationToken.None);
            _ui?.Exit();
        }
        catch (Exception ex)
        {
            _engine.Log("uninstalling failed", ex);
            Retry(() => CheckAsync(), "Check for updates", "Asks the " + Brand.Current.Name + " servers again.");
            Fail(ex is UpdateException ? ex.Message : Brand.Current.Name + " couldn't be removed. The log has the details.");
        }
    }

    // ------------------------------------------------------------ the rest of the status line

    private void StatusAction()
    {
        // Each case matches the action label Refresh gives that view: Change…, Open folder,
        // Settings, Move…, Try again and Open logs.
        switch (View)
        {
            case LauncherView.NotInstalled: MoveAsync(); break;
            case LauncherView.UpToDate: SafeOpen("game"); break;
            case LauncherView.Downloading: _ui?.ShowSettings(); break;
            case LauncherView.DiskFull: MoveAsync(); break;
            case LauncherView.Offline: CheckAsync(); break;
            case LauncherView.Error: SafeOpen("logs"); break;
        }
    }

    /// <summary>
    /// Records the message, optionally replaces the retry, and shows Error.
    /// </summary>
    private void Fail(string problem, Func<Task>? retry = null)
    {
        _problem = problem;
        if (retry != null) _retry = retry;
        View = LauncherView.Error;
        // If the view was already Error the setter doesn't redraw, so the new message needs this
        // explicit call.
        Refresh();
    }

    /// <summary>
    /// Asks how far away the servers are: once at launch and then every half minute, only
    /// while the launcher is showing (CheckAsync re-enters here after an update).
    /// </summary>
    private void StartPinging()
    {
        // With no server nothing is pinged and no timer is made.
        if (!HasServer) return;
        _ = PingAsync();
        // The first call builds the timer; later calls only ping once more.
        if (_pingTimer != null) return;
        _pingTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => _ = PingAsync());
        _pingTimer.Start();
    }

    /// <summary>
    /// The game going on top would otherwise leave this window spending the player's own
    /// bandwidth on a number nobody can read; stopped, the last answer simply stays put.
    /// </summary>
    public void SetPingActive(bool active)
    {
        // Before StartPinging there is no timer, so this does nothing.
        if (_pingTimer == null) return;
        // Coming back pings at once instead of waiting up to 30 seconds.
        if (active && !_pingTimer.IsEnabled) { _pingTimer.Start(); _ = PingAsync(); }
        else if (!active) _pingTimer.Stop();
    }

    private async Task PingAsync()
    {
        // The endpoint comes from the latest release, then the installed one, then the engine's
        // default.
        if (!HasServer || Server is not { } server) return;
        ServerAddress = server.ToString();
        // Asking shows only before the first answer; later pings keep the last answer on screen
        // while they run.
        if (_server == null) ServerLook = ServerLook.Asking;
        try { _server = await _engine.PingServerAsync(server); }
        catch (Exception ex)
        {
            _engine.Log("the server ping failed", ex);
            // A ping that throws is treated as an offline server with its own message.
            _server = new ServerStatus(false, null, "The server didn't answer.");
        }
        RefreshServer();
    }

    /// <summary>
    /// Draws the server block from _server: Asking before any answer, Online with a ping, or
    /// Offline.
    /// </summary>
    private void RefreshServer()
    {
        if (!HasServer || Server is not { } server) { ServerAddress = ""; Raise(nameof(LogsTip)); return; }
        ServerAddress = server.ToString();
        Raise(nameof(LogsTip));
        if (_server == null)
        {
            ServerLook = ServerLook.Asking;
            PingText = "";
            PingBars = 0;
            ServerTip = "Where online rooms, matches and rejoins run. The launcher is asking whether it's up.";
            ServerLine = "Asking whether it's up…";
            return;
        }
        if (_server.Online)
        {
            ServerLook = ServerLook.Online;
            int ms = _server.PingMs ?? 0;
            PingText = _server.PingMs is { } pms ? $"{pms} ms" : "";
            // Bars from the round trip: 45 ms gives 4, 75 gives 3, 150 gives 2, 250 gives 1, and
            // an unknown or zero ping gives 3.
            PingBars = ms <= 0 ? 3 : ms < 60 ? 4 : ms < 110 ? 3 : ms < 180 ? 2 : 1;
            ServerTip = ServerWhat + (_server.PingMs is { } roundTrip ? $" {roundTrip} ms is your round trip." : "");
            ServerLine = "Online play is open";
            return;
        }
        ServerLook = ServerLook.Offline;
        PingText = "—";
        PingBars = 0;
        ServerTip = ServerWhat + " It didn't answer just now; the launcher asks again every 30 seconds.";
        // Offline with a game installed tells the player that offline modes still work.
        ServerLine = _check?.InstalledVersion != null ? "Skirmish and campaign still work" : "Online play is closed for now";
    }

    /// <summary>
    /// Empty until a check reports a newer release.
    /// </summary>
    private string LatestVersion => _check?.Latest?.Version ?? "";

    /// <summary>
    /// Sets the big button and the status line for the current view, and raises every property that
    /// depends on the view.
    /// </summary>
    private void Refresh()
    {
        var c = _check;
        var latest = LatestVersion;
        var installed = c?.InstalledVersion ?? "";
        // The action is cleared first, so views that don't set one show none.
        StatusActionText = "";
        StatusActionTip = "";
        // The job flags are cleared outside the four progress views; those views set them in
        // RefreshProgress.
        if (View is not (LauncherView.Downloading or LauncherView.Paused or LauncherView.LauncherUpdate or LauncherView.Switching))
        {
            JobShown = false;
            JobRunning = false;
            PauseEnabled = false;
            ProgressPaused = false;
        }

        switch (View)
        {
            case LauncherView.Checking:
                Go("CHECKING…", "", false, "Checking", "Asking the " + Brand.Current.Name + " servers for the newest release.");
                // The quiet line keeps the installed version visible while the check runs.
                Quiet(installed.Length > 0 ? GlyphKind.Verified : GlyphKind.None,
                    installed.Length > 0 ? "v" + installed + " installed" : "");
                break;

            case LauncherView.NotInstalled:
            {
                // Sizes fall back to 0 when the check didn't report them.
                var dl = Format.Bytes(c?.DownloadBytes ?? 0);
                var disk = Format.Bytes(c?.Latest?.InstallBytes ?? 0);
                Go("INSTALL", dl + " download · " + disk + " on disk", true, "Install",
                    $"Downloads {dl} and unpacks it to {disk}. You can pause at any time and pick up where it stopped.");
                Quiet(GlyphKind.Folder, "Installs to " + GameDirShort, "Change…", "Choose another folder or drive before installing.");
                break;
            }

            case LauncherView.UpdateAvailable:
                Go("UPDATE", "v" + latest + " · " + Format.Rough(c?.DownloadBytes ?? 0), true, "Update",
                    "Only what changed since v" + installed + " is downloaded; the game plays again as soon as it's done.");
                Quiet(GlyphKind.Retry, "You have v" + installed + ". Updating keeps your saves and settings.");
                break;

            case LauncherView.UpToDate:
                Go("PLAY", "v" + installed + " · up to date", true, "Play",
                    _engine.Settings.CloseOnLaunch
                        ? "Starts v" + installed + ", and the launcher closes."
                        : "Starts v" + installed + ". The launcher waits behind the game and checks again when you close it.");
                Quiet(GlyphKind.Check, InstalledLine, "Open folder", GameDirShort);
                break;

            case LauncherView.Running:
                Go("PLAYING", Brand.Current.Name + " is running", false, "Playing",
                    "The launcher checks for updates when the game closes." + (BrandText.Needs is { Length: > 0 } n ? " " + n : ""));
                Quiet(GlyphKind.Wait, "Checks for updates again when the game closes.");
                break;

            case LauncherView.Offline:
                Go("PLAY", "Offline · playing v" + installed, true, "Play offline",
                    HasServer
                    ? "Starts v" + installed + " as installed: skirmish and campaign work. Updates wait for the servers."
                    : "Starts v" + installed + " as installed. Updates wait for the servers.");
                Box(StatusLook.Warn, GlyphKind.Warning, (_problem ?? "Can't reach the " + Brand.Current.Name + " servers.") + " You can still play; updates wait.",
                    "Try again", "Ask the servers again.");
                break;

            case LauncherView.OfflineNotInstalled:
                Go("TRY AGAIN", "Check for updates", true, "Try again",
                    "Asks the " + Brand.Current.Name + " servers again. Nothing can install until they answer.");
                Box(StatusLook.Warn, GlyphKind.Warning, (_problem ?? "Can't reach the " + Brand.Current.Name + " servers.") + " Check your connection, then try again.");
                break;

            case LauncherView.Error:
                Go("TRY AGAIN", _retry == null ? "Check for updates" : _retryWhat, true, "Try again",
                    _retry == null ? "Asks the " + Brand.Current.Name + " servers again." : _retryTip);
                Box(StatusLook.Problem, GlyphKind.Warning, _problem ?? "Something went wrong.", "Open logs",
                    "The launcher's log, for a bug report.");
                break;

            case LauncherView.DiskFull:
            {
                // With 12 GB needed and 8 GB free, shortBy is 4 GB; Max keeps it from going
                // negative when free exceeds needed.
                long needed = c?.DiskBytesNeeded ?? 0, free = c?.DiskBytesFree ?? 0;
                long shortBy = Math.Max(0, needed - free);
                var updating = installed.Length > 0;
                var what = updating ? "the update plus room to unpack" : "the game's " + Format.Bytes(c?.Latest?.InstallBytes ?? 0) + " plus room to unpack";
                Go(updating ? "UPDATE" : "INSTALL", "Needs " + Format.Bytes(shortBy) + " more space", false,
                    updating ? "Update" : "Install",
                    "Free " + Format.Bytes(shortBy) + " on this drive, or move the game to another. This comes back by itself once there's room.");
                Box(StatusLook.Problem, GlyphKind.Warning, $"Needs {Format.Bytes(needed)} free: {what}. This drive has {Format.Bytes(free)}.",
                    "Move…", "Choose another folder (another drive) for the game.");
                break;
            }

            case LauncherView.Downloading:
            case LauncherView.Paused:
            case LauncherView.LauncherUpdate:
            case LauncherView.Switching:
                // The progress views draw everything from the last report.
                RefreshProgress();
                break;
        }

        // These depend on View but aren't raised by its setter, so every redraw raises them.
        Raise(nameof(IsLauncherUpdate));
        Raise(nameof(IsSwitching));
        Raise(nameof(IsMain));
        Raise(nameof(IsChecking));
        Raise(nameof(ShowNeeds));
        Raise(nameof(CanVerify));
        Raise(nameof(CanMove));
        Raise(nameof(CanUninstall));
        Raise(nameof(VerifyLine));
        // The settings commands re-evaluate their guards, which depend on View and _check.
        VerifyCommand.Refresh();
        MoveCommand.Refresh();
        UninstallCommand.Refresh();
    }

    /// <summary>
    /// Adds the size only when the installed release reports more than zero bytes.
    /// </summary>
    private string InstalledLine => _check?.Installed is { InstallBytes: > 0 } i
        ? "Installed · " + Format.Bytes(i.InstallBytes)
        : "Installed";

    /// <summary>
    /// Sets the big button's five texts and state together, so no view can leave a stale tooltip
    /// behind.
    /// </summary>
    private void Go(string label, string sub, bool enabled, string tipTitle, string tip)
    {
        GoLabel = label;
        GoSub = sub;
        GoEnabled = enabled;
        GoTipTitle = tipTitle;
        GoTip = tip;
    }

    /// <summary>
    /// The plain status line; the action and its tip are empty unless given.
    /// </summary>
    private void Quiet(GlyphKind glyph, string text, string action = "", string actionTip = "")
    {
        Status = StatusLook.Quiet;
        StatusGlyph = glyph;
        StatusText = text;
        StatusActionText = action;
        StatusActionTip = actionTip;
    }

    /// <summary>
    /// The boxed status, Warn or Problem, with an optional action.
    /// </summary>
    private void Box(StatusLook look, GlyphKind glyph, string text, string action = "", string actionTip = "")
    {
        Status = look;
        StatusGlyph = glyph;
        StatusText = text;
        StatusActionText = action;
        StatusActionTip = actionTip;
    }

    /// <summary>
    /// Draws the job panel and the big button from the last report; the launcher update and the
    /// game switch get a simpler bar and return early.
    /// </summary>
    private void RefreshProgress()
    {
        var p = _progress ?? new UpdateProgress(UpdatePhase.Preparing);
        var paused = View == LauncherView.Paused;
        var latest = LatestVersion;
        var installed = _check?.InstalledVersion;
        // A move comes before a repair, and a repair before an install or update; a repair names
        // the installed version when there is one.
        var title = _moving ? "Moving the game"
            : _repair ? "Repairing v" + (installed ?? latest)
            : installed == null ? "Installing v" + latest
            : "Updating to v" + latest;
        // Bytes come before files: 300 of 1200 MB gives 0.25, and with no byte total, 3 of 12
        // files also gives 0.25.
        double ratio = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal
            : p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0;
        // Done always fills the bar, whatever the counts say.
        if (p.Phase == UpdatePhase.Done) ratio = 1;
        ratio = Math.Clamp(ratio, 0, 1);

        // A single file isn't counted, so a one-file job shows no file count.
        var files = p.FilesTotal > 1 ? Format.Count(p.FilesDone) + " of " + Format.Count(p.FilesTotal) + " files" : "";
        var got = p.BytesTotal > 0 ? Format.Amount(p.BytesDone) + " of " + Format.Amount(p.BytesTotal) : "";
        BytesText = p.BytesTotal > 0 ? Format.Bytes(p.BytesDone, true) + " of " + Format.Bytes(p.BytesTotal, true) : "";
        var speed = Format.Rate(p.BytesPerSecond);
        var left = Format.Left(p.Remaining);
        // Speed and time left are joined with " · " only when both exist; otherwise the one
        // present, or nothing.
        RateText = speed.Length > 0 && left.Length > 0 ? speed + " · " + left : speed + left;
        ProgressPaused = paused;

        // The launcher update and the game switch have a bar of their own.
        if (View is LauncherView.LauncherUpdate or LauncherView.Switching)
        {
            // Preparing, or a report with no totals at all, gives a moving bar with no percentage.
            Indeterminate = p.Phase == UpdatePhase.Preparing || (p.BytesTotal <= 0 && p.FilesTotal <= 0);
            Fraction = ratio;
            PercentText = Indeterminate ? "" : $"{Math.Floor(ratio * 100):0}%";
            Raise(nameof(SwitchStatusLine));
            return;
        }

        // Fetching means downloading during a plain update, scanning during a repair, or applying
        // during a move; only then does the bar follow the report's ratio.
        var fetching = p.Phase == UpdatePhase.Downloading && !_repair
            || (_repair && p.Phase == UpdatePhase.Scanning)
            || (_moving && p.Phase == UpdatePhase.Applying);
        // Checking covers preparing, scanning for a plain update, and any unfinished move phase
        // that isn't fetching; the bar holds at _hold or sweeps while nothing is held.
        var checking = !fetching && (p.Phase == UpdatePhase.Preparing || (p.Phase == UpdatePhase.Scanning && !_repair)
            || (_moving && p.Phase != UpdatePhase.Done));
        // No totals means no meaningful percentage for the sub-line.
        var unknown = p.BytesTotal <= 0 && p.FilesTotal <= 0;

        if (fetching)
        {
            // The first fetching report drops the hold and the bar follows the real ratio from
            // then on.
            _hold = null;
            Fraction = ratio;
            Indeterminate = false;
        }
        else if (checking)
        {
            Fraction = _hold ?? 0;
            Indeterminate = _hold == null && !paused;
        }
        else
        {
            // Any other phase, such as verifying, shows a full bar.
            Fraction = 1;
            Indeterminate = false;
        }

        // The sub-line percentage is the real ratio, shown only while not fetching and only with
        // known totals after Preparing.
        var pctText = !fetching && !unknown && p.Phase != UpdatePhase.Preparing
            ? $"{Math.Floor(ratio * 100):0}%" : "";
        // The button percentage follows the bar: a Fraction of 0.257 shows "25%".
        PercentText = $"{Math.Floor(Fraction * 100):0}%";
        JobShown = true;
        JobRunning = !paused;

        // Paused shows Resume and a quiet line instead of the transfer panel.
        if (paused)
        {
            // Resumable means bytes were fetched during downloading, so the button can say how
            // much is kept.
            var resumable = p.Phase == UpdatePhase.Downloading && p.BytesDone > 0;
            Go("RESUME", resumable ? PercentText + " · " + got + " kept" : "Picks up where it stopped", true, "Resume",
                resumable ? "Carries on from " + Format.Amount(p.BytesDone) + ": nothing is fetched twice." : "Carries on from where it stopped.");
            PauseEnabled = false;
            Quiet(GlyphKind.Pause, (files.Length > 0 && resumable ? "Paused at " + files : "Paused"));
            return;
        }

        var verb = _moving ? "MOVING" : _repair ? "REPAIRING" : installed == null ? "INSTALLING" : "UPDATING";
        // Applying files and moving can't pause, so the pause button and its tip say so.
        var canStop = p.Phase != UpdatePhase.Applying && !_moving;
        var phaseWord = p.Phase switch
        {
            UpdatePhase.Preparing => _moving ? "Getting ready to move" : "Getting the release ready",
            UpdatePhase.Scanning => _repair ? "Reading every installed file" : "Checking what's on disk",
            UpdatePhase.Downloading => "Fetching the files that differ",
            UpdatePhase.Verifying => "Checking every file",
            UpdatePhase.Applying => _moving ? "Moving the files" : "Putting files in place",
            _ => title,
        };
        // While fetching, the label carries the percentage and the sub-line shows time left and
        // speed; otherwise the sub-line names the phase.
        Go(fetching ? verb + " " + PercentText : verb,
            fetching && speed.Length > 0 && p.Phase == UpdatePhase.Downloading
                ? (left.Length > 0 ? left + " · " + speed : speed)
                : (pctText.Length > 0 ? phaseWord + " · " + pctText : phaseWord),
            false, title,
            canStop
            ? "Pause with the button beside it: what was fetched is kept, and Resume carries on from it."
            : "Files are being put in place: this finishes by itself in a moment.");
        PauseEnabled = canStop;
        PauseTip = canStop ? "What was fetched is kept, and Resume carries on from it."
            : "Files are being put in place: this can't pause.";

        Status = StatusLook.Transfer;
        // Files and fetched bytes joined with " · "; the byte part only while downloading.
        TransferText = string.Join(" · ", new[] { files, p.Phase == UpdatePhase.Downloading ? got : "" }.Where(x => x.Length > 0));
        // When neither part applies, the fetched bytes are shown alone, and they are empty when
        // the byte total is unknown.
        if (TransferText.Length == 0) TransferText = got;
        StatusActionText = "Settings";
        StatusActionTip = "Limit the download speed, or open the game's folder.";
    }
}
