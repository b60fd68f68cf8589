using System.Security.Cryptography;

namespace Valvalix.Patch;

/// <summary>SHA-256 as the release writes it: lowercase hex.</summary>
public static class Hex
{
    public static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Sha256File(string path) => LocalFiles.HashFile(path);
}
