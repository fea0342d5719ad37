using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Validation;

namespace Ralnelor.ViewModels;

/// <summary>
/// One row of the Issues section. The section lists the whole pack, so a row for a
/// division-less issue says so; one under a division opens that division on demand.
/// </summary>
public sealed partial class IssueRow : ObservableObject
{
    private readonly PackDocument _document;
    private readonly IEditorHost _host;
    private readonly bool _showDivision;

    public IssueRow(ValidationIssue issue, PackDocument document, IEditorHost host,
        bool showDivision)
    {
        _document = document;
        _host = host;
        _showDivision = showDivision;
        Issue = issue;
    }

    public ValidationIssue Issue { get; }

    public string Message => Issue.Message;

    public bool IsError => Issue.Severity == Severity.Error;

    public bool IsWarning => Issue.Severity == Severity.Warning;

    public bool IsHint => Issue.Severity == Severity.Hint;

    /// <summary>
    /// The division under which the issue lands, displayed by name and ID — or a
    /// header for the whole pack.
    /// </summary>
    public bool ShowsDivision => _showDivision && Issue.DivisionId is not null;

    /// <summary>
    /// For example, "Name · id", with the name taken from the document at the time it is read.
    /// </summary>
    public string DivisionText => Issue.DivisionId is { } id
        ? _document.NameOf(id) + " · " + id
        : "Pack";

    public bool HasFix => Issue.Fix is not null;

    /// <summary>The fix's button label.</summary>
    public string FixLabel => Issue.Fix?.Label ?? "";

    /// <summary>
    /// Applies the issue's own suggested correction; if it no longer applies, the host
    /// is told it is already fixed.
    /// </summary>
    [RelayCommand]
    private void Fix()
    {
        // A false result from ApplyFix means the fix no longer applies. A row with no fix does
        // nothing and gives no notice.
        if (Issue.Fix is { } fix && !_document.ApplyFix(fix))
            _host.Notify("Already fixed.");
    }

    /// <summary>
    /// Opens the division this issue is about in the editor. A no-op for a pack-level issue.
    /// </summary>
    [RelayCommand]
    private void Open()
    {
        if (Issue.DivisionId is { } id)
            _host.OpenDivision(id);
    }
}
