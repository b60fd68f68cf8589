/*
 * Compresses data chunks with Brotli, or stores the raw bytes when compression saves too little.
 * Encode picks the codec and writes into a caller buffer sized by MaxEncodedLength. TryDecode
 * reverses either codec into a buffer that must match the raw size exactly. TryDecodeVerified also
 * checks the body and output lengths against a ManifestChunk's Z and S fields, then compares the
 * SHA-256 hex of the decoded bytes with its H field.
 */
using System.IO.Compression;

namespace Valvalix.Patch;

public static class ChunkCodec
{
    public const string Brotli = "br";
    public const string Raw = "raw";
    public const int BrotliQuality = 9;
    public const int BrotliWindow = 22;
    public const int RawThresholdPercent = 97;

    public static int MaxEncodedLength(int rawLength)
        => Math.Max(rawLength, BrotliEncoder.GetMaxCompressedLength(rawLength));

    public static (int CompressedLength, string Codec) Encode(ReadOnlySpan<byte> raw, Span<byte> destination)
    {
        // Brotli output is kept only when it is under 97% of the raw size, so 1000 raw bytes must
        // compress below 970. Empty input or a failed compression falls through to the raw copy,
        // and the 64-bit multiply keeps large lengths from overflowing.
        if (raw.Length > 0 && BrotliEncoder.TryCompress(raw, destination, out int n, quality: BrotliQuality, window: BrotliWindow)
            && n * 100L < raw.Length * (long)RawThresholdPercent)
        {
            return (n, Brotli);
        }

        raw.CopyTo(destination);
        return (raw.Length, Raw);
    }

    public static (byte[] Bytes, string Codec) Encode(ReadOnlySpan<byte> raw)
    {
        var scratch = new byte[MaxEncodedLength(raw.Length)];
        var (length, codec) = Encode(raw, scratch);
        return (scratch.AsSpan(0, length).ToArray(), codec);
    }

    /// <summary>
    /// A stored length equal to the raw length means raw, since Encode keeps Brotli output only
    /// when it is strictly smaller.
    /// </summary>
    public static string CodecForStoredLength(long storedLength, int rawLength)
        => storedLength == rawLength ? Raw : Brotli;

    public static bool TryDecode(ReadOnlySpan<byte> body, string codec, Span<byte> destination)
    {
        switch (codec)
        {
            case Raw:
                if (body.Length != destination.Length)
                {
                    return false;
                }

                body.CopyTo(destination);
                return true;
            case Brotli:
                return BrotliDecoder.TryDecompress(body, destination, out int n) && n == destination.Length;
            default:
                return false;
        }
    }

    public static bool TryDecodeVerified(ReadOnlySpan<byte> body, ManifestChunk chunk, Span<byte> destination)
    {
        if (destination.Length != chunk.S || body.Length != chunk.Z || !TryDecode(body, chunk.C, destination))
        {
            return false;
        }

        Span<byte> hash = stackalloc byte[System.Security.Cryptography.SHA256.HashSizeInBytes];
        System.Security.Cryptography.SHA256.HashData(destination, hash);
        return string.Equals(Convert.ToHexStringLower(hash), chunk.H, StringComparison.Ordinal);
    }
}
