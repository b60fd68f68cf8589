namespace Valvalix.Patch;

/// <summary>The free space of the real drives. A folder not made yet is measured on the drive of its nearest existing parent.</summary>
public sealed class SystemDiskSpace : IDiskSpace
{
    public static readonly SystemDiskSpace Instance = new();

    public long FreeBytes(string path) => new DriveInfo(VolumeRoot(path)).AvailableFreeSpace;

    /// <summary>The mount point (Linux) or drive root (Windows) holding <paramref name="path"/>.</summary>
    public string VolumeRoot(string path)
    {
        var full = Path.GetFullPath(path);
        var existing = full;
        while (!Directory.Exists(existing) && Path.GetDirectoryName(existing) is { } parent) existing = parent;
        if (OperatingSystem.IsWindows()) return Path.GetPathRoot(existing)!;
        // The longest mount point the path lies under.
        return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName)
            .Where(root => InstallLayout.IsSameOrUnder(existing, root))
            .MaxBy(root => root.Length) ?? "/";
    }
}
