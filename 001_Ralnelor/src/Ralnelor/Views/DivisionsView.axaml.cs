using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Controls;
using Ralnelor.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ralnelor.Views;

/// <summary>The divisions page: a filterable list, and beside it the editor for the division you have selected.</summary>
public partial class DivisionsView : UserControl
{
    private DivisionsViewModel? _page;

    /// <summary>
    /// Set when a new page or a new editor arrives. The next layout pass that can read the
    /// editor's sections then puts the editor back at its saved place, once.
    /// </summary>
    private bool _placePending;

    /// <summary>Where the last queued placement put the pane, to tell it apart from a nudge.</summary>
    private double? _placedAt;

    public DivisionsView()
    {
        InitializeComponent();

        // Search shortcut: Ctrl+F focuses and selects the search box.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.F, KeyModifiers.Control),
            Command = new RelayCommand(() =>
            {
                Search.Focus();
                Search.SelectAll();
            }),
        });

        // Arrow-fold lives on the list rather than on each row of the virtualised list.
        // The handler sees the keys on their way down to the row, before the row can use them.
        List.AddHandler(KeyDownEvent, OnListArrowKey, RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) =>
        {
            if (_page is not null) _page.PropertyChanged -= OnPageChanged;
            _page = DataContext as DivisionsViewModel;
            if (_page is not null) _page.PropertyChanged += OnPageChanged;
            _placePending = true;
        };

        // The editor scrolls apart from the list; each scroll by hand is kept as the place to return to.
        EditorScroll.ScrollChanged += OnEditorScrolled;

        // Once the editor's sections are measured, so their place can be read.
        EditorScroll.LayoutUpdated += (_, _) => PlaceEditor();
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DivisionsViewModel.Editor))
            return;

        // A new editor starts scrolled to the top, so the placement runs after it, to where
        // the saved place says it should be.
        _placePending = true;

        // A division chosen outside the list is brought into view in the list as well.
        var selected = _page?.SelectedRow;
        if (selected is not null) List.ScrollIntoView(selected);
    }

    /// <summary>
    /// Where each visible section of the editor sits as a span down the editor, in its own
    /// scroll coordinates; <c>null</c> while the editor has nothing laid out yet.
    /// </summary>
    private List<(int Index, double Top, double Bottom)>? Sections()
    {
        // Only the editor that shows the current selection counts.
        DivisionEditor? editor = EditorScroll.GetVisualDescendants()
            .OfType<DivisionEditor>()
            .FirstOrDefault();
        // An editor still in the tree from the previous selection is ignored until the new one
        // replaces it.
        if (editor is null || !ReferenceEquals(editor.DataContext, _page?.Editor) || editor.SectionsPanel.Bounds.Height <= 0)
            return null;

        var spans = new List<(int, double, double)>();
        // Each span starts where the previous visible one ended, so any gap above a section counts
        // as part of it, and the first span starts at 0. Sections at Y 10 (height 40) and Y 60
        // (height 30) give (0, 0, 50) and (1, 50, 90).
        double top = 0;
        var children = editor.SectionsPanel.Children;
        for (var i = 0; i < children.Count; i++)
        {
            if (!children[i].IsVisible)
                continue;
            var origin = children[i].TranslatePoint(default, EditorContent);
            if (origin is not { } t)
                continue;
            double bottom = t.Y + children[i].Bounds.Height;
            spans.Add((i, top, bottom));
            top = bottom;
        }
        return spans.Count > 0 ? spans : null;
    }

    /// <summary>Re-places the editor, once only, after a selection. Waits until it has been laid out.</summary>
    private void PlaceEditor()
    {
        if (!_placePending || _page is null)
            return;
        if (_page.Editor is null)
        {
            // Nothing to place.
            _placePending = false;
            return;
        }
        if (!EditorScroll.IsEffectivelyVisible || Sections() is not { } spans)
            return; // not ready yet; try again on the next layout pass

        _placePending = false;
        var (index, fraction) = _page.EditorPlace;
        // The intent is the *index* of the section in view, not its offset into the
        // document — so a group opened above that point leaves the place where it is
        // instead of sliding the page by its height. Only the position *within* that
        // section comes from the fraction.
        var (_, top, bottom) = spans.FirstOrDefault(s => s.Index >= index, spans[^1]);
        // Only an exact index match keeps the fraction. A fallback section is placed at its top.
        double offset = spans.Any(s => s.Index == index)
            ? top + Math.Min(fraction, bottom - top)
            : top;
        EditorScroll.Offset = new Vector(EditorScroll.Offset.X, Math.Max(0, offset));
        // The offset is read back after it is set, so the value compared in OnEditorScrolled is
        // the one the scroll viewer accepted.
        _placedAt = EditorScroll.Offset.Y;
    }

    private void OnEditorScrolled(object? sender, ScrollChangedEventArgs e)
    {
        // While a placement is pending, scroll events such as a new editor resetting to the top
        // are not saved. Otherwise they would overwrite the place before it is restored.
        if (_page is null || _placePending)
            return;

        // A change of extent or viewport — a panel opening, a re-measure, a maximise — can
        // move the editor without anyone scrolling it; that is not kept as a new place. Nor
        // is the offset that placement itself has just put there.
        if (e.OffsetDelta.Y == 0 || e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
            return;
        // An offset within half a pixel of the last placement is treated as that placement's own
        // echo, not a hand scroll.
        if (_placedAt is { } placed && Math.Abs(EditorScroll.Offset.Y - placed) < 0.5)
            return;
        if (Sections() is not { } spans)
            return;

        // Cleared so that a later hand scroll back to the same offset is still saved.
        _placedAt = null;
        double y = EditorScroll.Offset.Y;
        // This picks the first span whose bottom is below y, or the last span when y lies past all
        // of them.
        var (index, top, _) = spans.FirstOrDefault(s => y < s.Bottom, spans[^1]);
        // The index and how far into that section the pane is scrolled — one is the place,
        // the other disambiguates a boundary between two sections.
        _page.EditorPlace = (index, y - top);
    }

    /// <summary>
    /// Folds (Left) or unfolds (Right) the selected division. The handler hangs on the
    /// list, not the row, and keeps the selected division in view and focused.
    /// </summary>
    private void OnListArrowKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not DivisionsViewModel page ||
            e.KeyModifiers != KeyModifiers.None ||
            e.Key is not (Key.Left or Key.Right))
            return;

        // The key stops here only when the page actually folded or unfolded. Otherwise it carries
        // on to the row.
        e.Handled = e.Key == Key.Right ? page.OpenSelected() : page.CloseSelected();

        // Scroll the selected division back into view and give its row keyboard focus, so the
        // next arrow key lands on it again.
        if (e.Handled && page.SelectedRow is { } selected)
        {
            List.ScrollIntoView(selected);
            // Focus is deferred until the scrolled-to row has a container. If it still has none,
            // nothing is focused.
            Dispatcher.UIThread.Post(
                () => List.ContainerFromItem(selected)?.Focus(Avalonia.Input.NavigationMethod.Directional));
        }
    }
}
