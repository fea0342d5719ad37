using Avalonia;
using Avalonia.Controls;

namespace Ralnelor.Controls;

/// <summary>Responsive settings row: the text block keeps at least <see cref="MinTextWidth"/> (a sentence
/// stays on one or two lines) while the control takes its desired width on the trailing edge; when there
/// isn't room for both, the control drops below the text and the row stacks vertically. No extra breakpoint
/// logic is needed in the view model — the layout reacts to the window width on its own.</summary>
public sealed class SettingRow : Panel
{
    /// <summary>
    /// Gap between the text block and the control in the side-by-side arrangement; also part of the
    /// stacking threshold.
    /// </summary>
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<SettingRow, double>(nameof(ColumnSpacing), 32d);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<SettingRow, double>(nameof(RowSpacing), 10d);

    public static readonly StyledProperty<double> MinTextWidthProperty =
        AvaloniaProperty.Register<SettingRow, double>(nameof(MinTextWidth), 260d);

    static SettingRow()
    {
        // Any of these changing re-runs measure, which recomputes _stacked for the next arrange.
        AffectsMeasure<SettingRow>(ColumnSpacingProperty, RowSpacingProperty, MinTextWidthProperty);
    }

    /// <summary>Gap between the text block and the control in the side-by-side arrangement.</summary>
    public double ColumnSpacing => GetValue(ColumnSpacingProperty);

    /// <summary>Gap between the text and the control when the row is stacked.</summary>
    public double RowSpacing => GetValue(RowSpacingProperty);

    /// <summary>Minimum width kept for the text column before the row stacks.</summary>
    public double MinTextWidth => GetValue(MinTextWidthProperty);

    // Whether the row is stacked — recorded during measure and read back during arrange.
    private bool _stacked;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With fewer than two children nothing is measured and the desired size is zero. Children
        // past the second are never measured or arranged.
        if (Children.Count < 2)
        {
            return default;
        }

        var text = Children[0];
        var control = Children[1];

        // The control is measured unconstrained, so its natural width decides the breakpoint
        // rather than the space left over.
        control.Measure(Size.Infinity);
        var controlSize = control.DesiredSize;

        // With the defaults and a 120 px control the threshold is 260 + 32 + 120 = 412; any
        // narrower and the row stacks.
        _stacked = availableSize.Width < MinTextWidth + ColumnSpacing + controlSize.Width;
        if (_stacked)
        {
            text.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            return new Size(
                Math.Max(text.DesiredSize.Width, controlSize.Width),
                text.DesiredSize.Height + RowSpacing + controlSize.Height);
        }

        // Not stacked here, so the text gets at least MinTextWidth: the space left after the gap
        // and the control.
        text.Measure(new Size(availableSize.Width - ColumnSpacing - controlSize.Width, double.PositiveInfinity));
        return new Size(
            text.DesiredSize.Width + ColumnSpacing + controlSize.Width,
            Math.Max(text.DesiredSize.Height, controlSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 2)
        {
            return finalSize;
        }

        var text = Children[0];
        var control = Children[1];

        var controlSize = control.DesiredSize;
        if (_stacked)
        {
            text.Arrange(new Rect(0, 0, finalSize.Width, text.DesiredSize.Height));
            // When stacked, the control keeps its desired width and sits left-aligned under the
            // text.
            control.Arrange(new Rect(0, text.DesiredSize.Height + RowSpacing, controlSize.Width, controlSize.Height));
        }
        else
        {
            // Clamped at zero in case the final width is narrower than the width measure assumed.
            var textWidth = Math.Max(0, finalSize.Width - ColumnSpacing - controlSize.Width);
            text.Arrange(new Rect(0, 0, textWidth, finalSize.Height));
            // The control is pinned to the trailing edge and centred vertically against the text.
            control.Arrange(new Rect(
                finalSize.Width - controlSize.Width,
                (finalSize.Height - controlSize.Height) / 2,
                controlSize.Width,
                controlSize.Height));
        }

        return finalSize;
    }
}
