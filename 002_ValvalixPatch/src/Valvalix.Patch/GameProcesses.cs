using System.ComponentModel;
using System.Diagnostics;

namespace Valvalix.Patch;

/// <summary>The game the launcher started: raises <see cref="Exited"/> when it ends and removes its marker then.</summary>
public sealed class GameProcessHandle : IGameProcess
{
    readonly Process process;

    public GameProcessHandle(Process process, string markerFile)
    {
        this.process = process;
        Id = process.Id;
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            FileOps.TryDelete(markerFile);
            Exited?.Invoke(this, EventArgs.Empty);
        };
        // It may have ended before the handler was in place.
        if (process.HasExited) FileOps.TryDelete(markerFile);
    }

    public int Id { get; }

    public bool HasExited => process.HasExited;

    public event EventHandler? Exited;
}

/// <summary>Is the game running, though this launcher may not have started it?</summary>
public static class GameProcesses
{
    /// <summary>The marker's process is alive and is the one recorded: same id and start time.</summary>
    public static bool IsAlive(GameRunningMarker marker)
    {
        try
        {
            using var p = Process.GetProcessById(marker.Pid);
            if (p.HasExited) return false;
            return Math.Abs(p.StartTime.ToUniversalTime().Ticks - marker.StartTicks) < TimeSpan.TicksPerSecond;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>Any process whose program file lies in <paramref name="dir"/>.</summary>
    public static bool AnyRunningUnder(string dir)
    {
        if (!Directory.Exists(dir)) return false;
        if (OperatingSystem.IsLinux())
        {
            foreach (var proc in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(proc), out _)) continue;
                try
                {
                    if (new FileInfo(Path.Combine(proc, "exe")).LinkTarget is { } exe && InstallLayout.IsSameOrUnder(exe, dir)) return true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            return false;
        }
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { if (p.MainModule?.FileName is { } exe && InstallLayout.IsSameOrUnder(exe, dir)) return true; }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return false;
    }
}
