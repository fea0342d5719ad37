/*
 * Closes the picker flyout after a click in the pack menu, pads the title bar for window insets,
 * and restores keyboard focus around the dialog layer. Focus is saved when the layer appears and
 * put back, once the layer hides, on a later dispatch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Ralnelor.Views;

public partial class MainView : UserControl
{
    private IInputElement? _focusBeforeDialog;

    public MainView()
    {
        InitializeComponent();

        // Hiding is posted rather than run inline, so the click finishes routing before the flyout
        // closes.
        PackMenu.AddHandler(Button.ClickEvent,
            (_, _) => Dispatcher.UIThread.Post(() => Picker.Flyout?.Hide()),
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: false);

        DialogLayer.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty)
                OnDialogShown(e.GetNewValue<bool>());
        };
    }

    public void SetTitleBarInsets(double leading, double trailing)
    {
        // For example, leading 70 and trailing 0 give padding 86 left, 8 right.
        Bar.Padding = new Avalonia.Thickness(16 + leading, 0, 8 + trailing, 0);
    }

    private void OnDialogShown(bool shown)
    {
        if (shown)
        {
            _focusBeforeDialog = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        }
        else
        {
            var before = _focusBeforeDialog;
            // Cleared so a later hide cannot restore a stale element.
            _focusBeforeDialog = null;
            Dispatcher.UIThread.Post(() =>
            {
                // Keep focus if something attached and visible already holds it.
                if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual current
                    && current.IsAttachedToVisualTree()
                    && current.IsEffectivelyVisible)
                    return;

                if (before is InputElement { Focusable: true, IsEffectivelyEnabled: true,
                        IsEffectivelyVisible: true } focusable
                    && focusable.IsAttachedToVisualTree()
                    && focusable.Focus())
                    return;

                // Fallback when the saved element is gone, hidden, disabled or refuses focus.
                Focus();
            }, DispatcherPriority.Input);
        }
    }
}
