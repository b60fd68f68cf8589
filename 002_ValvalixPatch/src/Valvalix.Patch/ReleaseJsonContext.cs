using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvalix.Patch;

/// <summary>
/// The JSON of the release store and of the launcher's own state files. <see cref="Default"/> reads,
/// <see cref="Writer"/> writes: indented, and without the members that are null.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(SignatureFile))]
[JsonSerializable(typeof(Catalog))]
[JsonSerializable(typeof(LauncherSettings))]
[JsonSerializable(typeof(InstalledGame))]
[JsonSerializable(typeof(ApplyJournal))]
[JsonSerializable(typeof(GameRunningMarker))]
public sealed partial class ReleaseJsonContext : JsonSerializerContext
{
    static ReleaseJsonContext? writer;

    // Made on first use: the generated half's own statics must be set up first.
    public static ReleaseJsonContext Writer => writer ??= new(new JsonSerializerOptions(Default.Options)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });
}
