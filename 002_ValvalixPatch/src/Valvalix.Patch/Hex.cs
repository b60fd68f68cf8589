using System.Security.Cryptography;

namespace Valvalix.Patch;

/// <summary>SHA-256 as the release writes it: lowercase hex.</summary>
public static class Hex
{
    public static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
