namespace Valvalix.Patch;

/// <summary>
/// Where one brand's launcher keeps everything on this machine: the launcher itself, its state, logs and
/// staging area, and the game folder it installs to unless told otherwise.
/// </summary>
public sealed record InstallLayout(string Root, string LauncherFile)
{
    public string LauncherDir => Path.Combine(Root, "launcher");
    public string LauncherExe => Path.Combine(LauncherDir, LauncherFile);
    public string StateDir => Path.Combine(Root, "state");
    public string LogsDir => Path.Combine(Root, "logs");
    public string StagingDir => Path.Combine(Root, "staging");
    public string SettingsFile => Path.Combine(StateDir, "settings.json");
    public string InstalledGameFile => Path.Combine(StateDir, "installed.json");
    public string GameRunningFile => Path.Combine(StateDir, "game-running.json");
    public string DefaultGameDir => Path.Combine(Root, "game");

    /// <summary>The current brand's layout on this system.</summary>
    public static InstallLayout ForCurrentOs() => ForBrand(Brand.Current.Install, Platforms.Current);

    /// <summary>Linux: under $XDG_DATA_HOME (else ~/.local/share). Windows: under %LOCALAPPDATA%.</summary>
    public static InstallLayout ForBrand(BrandInstall install, Platform platform)
    {
        if (platform == Platform.Windows)
            return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), install.WindowsDir), install.WindowsLauncherExe);
        return new(Path.Combine(DataHome(), install.LinuxDir), install.LinuxLauncherFile);
    }

    /// <summary>The user's data folder on Linux: $XDG_DATA_HOME when it is an absolute path, else ~/.local/share.</summary>
    internal static string DataHome()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrEmpty(data) || !Path.IsPathRooted(data)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : data;
    }

    static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    static string Normal(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>The same place on disk, written either way.</summary>
    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null && string.Equals(Normal(a), Normal(b), PathComparison);

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or inside it.</summary>
    public static bool IsSameOrUnder(string path, string root)
    {
        var p = Normal(path);
        var r = Normal(root);
        return string.Equals(p, r, PathComparison)
            || p.StartsWith(r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar, PathComparison);
    }
}

/// <summary>The system this launcher runs on.</summary>
public static class Platforms
{
    public static Platform Current => OperatingSystem.IsWindows() ? Platform.Windows : Platform.Linux;
}
