/*
 * Immutable note for one version, with its date, title and item lines.
 */
namespace Valvalix.Patch;

public sealed record ReleaseNote(
    string Version,
    DateTimeOffset Date,
    string Title,
    IReadOnlyList<string> Items);
