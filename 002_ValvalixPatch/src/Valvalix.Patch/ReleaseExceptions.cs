namespace Valvalix.Patch;

/// <summary>No release server answered.</summary>
public sealed class ReleaseUnreachableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A chunk couldn't be had from any server; <see cref="Damaged"/> when it kept arriving, but wrong.</summary>
public sealed class ChunkFailedException(string message, bool damaged, Exception? inner = null) : Exception(message, inner)
{
    public bool Damaged { get; } = damaged;
}
