using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvalix.Patch;

/// <summary>
/// The per-build manifest: every file with its hash and chunks, the launch description and the
/// release details.
/// </summary>
public sealed class Manifest
{
    /// <summary>The only layout this build speaks.</summary>
    public const int CurrentSchema = 1;

    /// <summary>How many notes are passed on to a <see cref="ReleaseInfo"/>.</summary>
    public const int MaxNotes = 8;

    /// <summary>Which schema this file is written in.</summary>
    public required int Schema { get; init; }

    /// <summary>Which product this build is of.</summary>
    public required Product Product { get; init; }

    /// <summary>Which operating system this build runs on.</summary>
    public required Platform Platform { get; init; }

    /// <remarks>Derived, never a stored field: a build's target is its product-platform pair.</remarks>
    [JsonIgnore]
    public string Target => ReleaseTargets.Name(Product, Platform);

    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required string Commit { get; init; }
    public required DateTimeOffset Published { get; init; }

    /// <summary>Informational only.</summary>
    public string? Build { get; init; }

    /// <summary>The launch description for this build.</summary>
    public LaunchSpec? Launch { get; init; }

    /// <summary>The release's game server, passed on to the <see cref="ReleaseInfo"/>.</summary>
    public ServerEndpoint? Server { get; init; }

    /// <summary>Total bytes of the installed build.</summary>
    public required long InstallBytes { get; init; }

    /// <summary>Every file in the build.</summary>
    public required IReadOnlyList<ManifestFile> Files { get; init; }

    /// <remarks>Passes on at most <see cref="MaxNotes"/> notes.</remarks>
    public ReleaseInfo ToReleaseInfo() => new(Version, Commit, Published, Channel, InstallBytes,
        Notes.Take(MaxNotes).ToList(), Server);

    /// <summary>Serializes the manifest to UTF-8 JSON.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, ReleaseJsonContext.Writer.Manifest);

    /// <summary>
    /// Parses a manifest. JSON errors become a <see cref="ManifestRejectedException"/> rather than
    /// leaking a <see cref="JsonException"/>.
    /// </summary>
    public static Manifest Parse(ReadOnlySpan<byte> json)
    {
        // Manifest parsing catches only JsonException; any other exception passes through
        // unchanged.
        try
        {
            // Deserialize returns null for a JSON null literal, which is rejected here as an empty
            // manifest.
            return JsonSerializer.Deserialize(json, ReleaseJsonContext.Default.Manifest)
                ?? throw new ManifestRejectedException("The release manifest is empty.", reason: RejectReason.Content);
        }
        catch (JsonException e)
        {
            throw new ManifestRejectedException("The release manifest is not valid: " + e.Message, e, RejectReason.Content);
        }
    }

    /// <summary>
    /// An absent notes field yields an empty list, so ToReleaseInfo has something to take from.
    /// </summary>
    public IReadOnlyList<ReleaseNote> Notes { get; init; } = [];
}

/// <summary>The executable and arguments a build is launched with.</summary>
public sealed class LaunchSpec
{
    public required string Exe { get; init; }
    public IReadOnlyList<string> Args { get; init; } = [];
}

/// <summary>
/// One file in the build. <see cref="Chunks"/> is the ordered concatenation of the file — their
/// sizes sum to <see cref="Size"/>.
/// </summary>
public sealed class ManifestFile
{
    public required string Path { get; init; }
    public required long Size { get; init; }

    public required string Sha256 { get; init; }

    public bool Exec { get; init; }
    public required IReadOnlyList<ManifestChunk> Chunks { get; init; }

    /// <summary>Each chunk paired with its byte offset in the file.</summary>
    public IEnumerable<(ManifestChunk Chunk, long Offset)> ChunksWithOffsets()
    {
        // Offsets are running sums of the uncompressed S, not the stored Z. Example: chunks with S
        // = 100 and 50 give offsets 0 and 100. A long accumulator lets files past 2 GiB add up
        // without overflow, and the offsets are computed lazily on each enumeration.
        long offset = 0;
        foreach (var c in Chunks)
        {
            yield return (c, offset);
            offset += c.S;
        }
    }
}

/// <summary>
/// Per the ManifestFile rule, the S values of a file's chunks, taken in order, add up to that
/// file's Size.
/// </summary>
public sealed class ManifestChunk
{
    /// <summary>Content hash of the chunk.</summary>
    public required string H { get; init; }

    /// <summary>Uncompressed byte length.</summary>
    public required int S { get; init; }

    /// <summary>Stored byte length.</summary>
    public required int Z { get; init; }

    /// <summary>Chunk encoding.</summary>
    public required string C { get; init; }
}

/// <summary>
/// Alg is stored with each signature, and Algorithm is the one value this build writes into it.
/// </summary>
public sealed class SignatureFile
{
    /// <summary>The only algorithm currently carried by this signature format.</summary>
    public const string Algorithm = "ecdsa-p256-sha256";

    public required string KeyId { get; init; }

    public required string Alg { get; init; }
    public required string Sig { get; init; }

    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, ReleaseJsonContext.Writer.SignatureFile);
}

/// <summary>A rejected release manifest.</summary>
/// <param name="reason">What to tell the player — see <see cref="RejectReason"/> for what each
/// value steers them towards.</param>
/// <param name="inner">The underlying failure, kept for logging.</param>
public sealed class ManifestRejectedException(string message, Exception? inner = null, RejectReason reason = RejectReason.Content)
    : Exception(message, inner)
{
    /// <summary>
    /// The primary constructor puts inner second, so this overload lets a reason be passed without
    /// an inner exception.
    /// </summary>
    public ManifestRejectedException(string message, RejectReason reason)
        : this(message, null, reason)
    {
    }

    /// <summary>What to tell the player — see <see cref="RejectReason"/> for what each value steers them towards.</summary>
    public RejectReason Reason { get; } = reason;
}
