using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SelroNor.Theme;

namespace SelroNor.Controls;

// The kit's panel: a filled card with its shadow, hairline sides, corner ticks, an inner rule and faint contour lines,
// all behind its content.
public sealed class KitCard : Decorator
{
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<KitCard, IBrush?>(nameof(Fill), Kit.Brush(Kit.Panel, 0.86));

    public static readonly StyledProperty<BoxShadows> ShadowProperty =
        AvaloniaProperty.Register<KitCard, BoxShadows>(nameof(Shadow));

    public static readonly StyledProperty<Thickness> SidesProperty =
        AvaloniaProperty.Register<KitCard, Thickness>(nameof(Sides), new Thickness(1));

    public static readonly StyledProperty<bool> TicksProperty =
        AvaloniaProperty.Register<KitCard, bool>(nameof(Ticks), true);

    public static readonly StyledProperty<bool> InnerRuleProperty =
        AvaloniaProperty.Register<KitCard, bool>(nameof(InnerRule), true);

    // How strongly the contour lines show, 0 to 1.
    public static readonly StyledProperty<double> ContoursProperty =
        AvaloniaProperty.Register<KitCard, double>(nameof(Contours));

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public BoxShadows Shadow
    {
        get => GetValue(ShadowProperty);
        set => SetValue(ShadowProperty, value);
    }

    public Thickness Sides
    {
        get => GetValue(SidesProperty);
        set => SetValue(SidesProperty, value);
    }

    public bool Ticks
    {
        get => GetValue(TicksProperty);
        set => SetValue(TicksProperty, value);
    }

    public bool InnerRule
    {
        get => GetValue(InnerRuleProperty);
        set => SetValue(InnerRuleProperty, value);
    }

    public double Contours
    {
        get => GetValue(ContoursProperty);
        set => SetValue(ContoursProperty, value);
    }

    static KitCard() => AffectsRender<KitCard>(FillProperty, ShadowProperty, SidesProperty, TicksProperty, InnerRuleProperty, ContoursProperty);

    public override void Render(DrawingContext ctx)
    {
        var r = new Rect(Bounds.Size);
        ctx.DrawRectangle(Fill, null, new RoundedRect(r), Shadow);
        var side = Kit.Brush(Kit.Bone, 0.14);
        if (Sides.Left > 0) ctx.FillRectangle(side, new Rect(0, 0, Sides.Left, r.Height));
        if (Sides.Top > 0) ctx.FillRectangle(side, new Rect(0, 0, r.Width, Sides.Top));
        if (Sides.Right > 0) ctx.FillRectangle(side, new Rect(r.Width - Sides.Right, 0, Sides.Right, r.Height));
        if (Sides.Bottom > 0) ctx.FillRectangle(side, new Rect(0, r.Height - Sides.Bottom, r.Width, Sides.Bottom));
        if (Contours > 0)
        {
            var pen = new Pen(Kit.Brush(Kit.Bone, Contours), 1);
            for (var y = 18.0; y < r.Height; y += 22)
                ctx.DrawLine(pen, new Point(0, y), new Point(r.Width, y + 6));
        }
        if (InnerRule && r.Width > 12 && r.Height > 12)
            ctx.DrawRectangle(null, new Pen(Kit.Brush(Kit.Bone, 0.05), 1), r.Deflate(4.5));
        if (Ticks)
        {
            var pen = new Pen(Kit.Brush(Kit.Accent, 0.8), 1.5);
            const double t = 9;
            foreach (var (x, y, dx, dy) in new[] { (0.0, 0.0, 1, 1), (r.Width, 0.0, -1, 1), (0.0, r.Height, 1, -1), (r.Width, r.Height, -1, -1) })
            {
                ctx.DrawLine(pen, new Point(x, y), new Point(x + dx * t, y));
                ctx.DrawLine(pen, new Point(x, y), new Point(x, y + dy * t));
            }
        }
    }
}
