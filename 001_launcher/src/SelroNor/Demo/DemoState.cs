namespace SelroNor.Demo;

/// <summary>
/// Where the demo starts. Live runs the demo engine's timers from a fresh check; every other state freezes the window
/// at the moment it names.
/// </summary>
public enum DemoState
{
    /// <summary>
    /// Live must stay first: the --demo-state error message leaves out the first name when it lists
    /// the states to choose from.
    /// </summary>
    Live,
    Checking,
    NotInstalled,
    Downloading,
    Paused,
    UpdateAvailable,
    UpToDate,
    Running,
    Offline,
    OfflineNotInstalled,
    DiskFull,
    Error,
    LauncherUpdate,
    LauncherUpdateFailed,
    Settings,
    Uninstall,
    OtherGames,
    OtherGamesSwitching,
}
