using System.Threading.Tasks;
using Ralnelor.Core.Online;
using Ralnelor.Core.Settings;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>The minimum view models need from whatever is displaying them.</summary>
public interface IEditorHost
{
    RalnelorSettings       Settings { get; }
    IFileDialogs        Files    { get; }
    OnlineLookups       Lookups  { get; }
    VectorTiles         Tiles    { get; }

    /// <summary>
    /// Completes once the dialog is answered, with how it closed.
    /// </summary>
    Task<DialogResult> ShowDialogAsync(DialogViewModel dialog);

    /// <summary>Select this division, if it is still there.</summary>
    void OpenDivision(string id);

    void Notify(string message);
}

/// <summary>
/// The picking of files and folders, answered by whatever owns the window — a
/// view-model cannot own one itself.
/// </summary>
public interface IFileDialogs
{
    /// <summary>
    /// Each returns null when nothing is picked; a null startFolder leaves the starting place to
    /// the dialog.
    /// </summary>
    Task<string?> OpenPackAsync(string? startFolder);
    Task<string?> SavePackAsync(string suggestedName, string? startFolder);
    Task<string?> PickFolderAsync(string title, string? startFolder);

    /// <summary>One file, any name.</summary>
    Task<string?> OpenFileAsync(string title, string? startFolder, string[] patterns);

    /// <summary>
    /// Hands a file to the system, to be opened with the program its file association names.
    /// </summary>
    Task OpenWithSystemAsync(string path);
}

/// <summary>
/// Other covers any answer besides Cancel and Confirm.
/// </summary>
public enum DialogResult { Cancel, Confirm, Other }
