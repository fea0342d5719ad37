/*
 * Turns the document's validation issues into rule groups for the issues page, filtered by the
 * chosen severity, and offers three actions: fix a whole group, turn its rule off, or compile the
 * saved pack with Ættir's tool. Rebuild runs once in the constructor, again on every Committed or
 * Replaced event from the document, and whenever Severity changes. The subscriptions last until
 * Detach is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Model;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Validation;

namespace Ralnelor.ViewModels;

/// <summary>Validation issues, grouped by rule so they can be fixed in bulk.</summary>
public sealed partial class IssuesPageViewModel : ObservableObject
{
    private readonly PackDocument _document;
    private readonly IEditorHost _host;
    /// <summary>
    /// Awaited before compiling; a false result stops the compile.
    /// </summary>
    private readonly Func<Task<bool>> _saveFirst;

    /// <summary>
    /// Rebuild matches these ids in its switch, and any other id shows every issue.
    /// </summary>
    public IReadOnlyList<FilterOption> SeverityOptions { get; } =
    [
        new("all", "Everything"),
        new("errors", "Errors"),
        new("warnings", "Errors and warnings"),
    ];

    public IssuesPageViewModel(PackDocument document, IEditorHost host, Func<Task<bool>> saveFirst)
    {
        _document = document;
        _host = host;
        _saveFirst = saveFirst;
        document.Committed += Rebuild;
        document.Replaced += Rebuild;
        Rebuild();
    }

    [ObservableProperty] public partial IReadOnlyList<IssueGroup> Groups { get; private set; } = [];
    [ObservableProperty] public partial FilterOption Severity { get; set; } = new("all", "Everything");

    partial void OnSeverityChanged(FilterOption value) => Rebuild();

    /// <summary>
    /// Pluralises each count, e.g. "2 errors, 1 warning, 0 hints.".
    /// </summary>
    public string Summary => _document.Issues.Count == 0
        ? "No issues: the pack passes every check that is on."
        : $"{Count(_document.ErrorCount, "error")}, {Count(_document.WarningCount, "warning")}, {Count(_document.HintCount, "hint")}.";

    private static string Count(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

    public bool IsClean => _document.Issues.Count == 0;

    // ---- Ættir's own checks ---------------------------------------------

    /// <summary>Compiling needs Ættir's folder, set once in Settings.</summary>
    public bool CanCompile => SolnolioLink.IsSolnolioFolder(_host.Settings.SolnolioFolder);

    /// <summary>
    /// Uses the pack id only when it has exactly two characters, otherwise a placeholder.
    /// </summary>
    public string CompileHelp => CanCompile
        ? "Runs Ættir's tool (tools/placepack.cs) on the saved pack. It checks the pack as Ættir will "
          + "and writes " + (_document.Pack.Id.Length == 2 ? _document.Pack.Id : "<country>") + ".pack.gz into Ættir's sources."
        : "Set Ættir's folder in Settings to check and compile the pack with Ættir's own tool.";

    [RelayCommand]
    private void FixAll(IssueGroup group)
    {
        _document.Flush();
        var fixedCount = 0;
        // Each pass validates the whole pack again and takes the first fixable, unskipped issue of
        // this rule, since one fix can change or remove other issues. The guard caps the loop at
        // 10000 passes.
        for (var guard = 0; guard < 10000; guard++)
        {
            // The disabled rules are copied into a fresh set on every pass.
            var issue = PackValidator.Validate(_document.Pack, _document.Types, _document.TypeSource,
                    _host.Settings.DisabledRules.ToHashSet(), null)
                .FirstOrDefault(i => i.RuleId == group.RuleId && i.Fix is not null && !group.Skipped.Contains(i.Message));
            var fix = issue?.Fix;
            if (fix is null) break;

            // A fix that cannot apply is set aside so the loop ends.
            if (fix.Apply(_document.Pack))
                fixedCount++;
            else
                group.Skipped.Add(issue!.Message);
        }

        // A single Commit covers every fix in the sweep, and nothing is committed when none
        // applied.
        if (fixedCount > 0) _document.Commit($"Fixed {fixedCount} issues ({group.Label.ToLowerInvariant()})");
        _host.Notify(fixedCount == 0 ? "Nothing to fix." : $"Fixed {fixedCount} issues. Undo with Ctrl+Z.");
    }

    /// <summary>The other route: a team decided the rule does not apply.</summary>
    [RelayCommand]
    private void TurnOff(IssueGroup group)
    {
        // The check keeps the rule from being listed twice.
        if (!_host.Settings.DisabledRules.Contains(group.RuleId))
            _host.Settings.DisabledRules.Add(group.RuleId);
        _document.Refresh();
        _host.Notify($"\"{group.Label}\" is off. Turn it on again in Settings > Checks.");
    }

    /// <summary>
    /// Hands the pack to Ættir and shows what it has to say.
    /// tools/placepack.cs checks the pack's divisions, types and events and writes
    /// sources/{id}/{id}.pack.gz into Ættir's folder. If Ættir refuses, nothing is written.
    /// </summary>
    [RelayCommand]
    private async Task CompileAsync()
    {
        // The tool reads the pack from disk, so the compile stops unless saving succeeds.
        if (!await _saveFirst()) return;
        var id = _document.Pack.Id;
        // Nothing runs without a two-letter code; then the Ættir folder must be valid.
        if (id.Length != 2) { _host.Notify("Give the pack a two-letter country code first."); return; }
        if (!CanCompile) { _host.Notify(CompileHelp); return; }

        var dialog = new CompileDialogViewModel($"Compiling {id}.pack")
        {
            Status = "Running Ættir's tool. This takes a moment.",
        };

        // The dialog task is not awaited yet, so output can stream into it while the tool runs.
        var shown = _host.ShowDialogAsync(dialog);
        var exit = await SolnolioLink.CompileAsync(
            _host.Settings.SolnolioFolder!,
            _document.Path!,
            line => Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Output.Add(line)));
        dialog.Succeeded = exit == 0;
        dialog.Status = exit == 0 ? $"Passed: Ættir's tool wrote sources/{id}/{id}.pack.gz." : $"Failed: Ættir's tool stopped (exit code {exit}).";
        dialog.IsRunning = false;
        // The status is set before waiting on the dialog, and the same text is sent to Notify once
        // that task completes.
        await shown;
        _host.Notify(dialog.Status);
    }

    private void Rebuild()
    {
        var severity = Severity.Id;
        // "errors" keeps only errors, "warnings" drops only hints, and anything else keeps all.
        var matching = _document.Issues.Where(i => severity switch
        {
            "errors"   => i.Severity == Ralnelor.Core.Validation.Severity.Error,
            "warnings" => i.Severity != Ralnelor.Core.Validation.Severity.Hint,
            _          => true,
        });
        // Rows stop at 500 per group while Count covers every issue, e.g. 620 issues give 500 rows
        // and a truncation note. Groups are sorted by the lowest severity value among their rows,
        // then by size, largest first.
        Groups = matching
            .GroupBy(i => i.RuleId)
            .Select(g => new IssueGroup(
                g.Key, PackValidator.Rule(g.Key).Label, PackValidator.Rule(g.Key).Description,
                g.Select(i => new IssueRow(i, _document, _host, true)).Take(500).ToList(),
                g.Count(), g.Count(i => i.Fix is not null)))
            // Errors first, then larger groups: they are what is worth sweeping.
            .OrderBy(g => g.Rows.Min(r => (int)r.Issue.Severity))
            .ThenByDescending(g => g.Count)
            .ToList();
        // Summary, IsClean and the compile properties are computed, so they are raised by hand
        // after each rebuild.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsClean));
        OnPropertyChanged(nameof(CanCompile));
        OnPropertyChanged(nameof(CompileHelp));
    }

    /// <summary>
    /// Undoes the two constructor subscriptions so the document stops calling Rebuild.
    /// </summary>
    public void Detach()
    {
        _document.Committed -= Rebuild;
        _document.Replaced -= Rebuild;
    }
}
