using System;
using System.Diagnostics;
using Avalonia.Threading;

namespace SelroNor.Anim;

/// <summary>
/// The one clock every moving thing reads. It ticks slowly for the ambient motion (a few frames a second) and at full
/// rate while something asks it to <see cref="Hurry"/>; minimised, it stops. Shots run it on virtual time instead.
/// </summary>
public static class AnimClock
{
    private static readonly Stopwatch Watch = Stopwatch.StartNew();
    private static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(1000 / 60.0);
    private static DispatcherTimer? _timer;
    private static Action? _tick;
    private static int _rate = 15;
    private static double _hurryUntil;
    private static double _lastTick;
    private static double _virtualNow;
    private static bool _paused;
    private static bool _reduceMotion;

    /// <summary>Seconds since the clock began.</summary>
    public static double Now => IsVirtual ? _virtualNow : Watch.Elapsed.TotalSeconds;

    /// <summary>True when time only moves by <see cref="Advance"/>.</summary>
    public static bool IsVirtual { get; private set; }

    public static event Action? Tick
    {
        add
        {
            _tick += value;
            if (!IsVirtual) Dispatcher.UIThread.Post(Run);
        }
        remove => _tick -= value;
    }

    /// <summary>Raised when <see cref="ReduceMotion"/> changes.</summary>
    public static event Action? MotionChanged;

    /// <summary>Hold everything still but what the player waits on.</summary>
    public static bool ReduceMotion
    {
        get => _reduceMotion;
        set
        {
            if (_reduceMotion == value) return;
            _reduceMotion = value;
            MotionChanged?.Invoke();
        }
    }

    /// <summary>Ambient frames per second.</summary>
    public static void SetRate(int framesPerSecond) => _rate = Math.Clamp(framesPerSecond, 1, 60);

    public static void SetPaused(bool paused) => _paused = paused;

    /// <summary>Full frame rate for at least the next <paramref name="seconds"/>.</summary>
    public static void Hurry(double seconds) => _hurryUntil = Math.Max(_hurryUntil, Now + seconds);

    /// <summary>From now on time moves only by <see cref="Advance"/>.</summary>
    public static void UseVirtualTime()
    {
        IsVirtual = true;
        _timer?.Stop();
    }

    /// <summary>Moves virtual time on and ticks once.</summary>
    public static void Advance(double seconds)
    {
        _virtualNow += seconds;
        _tick?.Invoke();
    }

    private static void Run()
    {
        if (IsVirtual) return;
        _timer ??= new DispatcherTimer(Frame, DispatcherPriority.Normal, (_, _) => OnFrame());
        if (!_timer.IsEnabled) _timer.Start();
    }

    private static void OnFrame()
    {
        if (_tick is null) { _timer?.Stop(); return; }
        if (_paused) return;
        var now = Now;
        if (now < _hurryUntil || now - _lastTick >= 1.0 / _rate)
        {
            _lastTick = now;
            _tick?.Invoke();
        }
    }
}
