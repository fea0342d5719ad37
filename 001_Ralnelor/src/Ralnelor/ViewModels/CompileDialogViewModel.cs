/*
 * Holds a compile dialog's state: an observable list of output lines, plus running, status and
 * success flags, starting as running with a "Compiling…" status and not yet succeeded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralnelor.ViewModels;

/// <summary>
/// The compiler's output, as it runs.
/// </summary>
public sealed partial class CompileDialogViewModel : DialogViewModel
{
    public CompileDialogViewModel(string title) => Title = title;

    /// <summary>
    /// The property is get-only, so bound views keep this one collection and see each added line
    /// through its change notifications.
    /// </summary>
    public ObservableCollection<string> Output { get; } = new ObservableCollection<string>();

    [ObservableProperty]
    public partial bool IsRunning { get; set; } = true;

    [ObservableProperty]
    public partial string Status { get; set; } = "Compiling…";

    [ObservableProperty]
    public partial bool Succeeded { get; set; }

    public override bool IsWide => true;
}
