using System.Security.Cryptography;

namespace Valvalix.Patch;

/// <summary>
/// Reads what is already on disk: whole files by hash, and single chunks at an offset, each checked against its hash
/// before it is used. Files stay open while this lives, so a file is opened once however many chunks it gives.
/// </summary>
public sealed class LocalFiles : IDisposable
{
    readonly Dictionary<string, FileStream?> open = new(StringComparer.Ordinal);

    /// <summary>The file's SHA-256; <paramref name="onBytes"/> hears of each piece read.</summary>
    public static string HashFile(string path, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            onBytes?.Invoke(read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Reads destination.Length bytes at <paramref name="offset"/>; true only when they hash to <paramref name="hash"/>.</summary>
    public bool TryReadChunk(string path, long offset, string hash, Span<byte> destination)
    {
        if (!open.TryGetValue(path, out var fs))
        {
            try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { fs = null; }
            open[path] = fs;
        }
        if (fs is null) return false;
        try
        {
            if (RandomAccess.Read(fs.SafeFileHandle, destination, offset) != destination.Length) return false;
        }
        catch (IOException) { return false; }
        return Hex.Sha256(destination) == hash;
    }

    public void Dispose()
    {
        foreach (var fs in open.Values) fs?.Dispose();
        open.Clear();
    }
}
