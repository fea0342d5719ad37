using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Ralnelor.Controls;

/// <summary>
/// Shows the open proportion of its one content's full width and clips the rest. The content
/// keeps its full width while it slides, so nothing inside is laid out again.
/// </summary>
public sealed class Collapser : Decorator
{
    public static readonly StyledProperty<double> OpennessProperty =
        AvaloniaProperty.Register<Collapser, double>(nameof(Openness), 1d);

    static Collapser()
    {
        // A change in openness measures again, so the reported width follows it.
        AffectsMeasure<Collapser>(OpennessProperty);
        // Clipping is on by default, because the child is drawn wider than this control reports
        // and the hidden part must not show.
        ClipToBoundsProperty.OverrideDefaultValue<Collapser>(true);
    }

    public double Openness => GetValue(OpennessProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is null)
        {
            return new Size();
        }
        // Measured with unlimited width so the child reports its full natural width no matter how
        // narrow the space is. Height still honours the limit.
        Child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        // The clamp keeps the reported width between none and the child's whole width, whatever
        // value is set. A 200-wide child at 0.25 asks for 50.
        double open = Math.Clamp(Openness, 0, 1);
        return new Size(Child.DesiredSize.Width * open, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Held at its full width while it slides, so nothing inside is laid out again.
        Child?.Arrange(new Rect(0, 0, Child.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}

/// <summary>
/// Puts the keyboard in a control, or in the first field inside it that can take it, as soon
/// as the control is shown.
/// </summary>
public static class FocusOnShow
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(FocusOnShow));

    static FocusOnShow() => IsEnabledProperty.Changed.AddClassHandler<Control>((control, e) =>
    {
        if (e.NewValue is true)
        {
            control.AttachedToVisualTree += OnAttached;
            // A control that is already in the tree gets no further attach event, so it is focused
            // at once.
            if (control.IsAttachedToVisualTree())
            {
                Focus(control);
            }
        }
        else
        {
            control.AttachedToVisualTree -= OnAttached;
        }
    });

    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    private static void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control control)
        {
            Focus(control);
        }
    }

    /// <summary>
    /// Posted rather than run at once, so the focus is set after the work already under way on the
    /// UI thread.
    /// </summary>
    private static void Focus(Control control) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        // The control itself if it can hold the keyboard, otherwise the first field inside
        // that can (a window whose own field is in its content rather than its header).
        InputElement? target = control.Focusable
            ? control
            : control.GetVisualDescendants().OfType<InputElement>().FirstOrDefault(c => c.Focusable && c.IsEffectivelyEnabled && c.IsEffectivelyVisible);
        // When neither the control nor anything inside it can take the keyboard, nothing happens.
        target?.Focus(NavigationMethod.Tab);
        // Everything in the field, so typing replaces it once it has the keyboard.
        if (target is TextBox box)
        {
            box.SelectAll();
        }
    }, Avalonia.Threading.DispatcherPriority.Input);
}

/// <summary>
/// A panel for a header row, whose spacing between its children changes how wide it wants to be.
/// </summary>
public class HeaderBar : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<HeaderBar, double>("Spacing");

    static HeaderBar()
    {
        AffectsMeasure<HeaderBar>(SpacingProperty);
    }
}
