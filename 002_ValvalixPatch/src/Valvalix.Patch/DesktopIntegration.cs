using System.Diagnostics;

namespace Valvalix.Patch;

/// <summary>Where the desktop keeps the user's launchers: the Linux applications folder, the Windows Start menu and desktop. All null: nowhere.</summary>
public sealed record DesktopPaths(string? Applications = null, string? StartMenu = null, string? DesktopFolder = null)
{
    public static DesktopPaths ForCurrentUser(Platform platform)
    {
        if (platform == Platform.Windows)
            return new(null, Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        return new(Path.Combine(InstallLayout.DataHome(), "applications"));
    }
}

/// <summary>The launcher as the desktop knows it: its menu entry with the brand's icon and window class, and (Windows) its uninstall entry.</summary>
public static class DesktopIntegration
{
    /// <summary>The X11 window class the desktop entry's StartupWMClass names, so the dock groups the window with its entry.</summary>
    public static string WmClass => Brand.Current.Install.WmClass;

    static string IconFile(InstallLayout layout) => Path.Combine(layout.LauncherDir, "icon.png");

    static IEnumerable<string> Entries(DesktopPaths desktop)
    {
        var install = Brand.Current.Install;
        if (desktop.Applications is { } apps) yield return Path.Combine(apps, install.LinuxDesktopId + ".desktop");
        if (desktop.StartMenu is { } menu) yield return Path.Combine(menu, install.WindowsShortcut + ".url");
        if (desktop.DesktopFolder is { } folder) yield return Path.Combine(folder, install.WindowsShortcut + ".url");
    }

    /// <summary>Writes the icon beside the installed launcher and an entry that starts it in each desktop place.</summary>
    public static void Install(InstallLayout layout, DesktopPaths desktop, byte[]? iconPng, EngineLog log)
    {
        var brand = Brand.Current;
        if (iconPng is not null)
        {
            Directory.CreateDirectory(layout.LauncherDir);
            File.WriteAllBytes(IconFile(layout), iconPng);
        }
        foreach (var entry in Entries(desktop))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.WriteAllText(entry, entry.EndsWith(".desktop")
                ? $"""
                  [Desktop Entry]
                  Type=Application
                  Name={brand.Name}
                  Comment={brand.Tagline}
                  Exec="{layout.LauncherExe}"
                  Icon={IconFile(layout)}
                  Terminal=false
                  Categories=Game;
                  StartupWMClass={WmClass}

                  """
                : $"[InternetShortcut]\r\nURL={new Uri(layout.LauncherExe).AbsoluteUri}\r\nIconFile={layout.LauncherExe}\r\nIconIndex=0\r\n");
            log.Info($"desktop entry written: {entry}");
        }
    }

    /// <summary>Removes what <see cref="Install"/> wrote, and the uninstall entry.</summary>
    public static void Remove(InstallLayout layout, DesktopPaths desktop, EngineLog log)
    {
        foreach (var entry in Entries(desktop).Where(File.Exists))
            if (FileOps.TryDelete(entry)) log.Info($"desktop entry removed: {entry}");
        if (OperatingSystem.IsWindows()) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }

    static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Brand.Current.Install.WindowsDir;

    /// <summary>The Windows uninstall entry's version and size; Linux has no such entry.</summary>
    public static void UpdateInstalledSize(InstallLayout layout, DesktopPaths desktop, string version, long bytes, EngineLog log)
    {
        if (!OperatingSystem.IsWindows() || desktop.StartMenu is null) return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", Brand.Current.Name);
            key.SetValue("DisplayVersion", version);
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("UninstallString", $"\"{layout.LauncherExe}\" --uninstall");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            log.Warn("the uninstall entry couldn't be written", e);
        }
    }
}

/// <summary>Removes the game, the launcher's files and state, and its desktop entries. Never a folder <see cref="FileOps.IsDangerousToDelete"/> names.</summary>
public static class Uninstaller
{
    public static void Run(InstallLayout layout, DesktopPaths desktop, string gameDir, EngineLog log, string? processPath,
        Func<ProcessStartInfo, Process?> start)
    {
        if (Directory.Exists(gameDir) && !FileOps.IsDangerousToDelete(gameDir))
            log.Info(FileOps.TryDeleteDirectory(gameDir) ? $"uninstall: removed {gameDir}" : $"uninstall: {gameDir} couldn't be removed whole");
        DesktopIntegration.Remove(layout, desktop, log);
        if (FileOps.IsDangerousToDelete(layout.Root)) return;
        log.Info($"uninstall: removing {layout.Root}");
        // A running Windows program can't be removed: a shell removes the folder once this launcher has closed.
        if (OperatingSystem.IsWindows() && processPath is not null && InstallLayout.IsSameOrUnder(processPath, layout.Root))
        {
            var info = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { "/c", "timeout", "/t", "3", "/nobreak", ">nul", "&", "rmdir", "/s", "/q", layout.Root }) info.ArgumentList.Add(a);
            start(info)?.Dispose();
            return;
        }
        FileOps.TryDeleteDirectory(layout.Root);
    }
}
