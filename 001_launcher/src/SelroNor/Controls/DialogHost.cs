using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelroNor.Anim;

namespace SelroNor.Controls;

// One modal grammar for every sheet: dim entry, focus trap, Escape, focus return — stacked, so a
// card may open over another without orphaning its Escape, its Tab cycle or its return target.
public sealed class DialogHost : Panel
{
    private bool _listening;

    private const double DimTo = 0.65; // scrim over the bottom card
    private const double BehindTo = 0.35;

    // The surface beneath the stack, dimmed while a card shows.
    public Func<Control?>? Behind { get; set; }

    private readonly List<Entry> _stack = [];

    public DialogHost() => IsVisible = false;

    // True while any card shows that is not closing.
    public bool IsOpen => _stack.Any(e => e.Closing is null);

    public bool Contains(Control card) => _stack.Any(e => ReferenceEquals(e.Card, card) && e.Closing is null);

    public void Show(Control card, Action onEscape, Control? focus = null, bool byKey = false)
    {
        // A card asked for again while its last close still fades out leaves that close first.
        if (_stack.FirstOrDefault(x => ReferenceEquals(x.Card, card)) is { } fading)
        {
            Children.Remove(fading.Dim);
            Children.Remove(card);
            _stack.Remove(fading);
        }
        var top = TopLevel.GetTopLevel(this);
        var dim = new Border { Background = Brushes.Black, Opacity = 0 };
        var entry = new Entry { Dim = dim, Card = card, OnEscape = onEscape, Opened = AnimClock.Now,
            // captured at open time, while it still holds the trigger
            PreviousFocus = top?.FocusManager?.GetFocusedElement() };
        dim.PointerPressed += (_, e) =>
        {
            if (_stack.LastOrDefault(x => x.Closing is null) == entry)
                entry.OnEscape(); // the scrim acts as Escape for the top card
            e.Handled = true; // never reaches what lies behind
        };
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Opacity = 0;
        card.IsHitTestVisible = true; // a card shown again was left untouchable by its last Close
        card.RenderTransformOrigin = RelativePoint.Center;
        card.RenderTransform = new ScaleTransform(0.98, 0.98);
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
        Children.Add(dim);
        Children.Add(card);
        _stack.Add(entry);
        IsVisible = true;
        Listen();
        OnTick(); // first frame now, so assertions/screenshots don't race the dispatcher
        Dispatcher.UIThread.Post(
            () => (focus ?? card).Focus(byKey ? NavigationMethod.Tab : NavigationMethod.Unspecified),
            DispatcherPriority.Loaded);
    }

    public void Close(Control card, bool byKey = false)
    {
        var entry = _stack.FirstOrDefault(x => ReferenceEquals(x.Card, card) && x.Closing is null);
        if (entry is null) return; // idempotent, never double-pops
        entry.Closing = AnimClock.Now;
        card.IsHitTestVisible = false;
        entry.Dim.IsHitTestVisible = false;
        var prev = entry.PreviousFocus; // nested opens return to their outer card, not the trigger
        if (prev is Control c && c.IsEffectivelyVisible)
            Dispatcher.UIThread.Post(
                () => c.Focus(byKey ? NavigationMethod.Tab : NavigationMethod.Unspecified));
        Listen();
        OnTick();
    }

    // Escape goes to the topmost entry that is not closing. Returns false when none is open so the
    // caller can handle the key itself.
    public bool Escape()
    {
        var top = _stack.LastOrDefault(x => x.Closing is null);
        if (top is null) return false;
        top.OnEscape();
        return true;
    }

    // Opening and closing both ride the shared animation clock — no second timer.
    private void Listen()
    {
        if (_listening) return;
        AnimClock.Tick += OnTick;
        _listening = true;
    }

    private void OnTick()
    {
        AnimClock.Hurry(0.1);
        var now = AnimClock.Now;
        var any = false;
        var above = 0; // open entries counted so far, bottom up
        var dimmed = 0.0; // deepest scrim level
        foreach (var e in _stack.ToList())
        {
            double k, t;
            if (e.Closing is { } t0)
            {
                t = 1 - Ease.Span(now, t0, 0.1);
                if (t <= 0) { Children.Remove(e.Dim); Children.Remove(e.Card); _stack.Remove(e); continue; }
                any = true;
            }
            else
            {
                t = Ease.OutCubic(Ease.Span(now, e.Opened, 0.16));
                if (t < 1) any = true;
                above++;
            }
            k = Ease.Clamp01(e.Closing.HasValue ? t : Ease.Span(now, e.Opened, 0.15));
            e.Dim.Opacity = (above > 1 ? 0.5 : DimTo) * k;
            dimmed = Math.Max(dimmed, k);
            e.Card.Opacity = t;
            if (e.Card.RenderTransform is ScaleTransform s) s.ScaleX = s.ScaleY = 0.98 + 0.02 * t;
        }
        IsVisible = _stack.Count > 0;
        var behind = Behind?.Invoke();
        if (behind is not null) behind.Opacity = 1 - DimTo * dimmed;
        if (!any && _listening) { AnimClock.Tick -= OnTick; _listening = false; }
    }

    private sealed class Entry
    {
        public required Border Dim;
        public required Control Card;
        public required Action OnEscape;
        public double Opened;
        public double? Closing;
        public IInputElement? PreviousFocus;
    }
}
