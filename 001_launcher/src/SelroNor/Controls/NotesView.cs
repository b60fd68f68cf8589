using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SelroNor.Controls;

// The release-notes list. Rows stack from the top and only whole rows show: a row that doesn't fit is left out with
// every row after it, and a row that keeps with the next (a release's head, a gap) is never left showing last.
public sealed class NotesView : ItemsControl
{
    /// <summary>Whether an item must not be the last one shown.</summary>
    public Func<object?, bool>? KeepWithNext { get; set; }

    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public NotesView() => ItemsPanel = new FuncTemplate<Panel?>(() => new FitPanel(this));

    private sealed class FitPanel(NotesView owner) : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            foreach (var child in Children)
            {
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                height += child.DesiredSize.Height;
            }
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, Math.Min(height, availableSize.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            ClipToBounds = true;
            // How many rows fit whole, then back off past any that must not end the list.
            int shown = 0;
            double y = 0;
            while (shown < Children.Count && y + Children[shown].DesiredSize.Height <= finalSize.Height + 0.5)
                y += Children[shown++].DesiredSize.Height;
            if (shown < Children.Count)
                while (shown > 0 && owner.KeepWithNext?.Invoke(owner.ItemFromContainer(Children[shown - 1])) == true) shown--;
            y = 0;
            for (var i = 0; i < Children.Count; i++)
            {
                var h = Children[i].DesiredSize.Height;
                Children[i].Arrange(i < shown ? new Rect(0, y, finalSize.Width, h) : new Rect(0, finalSize.Height + 1000, finalSize.Width, h));
                if (i < shown) y += h;
            }
            return finalSize;
        }
    }
}
