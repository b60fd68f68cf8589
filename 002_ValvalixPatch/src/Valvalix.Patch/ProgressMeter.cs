using System.Diagnostics;

namespace Valvalix.Patch;

/// <summary>
/// Counts one phase's bytes and files and reports them as <see cref="UpdateProgress"/>, with the rate and the time left,
/// at most every <see cref="Every"/>: the window doesn't need more, and the many threads adding to it stay cheap.
/// Disposing it sends the last figures.
/// </summary>
public sealed class ProgressMeter(IProgress<UpdateProgress>? progress, UpdatePhase phase, long totalBytes, int filesTotal, bool emitFiles)
    : IAsyncDisposable
{
    static readonly TimeSpan Every = TimeSpan.FromMilliseconds(100);

    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly object gate = new();
    long done;
    long total = totalBytes;
    int filesDone;
    string? file;
    TimeSpan lastReport = -Every;
    // The rate is smoothed, so one slow chunk doesn't swing the time left.
    double rate;
    long rateBytes;
    TimeSpan rateAt;

    public long Total
    {
        get => Interlocked.Read(ref total);
        set => Interlocked.Exchange(ref total, value);
    }

    public void Add(long bytes)
    {
        Interlocked.Add(ref done, bytes);
        Report(force: false);
    }

    public void SetFile(string path)
    {
        if (emitFiles) file = path;
    }

    public void FileDone(string? path = null)
    {
        Interlocked.Increment(ref filesDone);
        if (emitFiles && path is not null) file = path;
        Report(force: false);
    }

    public void Report() => Report(force: true);

    void Report(bool force)
    {
        if (progress is null) return;
        UpdateProgress p;
        lock (gate)
        {
            var now = clock.Elapsed;
            if (!force && now - lastReport < Every) return;
            lastReport = now;
            var bytes = Interlocked.Read(ref done);
            var span = (now - rateAt).TotalSeconds;
            if (span >= 0.25)
            {
                var seen = (bytes - rateBytes) / span;
                rate = rate <= 0 ? seen : rate + (seen - rate) * 0.3;
                rateBytes = bytes;
                rateAt = now;
            }
            var left = Math.Max(0, Total - bytes);
            TimeSpan? remaining = left == 0 ? TimeSpan.Zero : rate > 0 ? TimeSpan.FromSeconds(Math.Min(left / rate, TimeSpan.MaxValue.TotalSeconds / 2)) : null;
            p = new UpdateProgress(phase, bytes, Total, rate, remaining, Volatile.Read(ref filesDone), filesTotal, file);
        }
        progress.Report(p);
    }

    public ValueTask DisposeAsync()
    {
        Report();
        return ValueTask.CompletedTask;
    }
}
