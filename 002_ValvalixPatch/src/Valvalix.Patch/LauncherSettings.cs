using System.Text.Json;

namespace Valvalix.Patch;

// Per-user launcher settings.
public sealed class LauncherSettings
{
    /// <summary>
    /// Left unset, every setting here defaults to null, zero or false; only Channel starts with a
    /// value.
    /// </summary>
    public string? GameDir { get; set; }

    public int DownloadLimitKBps { get; set; }

    public bool CloseOnLaunch { get; set; }

    public string? LastSeenVersion { get; set; }

    public string? LaunchArgs { get; set; }

    // Which release line the updater reads; "live" unless changed.
    public string Channel { get; set; } = "live";

    public bool ReduceMotion { get; set; }
}
