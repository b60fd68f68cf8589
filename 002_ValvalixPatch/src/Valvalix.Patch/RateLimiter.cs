using System.Diagnostics;

namespace Valvalix.Patch;

/// <summary>
/// Paces every download of one client to the limit the settings give, read afresh on each call so a change applies at once.
/// Each piece read books its time on one shared schedule; a piece ahead of the schedule waits for it.
/// </summary>
public sealed class RateLimiter(Func<long> bytesPerSecond)
{
    // At most this much may arrive at once after a quiet spell.
    static readonly TimeSpan Burst = TimeSpan.FromMilliseconds(250);

    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly object gate = new();
    TimeSpan next;

    /// <summary>The limit now; 0 is none.</summary>
    public long BytesPerSecond => Math.Max(0, bytesPerSecond());

    public Task WaitAsync(int bytes, CancellationToken ct)
    {
        var limit = BytesPerSecond;
        if (limit <= 0 || bytes <= 0) return Task.CompletedTask;
        TimeSpan wait;
        lock (gate)
        {
            var now = clock.Elapsed;
            if (next < now - Burst) next = now - Burst;
            next += TimeSpan.FromSeconds(bytes / (double)limit);
            wait = next - now;
        }
        return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
    }
}
