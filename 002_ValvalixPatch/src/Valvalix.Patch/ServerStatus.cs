namespace Valvalix.Patch;

// Whether the game server answered, how fast, and what went wrong if it did not.
public sealed record ServerStatus(bool Online, int? PingMs, string? Problem);
