using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Ralnelor.Controls;

/// <summary>Scales its content as one layout transform. At Scale 1 no transform is applied.</summary>
public sealed class UiScaler : LayoutTransformControl
{
    public static readonly StyledProperty<double> ScaleProperty =
        AvaloniaProperty.Register<UiScaler, double>(nameof(Scale), 1d);

    static UiScaler() =>
        ScaleProperty.Changed.AddClassHandler<UiScaler>((scaler, _) => scaler.ApplyScale());

    /// <summary>
    /// The Changed handler only fires on change, so the initial value is applied here.
    /// </summary>
    public UiScaler() => ApplyScale();

    public double Scale => GetValue(ScaleProperty);

    // Styled by the theme as a plain LayoutTransformControl.
    protected override Type StyleKeyOverride => typeof(LayoutTransformControl);

    /// <summary>
    /// At 1 the transform is removed rather than set to an identity scale.
    /// </summary>
    private void ApplyScale() =>
        LayoutTransform = Scale == 1 ? null : new ScaleTransform(Scale, Scale);
}
