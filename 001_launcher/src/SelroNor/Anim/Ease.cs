using System;

namespace SelroNor.Anim;

/// <summary>Easing curves over 0..1, and the fraction of a span that has passed.</summary>
public static class Ease
{
    public static double InOutSine(double t) => -(Math.Cos(Math.PI * Clamp01(t)) - 1) / 2;

    public static double OutCubic(double t) => 1 - Math.Pow(1 - Clamp01(t), 3);

    /// <summary>How far <paramref name="now"/> is through the span that starts at <paramref name="start"/>, 0..1.</summary>
    public static double Span(double now, double start, double duration) => duration <= 0 ? 1 : Clamp01((now - start) / duration);

    public static double Clamp01(double x) => double.IsNaN(x) ? 0 : Math.Clamp(x, 0, 1);
}
