using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralnelor.ViewModels;

/// <summary>
/// Something taking a while, shown while it does - a bar that fills up to where it has got, and a button that stops it.
/// </summary>
/// <remarks>
/// Up to whatever opened it to close it once the work is through.
/// </remarks>
public sealed partial class ProgressDialogViewModel : DialogViewModel
{
    /// <summary>What to say while it is going on.</summary>
    public string Message { get; init; } = "";

    /// <summary>
    /// Cancelled only by a Cancel answer. Finish closes with Confirm, so finishing never cancels
    /// the work.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>Cancelling it stops whatever it is doing.</summary>
    public ProgressDialogViewModel()
    {
        // Not awaited - cancelling is all there is to do when it is cancelled.
        Done.ContinueWith(
            done =>
            {
                // Result does not block or throw here: the answer source is only ever given a
                // result, never faulted or cancelled.
                if (done.Result == DialogResult.Cancel)
                    _cancel.Cancel();
            },
            TaskScheduler.Default);
    }

    /// <summary>How far through it has got, from 0 to 1.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Percent))]
    private double _progress;

    /// <summary>How far through, as a figure.</summary>
    public string Percent => $"{Math.Floor(Progress * 100):0}%";

    /// <summary>To be given to whatever is doing it, so that Cancel turns into cancellation.</summary>
    public CancellationToken CancellationToken => _cancel.Token;

    /// <summary>Closes it once the work is through.</summary>
    public void Finish() => Close(DialogResult.Confirm);
}
