/*
 * Immutable host and port that prints as Host:Port, e.g. game:7000.
 */
namespace Valvalix.Patch;

public sealed record ServerEndpoint(string Host, int Port)
{
    public override string ToString() => $"{Host}:{Port}";
}
