using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SelroNor.Controls;

namespace SelroNor.Views;

/// <summary>
/// The settings page. Every setting saves as it changes; Esc and Done both
/// leave with them kept.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// _hovered is the row under the mouse. _shown is the row the pane is describing now.
    /// </summary>
    private OptionRow? _hovered;
    private OptionRow? _shown;
    private readonly List<OptionRow> _rows;

    public event Action? CloseRequested;

    public SettingsView()
    {
        InitializeComponent();
        BackButton.Click += (_, _) => CloseRequested?.Invoke();
        DoneButton.Click += (_, _) => CloseRequested?.Invoke();

        // The pane follows the keyboard's row as well as the mouse's, so Tab-ing down the
        // page reads. When neither is on a row, it keeps the last one it showed.
        GotFocus += (_, _) => ShowPane();
        // LostFocus also re-evaluates, so focus leaving a row falls back to the mouse row or the
        // last one shown.
        LostFocus += (_, _) => ShowPane();

        // The rows are collected once, after InitializeComponent. Only these rows get hover
        // handlers.
        _rows = this.GetLogicalDescendants().OfType<OptionRow>().ToList();
        foreach (var row in _rows)
        {
            row.PointerEntered += (_, _) =>
            {
                _hovered = row;
                ShowPane();
            };
            row.PointerExited += (_, _) =>
            {
                // Clear the hover only if it still points at this row. An exit that comes after
                // the next row's enter must not undo that enter.
                if (_hovered == row)
                    _hovered = null;
                ShowPane();
            };
        }

        // The first row fills the pane at start, so the pane is not blank when the page has rows.
        Show(_rows.FirstOrDefault());
    }

    /// <summary>Mouse first, then the keyboard's row, else the one already showing.</summary>
    private void ShowPane()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        var focusedRow = focused?.FindAncestorOfType<OptionRow>();
        Show(_hovered ?? focusedRow ?? _shown);
    }

    private void Show(OptionRow? row)
    {
        // Null keeps what is showing. The same row again skips rebuilding the pane.
        if (row == null || row == _shown) return;
        _shown = row;

        PaneTitle.Text = row.Title?.ToUpperInvariant();
        PaneAbout.Text = row.About;
        var labels = row.ValueLines.Select(v => new ViewModels.PaneValue(v.Label, v.Text)).ToList();
        PaneValues.ItemsSource = labels;
        // The values list is hidden when the row has no values.
        PaneValues.IsVisible = labels.Count > 0;
        PaneDefaultValue.Text = row.DefaultValue;
        // The default line is hidden when the row has no default value.
        PaneDefault.IsVisible = !string.IsNullOrEmpty(row.DefaultValue);
    }

    public Control InitialFocus => DoneButton!;
    public Control Back => BackButton!;
}
