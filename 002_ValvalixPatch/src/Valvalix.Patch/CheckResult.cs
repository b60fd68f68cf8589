/*
 * Immutable record that bundles an update check's state, the latest and installed releases, byte
 * counts and an optional problem.
 */
namespace Valvalix.Patch;

public sealed record CheckResult(
    GameState State,
    ReleaseInfo? Latest,
    ReleaseInfo? Installed,
    string? InstalledVersion,
    long DownloadBytes,
    long DiskBytesNeeded,
    long DiskBytesFree,
    bool LauncherUpdateAvailable = false,
    string? Problem = null);
