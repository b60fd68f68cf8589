using System;
using System.Globalization;
using System.IO;
using Valvalix.Patch;

namespace SelroNor.ViewModels;

/// <summary>Numbers and paths as the window writes them.</summary>
public static class Format
{
    /// <summary>
    /// Invariant culture, so decimals always use a dot. The units are binary: 1,610,612,736 bytes
    /// is "1.5 GB", and 5,400,000 bytes is "5 MB" ("5.1 MB" when precise). 300 KiB/s is "300 KB/s".
    /// 59.2 s left is "60 s left", 61 s is "2 min left", and 3 h 5 min is "3 h 5 min left".
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>The folder with the home folder written as ~.</summary>
    public static string Folder(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Windows the full path is always shown. Elsewhere "/home/u/Games" becomes "~/Games"
        // only when the path is the home folder or under it.
        return home.Length > 0 && InstallLayout.IsSameOrUnder(path, home) && !OperatingSystem.IsWindows()
            ? "~" + path[home.Length..]
            : path;
    }

    /// <summary>"1.3 GB"; <paramref name="precise"/> keeps a decimal below a gigabyte too.</summary>
    public static string Bytes(long bytes, bool precise = false) => bytes switch
    {
        >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.0", Culture) + " GB",
        >= 1L << 20 => (bytes / (double)(1L << 20)).ToString(precise ? "0.0" : "0", Culture) + " MB",
        >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0", Culture) + " KB",
        _ => bytes.ToString(Culture) + " B",
    };

    /// <summary>"about 1.2 GB": for a size only known to its ceiling.</summary>
    public static string Rough(long bytes) => bytes > 0 ? "about " + Bytes(bytes) : "";

    public static int CompareVersions(string a, string b) => VersionComparer.Instance.Compare(a, b);

    /// <summary>
    /// "N0" with invariant culture: 12345 becomes "12,345".
    /// </summary>
    public static string Count(int n) => n.ToString("N0", Culture);

    /// <summary>A transferred amount as <see cref="Bytes"/> writes it: "412 MB", "1.2 GB".</summary>
    public static string Amount(long bytes) => Bytes(bytes);

    /// <summary>"38.2 MB/s"; empty while there is no rate yet.</summary>
    public static string Rate(double bytesPerSecond) => bytesPerSecond switch
    {
        <= 0 => "",
        >= 1 << 20 => (bytesPerSecond / (1 << 20)).ToString("0.0", Culture) + " MB/s",
        _ => (bytesPerSecond / 1024).ToString("0", Culture) + " KB/s",
    };

    /// <summary>"3 min left"; empty when unknown or done.</summary>
    public static string Left(TimeSpan? left) => left switch
    {
        null => "",
        { TotalSeconds: <= 0 } => "",
        { TotalSeconds: < 60 } l => Math.Ceiling(l.TotalSeconds).ToString(Culture) + " s left",
        { TotalMinutes: < 60 } l => Math.Ceiling(l.TotalMinutes).ToString(Culture) + " min left",
        { } l => ((int)l.TotalHours).ToString(Culture) + " h " + l.Minutes.ToString(Culture) + " min left",
    };
}
