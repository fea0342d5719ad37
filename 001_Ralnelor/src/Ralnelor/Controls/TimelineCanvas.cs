/*
 * Draws a read-only timeline of the model and makes it interactive for the pointer. Render paints
 * the year ruler, one row per lane with its bars, and dashed markers, and on each pass rebuilds
 * _hits with a rectangle and tooltip text for every label, bar and marker it drew. The pointer
 * handlers look only at that list through Hit, so tooltips and DivisionClicked reflect the most
 * recent render. Brushes are looked up for the current theme variant each time the control draws.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Ralnelor.Core.Editing;

namespace Ralnelor.Controls;

/// <summary>Read-only horizontal timeline: a year ruler, one lane per timeline lane of the model (the current
/// version, divisions and derivation lanes, each with its bars along their dated intervals), and a vertical
/// marker at every divergence date. No editing — a click on a bar or lane label that names a division raises
/// <see cref="DivisionClicked"/>.</summary>
public sealed class TimelineCanvas : Control
{
    /// <summary>
    /// Width of the left column that holds lane labels; the date axis starts at this x.
    /// </summary>
    private const double LabelWidth = 150;
    private const double LaneHeight = 28;

    public static readonly StyledProperty<TimelineModel?> ModelProperty =
        AvaloniaProperty.Register<TimelineCanvas, TimelineModel?>(nameof(Model));

    static TimelineCanvas()
    {
        AffectsRender<TimelineCanvas>(ModelProperty);
        AffectsMeasure<TimelineCanvas>(ModelProperty);
        ClipToBoundsProperty.OverrideDefaultValue<TimelineCanvas>(true);
    }

    /// <summary>
    /// Rebuilt on every Render in control coordinates; a null DivisionId marks a tooltip-only
    /// entry.
    /// </summary>
    private readonly List<(Rect Box, string Tip, string? DivisionId)> _hits = new();
    /// <summary>
    /// Last tooltip text shown, so the tooltip is only reset when the hovered entry changes.
    /// </summary>
    private string? _tip;

    /// <summary>
    /// Brush resolves keys against ActualThemeVariant, so a theme switch needs a redraw to pick up
    /// the new colours.
    /// </summary>
    public TimelineCanvas() =>
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();

    public TimelineModel? Model => GetValue(ModelProperty);

    /// <summary>Raised with the division id when a bar or lane label naming a division is clicked.</summary>
    public event Action<string>? DivisionClicked;

    protected override Size MeasureOverride(Size availableSize)
    {
        var lanes = Model?.Lanes.Count ?? 0;
        // 30 px of ruler, one LaneHeight per lane, and 8 px of padding; for example, 3 lanes give
        // 30 + 84 + 8 = 122.
        return new Size(Math.Min(availableSize.Width, 600), 30 + (lanes * LaneHeight) + 8);
    }

    public override void Render(DrawingContext context)
    {
        _hits.Clear();
        var model = Model;
        if (model is null || model.Lanes.Count == 0)
        {
            return;
        }

        var text = Brush("Solnolio.Brush.Text");
        var muted = Brush("Solnolio.Brush.TextMuted");
        var rule = Brush("Solnolio.Brush.Border");
        var accent = Brush("Solnolio.Brush.Accent");
        var onAccent = Brush("Solnolio.Brush.OnAccent");
        var typeface = new Typeface(
            this.TryFindResource("Solnolio.Font.Body", out var family) && family is FontFamily bodyFont
                ? bodyFont
                : FontFamily.Default);
        const double fontSize = 11.5;

        var width = Bounds.Width;
        var left = LabelWidth;
        var right = width - 12;
        // A plot narrower than 40 px draws nothing; _hits is already cleared, so no stale tooltips
        // remain.
        if (right - left < 40)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var from = model.From.DayNumber;
        // The span is at least 365 days, and each side gets a margin of at least 180 days or 1/30
        // of the span. For example, a 9000-day span gets 300 days on each side.
        var to = Math.Max(model.To.DayNumber, from + 365);
        var margin = Math.Max(180, (to - from) / 30);
        from -= margin;
        to += margin;
        var fromYear = DateOnly.FromDayNumber(from).Year;
        var toYear = DateOnly.FromDayNumber(to).Year;
        // Maps a date linearly from the padded day range onto the pixels between left and right.
        double X(DateOnly d) => left + ((d.DayNumber - from) / (double)(to - from) * (right - left));

        // Ruler: a label + a light grid line every ~N years, N from a fixed ladder so pixel spacing stays
        // readable at any zoom.
        var spacing = new[] { 1, 2, 5, 10, 20, 25, 50, 100, 200, 500, 1000 }
            .First(s => ((right - left) / Math.Max(1d, (toYear - fromYear) / (double)s) >= 56) || s == 1000);
        // The ladder picks the smallest step whose labels sit at least 56 px apart. For example, a
        // 450 px plot over 40 years rejects 1 (11.25 px) and 2 (22.5 px) and takes 5 (56.25 px).
        var bodyBottom = 30 + (model.Lanes.Count * LaneHeight);
        var gridPen = new Pen(rule, 1);
        // Starts at the first multiple of the step at or after fromYear, so labels land on round
        // years.
        for (var year = (int)(Math.Ceiling(fromYear / (double)spacing) * spacing); year <= toYear; year += spacing)
        {
            if (year < 1)
            {
                // DateOnly cannot represent years below 1.
                continue;
            }

            var x = X(new DateOnly(year, 1, 1));
            if (x < left || x > right)
            {
                continue;
            }

            context.DrawLine(gridPen, new Point(x, 26), new Point(x, bodyBottom));
            var label = Text(year.ToString(CultureInfo.InvariantCulture), typeface, fontSize, muted);
            context.DrawText(label, new Point(x - (label.Width / 2), 6));
        }

        const double barHeight = 24;
        var y = 30.0;
        foreach (var lane in model.Lanes)
        {
            // Any kind other than Self, Parent or Before falls through to the last arm, which uses
            // the "To " prefix.
            var (barBrush, barText, prefix) = lane.Kind switch
            {
                TimelineLaneKind.Self => (accent, onAccent, ""),
                TimelineLaneKind.Parent => (Brush("Solnolio.Brush.AccentSoft"), text, ""),
                TimelineLaneKind.Before => (Brush("Solnolio.Brush.FanQuarter3"), text, "From "),
                _ => (Brush("Solnolio.Brush.FanQuarter1"), text, "To "),
            };
            var label = Text(prefix + lane.Label, typeface, fontSize, lane.Kind == TimelineLaneKind.Self ? text : muted, LabelWidth - 10);
            context.DrawText(label, new Point(0, y + ((barHeight - label.Height) / 2)));

            // Only lanes other than Self and Parent that carry a DivisionId get a clickable label.
            if (lane.Kind is not (TimelineLaneKind.Self or TimelineLaneKind.Parent) && lane.DivisionId is not null)
            {
                _hits.Add((new Rect(0, y, LabelWidth - 6, barHeight), "Open " + lane.Label, lane.DivisionId));
            }

            foreach (var bar in lane.Bars)
            {
                var x0 = Math.Max(left, X(bar.Start));
                // An open-ended bar runs to today. The +1 keeps a one-day bar visible, and bars
                // clamped entirely outside the plot give x1 <= x0 and are skipped.
                var x1 = Math.Min(right, X(bar.End ?? today) + 1);
                if (x1 <= x0)
                {
                    continue;
                }

                // A minimum of 2 px keeps very short bars visible.
                var box = new Rect(x0, y, Math.Max(2, x1 - x0), barHeight);
                context.DrawRectangle(barBrush, null, box, 4, 4);
                // Labels appear only on bars wider than 30 px and are clipped to the bar.
                if (box.Width > 30)
                {
                    var barLabel = Text(bar.Label, typeface, fontSize, barText, box.Width - 10);
                    using (context.PushClip(box))
                    {
                        context.DrawText(barLabel, new Point(box.X + 6, y + ((barHeight - barLabel.Height) / 2)));
                    }
                }

                var tip = $"{bar.Start:yyyy-MM-dd} – {(bar.End is { } e ? e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "today")}";
                // Bars in the Self lane are never clickable, even when they carry a DivisionId.
                var divisionId = lane.Kind != TimelineLaneKind.Self ? bar.DivisionId : null;
                _hits.Add((box, $"{bar.Label}\n{tip}" + (divisionId is null ? "" : "\nClick to open"), divisionId));
            }

            y += LaneHeight;
        }

        var markPen = new Pen(Brush("Solnolio.Brush.WarningStrong"), 1.5, new DashStyle([3, 3], 0));
        // Markers on the same date share one line and one tooltip that lists all their labels.
        foreach (var group in model.Markers.GroupBy(m => m.Date))
        {
            var x = X(group.Key);
            if (x < left || x > right)
            {
                continue;
            }

            context.DrawLine(markPen, new Point(x, 24), new Point(x, bodyBottom));
            var diamond = new StreamGeometry();
            using (var gc = diamond.Open())
            {
                gc.BeginFigure(new Point(x, 18), true);
                gc.LineTo(new Point(x + 5, 23), true);
                gc.LineTo(new Point(x, 28), true);
                gc.LineTo(new Point(x - 5, 23), true);
                gc.EndFigure(true);
            }

            context.DrawGeometry(Brush("Solnolio.Brush.WarningStrong"), null, diamond);
            // A 12 px full-height strip that only shows a tooltip; Hit still prefers clickable
            // bars beneath it.
            _hits.Add((new Rect(x - 6, 0, 12, bodyBottom), $"{group.Key:yyyy-MM-dd}: {string.Join(", ", group.Select(m => m.Label))}", null));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var hit = Hit(e.GetPosition(this));
        // The hand cursor appears only over entries that can raise DivisionClicked.
        Cursor = hit?.DivisionId is not null ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        var tip = hit?.Tip;
        if (tip != _tip)
        {
            _tip = tip;
            ToolTip.SetTip(this, tip);
            ToolTip.SetIsOpen(this, tip is not null);
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Clearing _tip lets the same tooltip reopen when the pointer comes back.
        _tip = null;
        ToolTip.SetIsOpen(this, false);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var divisionId = Hit(e.GetPosition(this))?.DivisionId;
        if (divisionId is not null)
        {
            DivisionClicked?.Invoke(divisionId);
            // The press is marked handled only when it opens a division, so other presses still
            // reach parent handlers.
            e.Handled = true;
        }
    }

    // Clickable entries win over plain tooltips where they overlap.
    private (Rect Box, string Tip, string? DivisionId)? Hit(Point p)
    {
        // The first pass returns a clickable entry. Otherwise the first match wins in drawing
        // order: lane labels and bars lane by lane, then markers.
        foreach (var hit in _hits)
        {
            if (hit.Box.Contains(p) && hit.DivisionId is not null)
            {
                return hit;
            }
        }

        foreach (var hit in _hits)
        {
            if (hit.Box.Contains(p))
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Produces single-line text trimmed with an ellipsis; clamping to 1 keeps MaxTextWidth
    /// positive when computed widths reach zero or go negative.
    /// </summary>
    private static FormattedText Text(string s, Typeface font, double size, IBrush brush, double maxWidth = double.PositiveInfinity) =>
        new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font, size, brush)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// A missing key or a non-brush resource falls back to gray.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var g) && g is IBrush b ? b : Brushes.Gray;
}
