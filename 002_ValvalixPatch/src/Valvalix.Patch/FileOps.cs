using System.Runtime.InteropServices;

namespace Valvalix.Patch;

/// <summary>The file operations the updater repeats: forgiving deletes, execute bits, and moves that wait out a file held open for a moment.</summary>
public static class FileOps
{
    /// <summary>How long a move or delete keeps trying while another program holds the file (Windows).</summary>
    public static readonly TimeSpan SharingRetryFor = TimeSpan.FromSeconds(10);

    public static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Removes the folder and all in it; true when it is gone.</summary>
    public static bool TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return !Directory.Exists(dir); }
    }

    /// <summary>Sets the file's execute bits on or off; nothing to do on Windows.</summary>
    public static void SetMode(string path, bool exec)
    {
        if (OperatingSystem.IsWindows()) return;
        const UnixFileMode x = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        var mode = File.GetUnixFileMode(path);
        var want = exec ? mode | x : mode & ~x;
        if (want != mode) File.SetUnixFileMode(path, want);
    }

    /// <summary>Puts the execute bits on a file that exists.</summary>
    public static void EnsureExec(string path)
    {
        if (File.Exists(path)) SetMode(path, true);
    }

    /// <summary>Moves a file over another, retrying while a sharing problem lasts.</summary>
    public static void MoveWithRetry(string from, string to)
    {
        var deadline = DateTime.UtcNow + SharingRetryFor;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (Exception e) when (IsSharingProblem(e) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(Math.Min(50 * (attempt + 1), 500));
            }
        }
    }

    /// <summary>Removes the empty folders from <paramref name="dir"/> up to, not including, <paramref name="stopAt"/>.</summary>
    public static void RemoveEmptyParents(string? dir, string stopAt)
    {
        while (dir is not null && !InstallLayout.SamePath(dir, stopAt) && InstallLayout.IsSameOrUnder(dir, stopAt))
        {
            try
            {
                if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) return;
                Directory.Delete(dir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
            dir = Path.GetDirectoryName(dir);
        }
    }

    /// <summary>Another program has the file open (Windows: sharing or lock violation).</summary>
    public static bool IsSharingProblem(Exception e) =>
        e is IOException && (e.HResult & 0xFFFF) is 32 or 33 || e is UnauthorizedAccessException && OperatingSystem.IsWindows();

    /// <summary>A folder no uninstall or move may remove: a drive root, the user's home, or a system folder.</summary>
    public static bool IsDangerousToDelete(string dir)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        if (Path.GetPathRoot(full) is { } root && InstallLayout.SamePath(full, root)) return true;
        var keep = new[]
        {
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
        };
        if (keep.Select(Environment.GetFolderPath).Any(k => k.Length > 0 && InstallLayout.SamePath(k, full))) return true;
        return !OperatingSystem.IsWindows() && new[] { "/bin", "/boot", "/dev", "/etc", "/home", "/lib", "/opt", "/proc", "/root", "/sbin", "/sys", "/tmp", "/usr", "/var" }
            .Any(s => InstallLayout.SamePath(s, full));
    }
}
