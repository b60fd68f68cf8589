using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelroNor.Anim;

/// <summary>
/// Swaps one page for another: the old one fades out, the new one fades in sliding a little from the side it comes from.
/// Reduced motion swaps at once. <see cref="Finish"/> ends it where it is.
/// </summary>
public sealed class PageSwap
{
    private const double Duration = 0.22;
    private const double Slide = 24;

    private readonly Control _from;
    private readonly Control _to;
    private readonly double _side;
    private readonly Action? _onDone;
    private readonly double _start = AnimClock.Now;
    private bool _done;

    public PageSwap(Control from, Control to, bool toSettings, Action? onDone)
    {
        _from = from;
        _to = to;
        _side = toSettings ? 1 : -1;
        _onDone = onDone;
        _to.IsVisible = true;
        _from.IsHitTestVisible = false;
        if (AnimClock.ReduceMotion) { Finish(); return; }
        AnimClock.Tick += OnTick;
        OnTick();
    }

    private void OnTick()
    {
        AnimClock.Hurry(0.1);
        var t = Ease.OutCubic(Ease.Span(AnimClock.Now, _start, Duration));
        _from.Opacity = 1 - t;
        _to.Opacity = t;
        _to.RenderTransform = new TranslateTransform(_side * Slide * (1 - t), 0);
        if (t >= 1) Finish();
    }

    public void Finish()
    {
        if (_done) return;
        _done = true;
        AnimClock.Tick -= OnTick;
        _from.IsVisible = false;
        _from.Opacity = 1;
        _from.IsHitTestVisible = true;
        _to.Opacity = 1;
        _to.RenderTransform = null;
        _onDone?.Invoke();
    }
}
