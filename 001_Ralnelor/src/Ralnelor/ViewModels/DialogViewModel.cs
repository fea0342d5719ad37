using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralnelor.ViewModels;

/// <summary>
/// A dialog that the person answers by pressing one of its buttons.
/// </summary>
public abstract partial class DialogViewModel : ObservableObject
{
    /// <summary>What the dialog is called.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Only the first answer counts. TrySetResult ignores a later button press, or a Finish after
    /// Cancel.
    /// </summary>
    private readonly TaskCompletionSource<DialogResult> _done = new();

    /// <summary>What the answer turns out to have been, whichever button was pressed.</summary>
    public Task<DialogResult> Done => _done.Task;

    /// <summary>To be called from whatever a button means, when it means something by itself.</summary>
    public void Close(DialogResult result) => _done.TrySetResult(result);

    [RelayCommand]
    public void Cancel() => Close(DialogResult.Cancel);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public virtual void Confirm() => Close(DialogResult.Confirm);

    /// <summary>
    /// Overridden where Confirm needs something first; while it is false, the Confirm command
    /// cannot run.
    /// </summary>
    public virtual bool CanConfirm() => true;

    /// <summary>Whether the page would like the window to be wider than it otherwise is, while it is showing.</summary>
    public virtual bool IsWide => false;
}
