using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Valvalix.Patch;

/// <summary>
/// The launcher's state on disk, as JSON. Every write goes to a temporary file first and is then moved over the old one,
/// so a crash leaves either the old file or the new one. A missing or damaged file loads as nothing.
/// </summary>
public static class StateFiles
{
    public static LauncherSettings LoadSettings(string file, EngineLog? log) =>
        Load(file, ReleaseJsonContext.Default.LauncherSettings, log) ?? new LauncherSettings();

    public static void SaveSettings(string file, LauncherSettings settings) => Save(file, settings, ReleaseJsonContext.Writer.LauncherSettings);

    public static InstalledGame? LoadInstalled(string file, EngineLog? log) => Load(file, ReleaseJsonContext.Default.InstalledGame, log);

    public static void SaveInstalled(string file, InstalledGame installed) => Save(file, installed, ReleaseJsonContext.Writer.InstalledGame);

    public static ApplyJournal? LoadJournal(string file, EngineLog? log) => Load(file, ReleaseJsonContext.Default.ApplyJournal, log);

    public static void SaveJournal(string file, ApplyJournal journal) => Save(file, journal, ReleaseJsonContext.Writer.ApplyJournal);

    public static GameRunningMarker? LoadMarker(string file) => Load(file, ReleaseJsonContext.Default.GameRunningMarker, null);

    public static void SaveMarker(string file, GameRunningMarker marker) => Save(file, marker, ReleaseJsonContext.Writer.GameRunningMarker);

    static T? Load<T>(string file, JsonTypeInfo<T> type, EngineLog? log) where T : class
    {
        if (!File.Exists(file)) return null;
        try { return JsonSerializer.Deserialize(File.ReadAllBytes(file), type); }
        catch (JsonException e)
        {
            log?.Warn($"{file} is damaged; it is read as missing", e);
            return null;
        }
    }

    static void Save<T>(string file, T value, JsonTypeInfo<T> type)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(fs, value, type);
            fs.Flush(flushToDisk: true);
        }
        FileOps.MoveWithRetry(temp, file);
    }
}
