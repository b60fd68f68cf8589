namespace Valvalix.Patch;

/// <summary>A release names its files by '/'-separated relative paths; none may leave the folder it is placed in.</summary>
public static class ManifestPaths
{
    /// <summary>Plain relative: no root, no drive, no backslash, no empty, '.' or '..' part.</summary>
    public static bool IsValid(string? rel) =>
        !string.IsNullOrEmpty(rel) && rel.IndexOfAny(['\\', ':', '\0']) < 0 && !rel.StartsWith('/')
        && rel.Split('/').All(p => p.Length > 0 && p != "." && p != "..");

    /// <summary>The full path of <paramref name="rel"/> under <paramref name="root"/>; a path that escapes it is a rejected release.</summary>
    public static string Resolve(string root, string rel)
    {
        if (!IsValid(rel)) throw new ManifestRejectedException($"The release names a file outside the game folder: '{rel}'.", RejectReason.Content);
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!InstallLayout.IsSameOrUnder(full, root))
            throw new ManifestRejectedException($"The release names a file outside the game folder: '{rel}'.", RejectReason.Content);
        return full;
    }
}
