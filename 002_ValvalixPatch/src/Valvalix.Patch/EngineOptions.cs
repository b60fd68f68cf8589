using System.Diagnostics;

namespace Valvalix.Patch;

/// <summary>
/// What a <see cref="LauncherEngine"/> may be told instead of finding out for itself. All optional: an empty set is the
/// real launcher's engine, on this system, for the current brand.
/// </summary>
public sealed class EngineOptions
{
    public Platform? Platform { get; init; }
    public InstallLayout? Layout { get; init; }
    public EngineLog? Log { get; init; }
    public DesktopPaths? Desktop { get; init; }
    public string? LauncherVersion { get; init; }
    public IDiskSpace? Disk { get; init; }
    public string? GameDir { get; init; }
    public string? Channel { get; init; }

    /// <summary>The launcher file a self-update replaces; by default the running file, when it is the installed copy.</summary>
    public string? LauncherExe { get; init; }

    public Func<ProcessStartInfo, Process?>? StartProcess { get; init; }
    public IReadOnlyList<string>? BaseUrls { get; init; }
    public IReadOnlyDictionary<string, string>? TrustedKeys { get; init; }
    public IReadOnlyList<string>? CatalogUrls { get; init; }
    public int? DownloadLimitKBps { get; init; }
    public HttpMessageHandler? HttpHandler { get; init; }
    public TimeSpan? RetryDelay { get; init; }

    /// <summary>How many downloads run at once.</summary>
    public int Parallelism { get; init; } = 4;

    /// <summary>Called at the updater's named points (see <see cref="Updater"/>); for tests that cut an update short.</summary>
    public Action<string>? Hook { get; init; }
}
