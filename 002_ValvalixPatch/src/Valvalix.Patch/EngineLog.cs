namespace Valvalix.Patch;

/// <summary>The launcher's log: one line per event, with the time, and an exception's whole text under its line.</summary>
public sealed class EngineLog
{
    readonly object gate = new();

    EngineLog(string file) => File = file;

    /// <summary>The file written to.</summary>
    public string File { get; }

    /// <summary>The log <c>{name}.log</c> in <paramref name="dir"/>.</summary>
    public static EngineLog For(string dir, string name) => new(Path.Combine(dir, name + ".log"));

    public void Info(string message) => Write("info", message, null);

    public void Warn(string message, Exception? ex = null) => Write("warn", message, ex);

    public void Error(string message, Exception? ex = null) => Write("error", message, ex);

    void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level,-5} {message}{Environment.NewLine}";
        if (ex is not null) line += ex + Environment.NewLine;
        // A log that can't be written never stops the launcher.
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, line);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
