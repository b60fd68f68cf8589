/*
 * Immutable release description: version, commit, publish time, channel, install size, notes and
 * server endpoint.
 */
namespace Valvalix.Patch;

public sealed record ReleaseInfo(
    string Version,
    string Commit,
    DateTimeOffset Published,
    string Channel,
    long InstallBytes,
    IReadOnlyList<ReleaseNote> Notes,
    ServerEndpoint Server);
