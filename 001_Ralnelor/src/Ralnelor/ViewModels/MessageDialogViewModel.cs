using CommunityToolkit.Mvvm.Input;

namespace Ralnelor.ViewModels;

/// <summary>Some text to read, with buttons.</summary>
public sealed partial class MessageDialogViewModel : DialogViewModel
{
    /// <summary>What it says.</summary>
    public string Message { get; init; } = "";

    /// <summary>What the confirm button says.</summary>
    public string ConfirmText { get; init; } = "OK";

    /// <summary>What the cancel button says. Set to null, there is no way to cancel and the cancel button is not shown - as for a dialog that only reports.</summary>
    public string? CancelText { get; init; } = "Cancel";

    /// <summary>What the third button says. Left unset, there is no third button.</summary>
    public string? OtherText { get; init; }

    /// <summary>Whether confirming it is destructive.</summary>
    public bool IsDestructive { get; init; }

    /// <summary>
    /// Bound to hide the cancel button. A null CancelText leaves the dialog answerable only by its
    /// other buttons.
    /// </summary>
    public bool HasCancel => CancelText is not null;
    public bool HasOther => OtherText is not null;

    /// <summary>
    /// Closes with Other, the same way Cancel and Confirm close it in the base class.
    /// </summary>
    [RelayCommand]
    private void Other() => Close(DialogResult.Other);
}
