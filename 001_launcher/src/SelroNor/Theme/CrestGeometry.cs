using System.Collections.Generic;
using Avalonia;

namespace SelroNor.Theme;

/// <summary>The crest's shape in its own 22 × 12 box.</summary>
public static class CrestGeometry
{
    /// <summary>The ridge from the left foot over the peak to the right foot: the line the charge runs along.</summary>
    public static readonly IReadOnlyList<Point> RidgeLine =
    [
        new(0, 11), new(5, 6.5), new(7.5, 8), new(11, 2.5), new(14.5, 8), new(17, 6), new(22, 11),
    ];
}
