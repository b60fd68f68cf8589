using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valvalix.Patch;

namespace SelroNor.Theme;

/// <summary>The launcher's kit: the stage it is drawn on and the colours of the brand's palette, each with its fallback.</summary>
public static class Kit
{
    /// <summary>The stage every page is laid out on; the window scales it to fit, keeping its aspect.</summary>
    public static readonly Size Stage = new(1280, 720);

    /// <summary>
    /// A 640 × 480 client gives min(0.5, 0.667) = 0.5. The 0.1 floor stops a collapsed window from
    /// scaling the stage to nothing.
    /// </summary>
    public static double ScaleFor(Size client) => Math.Max(0.1, Math.Min(client.Width / Stage.Width, client.Height / Stage.Height));

    /// <summary>The palette's colour for <paramref name="key"/>, else <paramref name="fallback"/>.</summary>
    public static Color Palette(string key, string fallback) =>
        Color.Parse(Brand.Current.Palette.TryGetValue(key, out var hex) ? hex : fallback);

    /// <summary>
    /// The fallback applies only when the key is missing from the palette. A palette value that
    /// isn't a colour makes Color.Parse throw.
    /// </summary>
    public static Color Accent => Palette("accent", "#FF8C26");
    public static Color Gold => Palette("gold", "#E8B04A");
    public static Color Bone => Palette("bone", "#EFE6D6");
    public static Color Muted => Palette("muted", "#9A9183");
    public static Color Dim => Palette("dim", "#B8AFA1");
    public static Color Panel => Palette("panel", "#16130F");
    public static Color Deep => Palette("deep", "#0C0A08");
    public static Color Ember => Palette("ember", "#FF7A1A");

    /// <summary>
    /// The colour's own alpha is replaced, not scaled: 0.5 gives 128, and values outside 0 to 1 are
    /// clamped first.
    /// </summary>
    public static Color WithAlpha(Color c, double alpha) => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);

    public static IImmutableBrush Brush(Color c, double opacity = 1) => new ImmutableSolidColorBrush(c, opacity);
}
