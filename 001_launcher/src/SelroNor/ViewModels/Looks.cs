namespace SelroNor.ViewModels;

/// <summary>The shapes the one screen takes.</summary>
public enum LauncherView
{
    /// <summary>
    /// MainViewModel.Apply maps the engine's game states onto these. LauncherUpdate and Switching
    /// replace the main screen entirely.
    /// </summary>
    Checking, NotInstalled, UpdateAvailable, UpToDate, Running, Offline, OfflineNotInstalled, Error, DiskFull,
    Downloading, Paused, LauncherUpdate, Switching,
}

/// <summary>What sits under the big button: a quiet line, the transfer panel, or a box that warns or says what went wrong.</summary>
public enum StatusLook { Quiet, Transfer, Warn, Problem }

/// <summary>The server line: still asking, up, or not answering.</summary>
public enum ServerLook { Asking, Online, Offline }

/// <summary>One label and its meaning in the settings page's about-pane.</summary>
public sealed record PaneValue(string Label, string Text);
