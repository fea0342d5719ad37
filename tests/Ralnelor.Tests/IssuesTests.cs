/*
 * Checks the Issues section and Save and compile on a pack with one division of an unknown type
 * and two divisions whose names differ from their history. The Opened helper writes NO.json and
 * switches to section 3. When asked, it also builds a folder holding tools/placepack.cs, copied
 * from the repository's stubs, and sets Settings.SolnolioFolder to it, which allows compiling. The
 * tests check grouping and counts, single fixes and fix-all with undo, turning rules off and on
 * again from Settings, and the compile dialog. The last test calls SolnolioLink.CompileAsync
 * directly, without a window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Validation;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>The Issues section and Save and compile, on a pack opened in the window as the program opens one.</summary>
public class IssuesTests
{
    // An unknown type (an error, no fix) and two divisions whose summary drifted from their
    // history (warnings, each with a fix).
    private const string Norway = """
        { "id": "NO", "country": "Norway", "version": "1.0.0",
          "divisionTypes": [
            { "id": "fylke", "label": "Fylke", "level": 1 },
            { "id": "kommune", "label": "Kommune", "level": 2 } ],
          "divisions": [
            { "id": "no-03", "name": "Oslo", "type": "fylke" },
            { "id": "no-0301", "name": "Kristiania", "type": "kommune", "parentId": "no-03", "startDate": "1838-01-01",
              "history": [ { "startDate": "1838-01-01", "name": "Oslo", "type": "kommune", "parentId": "no-03" } ] },
            { "id": "no-0219", "name": "Aker", "type": "kommune", "parentId": "no-03", "startDate": "1838-01-01",
              "history": [ { "startDate": "1838-01-01", "name": "Bærum", "type": "kommune", "parentId": "no-03" } ] },
            { "id": "no-x", "name": "Nowhere", "type": "byomrade", "parentId": "no-03" } ] }
        """;

    /// <summary>A pack in a folder of its own, opened in the window; optionally an Ættir folder with the stand-in tool.</summary>
    private sealed class Opened : IDisposable
    {
        public Opened(bool aettir = false)
        {
            Folder = Directory.CreateTempSubdirectory("stadr-issues-").FullName;
            File.WriteAllText(Path.Combine(Folder, "NO.json"), Norway);
            if (aettir)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "aettir", "tools"));
                File.Copy(StandIn, Path.Combine(Folder, "aettir", "tools", "placepack.cs"));
            }
            App = new AppStart(Path.Combine(Folder, "NO.json"));
            // The folder is set after the window opens, through the settings the main view model
            // holds.
            if (aettir) Main.Settings.SolnolioFolder = Path.Combine(Folder, "aettir");
            // Section 3 shows the Issues section, so the IssuesView is in the visual tree and
            // drawn for the checks on it.
            Main.SectionIndex = 3;
            App.Settle();
        }

        public string Folder { get; }
        public AppStart App { get; }
        public MainViewModel Main => App.ViewModel;
        public IssuesPageViewModel Issues => Main.IssuesPage!;
        public IssuesView View => App.Window.GetVisualDescendants().OfType<IssuesView>().Single();
        public IssueGroup Group(string rule) => Issues.Groups.Single(g => g.RuleId == rule);

        public void Dispose()
        {
            App.Dispose();
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        }
    }

    private static string StandIn
    {
        get
        {
            // Walks up from the test binary's folder to the one holding Stadr.slnx, then points
            // into stubs. If no such folder exists above, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "Stadr.slnx"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "aettir", "tools", "placepack.cs");
        }
    }

    [AvaloniaFact]
    public void Issues_are_grouped_by_rule_errors_first_and_filtered_by_severity()
    {
        using var log = new BindingLog();
        using var o = new Opened();

        Assert.Same(o.Issues, o.View.DataContext);
        Assert.True(o.View.IsEffectivelyVisible);
        // The types group, an error, comes before the summary group, which holds the warnings.
        Assert.Equal(["types", "summary"], o.Issues.Groups.Select(g => g.RuleId));
        Assert.Equal("Summary matches history (2)", o.Group("summary").Heading);
        Assert.True(o.Group("summary").CanFixAll);
        Assert.Equal("1 error, 2 warnings, 0 hints.", o.Issues.Summary);
        Assert.False(o.Issues.IsClean);
        // The document's own counts agree with the summary sentence: 1 error and 2 warnings.
        Assert.Equal(1, o.Main.Document!.ErrorCount);   // the section tab's counts
        Assert.Equal(2, o.Main.Document.WarningCount);
        // The rows are drawn, each with its message.
        var texts = o.View.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(texts, t => t?.Contains("byomrade") == true);

        // Choosing the errors severity leaves only the types group.
        o.Issues.Severity = o.Issues.SeverityOptions.Single(s => s.Id == "errors");
        o.App.Settle();
        Assert.Equal(["types"], o.Issues.Groups.Select(g => g.RuleId));
        log.AssertClean();
    }

    [AvaloniaFact]
    public void A_row_opens_its_division_and_applies_its_fix()
    {
        using var o = new Opened();
        var row = o.Group("summary").Rows.Single(r => r.Issue.DivisionId == "no-0301");
        Assert.Equal("Kristiania · no-0301", row.DivisionText);

        // OpenCommand switches to section 0 and selects the row's division there.
        row.OpenCommand.Execute(null);
        Assert.Equal(0, o.Main.SectionIndex);
        Assert.Equal("no-0301", o.Main.Divisions!.SelectedRow?.Division.Id);

        // The fix sets Kristiania's name to its history's name, Oslo, which leaves one summary
        // issue. A single Undo restores the old name.
        row.FixCommand.Execute(null);
        Assert.Equal("Oslo", o.Main.Document!.ById["no-0301"].Name);
        Assert.Equal(1, o.Group("summary").Count);
        o.Main.Document.Undo();
        Assert.Equal("Kristiania", o.Main.Document.ById["no-0301"].Name);
    }

    [AvaloniaFact]
    public void Fix_all_mends_a_whole_group_in_one_undo_step()
    {
        using var o = new Opened();
        // Both summary issues are fixed, so the group disappears. A single Undo brings both back,
        // which proves they were one step.
        o.Issues.FixAllCommand.Execute(o.Group("summary"));

        Assert.DoesNotContain(o.Issues.Groups, g => g.RuleId == "summary");
        Assert.Equal("Fixed 2 issues. Undo with Ctrl+Z.", o.Main.Notice);
        o.Main.Document!.Undo();
        Assert.Equal(2, o.Group("summary").Count);
    }

    [AvaloniaFact]
    public void Turning_rules_off_leaves_the_clean_state_and_Settings_can_turn_them_on()
    {
        using var log = new BindingLog();
        using var o = new Opened();
        // Both rules end up in DisabledRules in the order they were turned off, which leaves no
        // issues. The empty-state text is then visible, and ErrorCount drops to 0.
        o.Issues.TurnOffCommand.Execute(o.Group("types"));
        o.Issues.TurnOffCommand.Execute(o.Group("summary"));
        o.App.Settle();

        Assert.Equal(["types", "summary"], o.Main.Settings.DisabledRules);
        Assert.True(o.Issues.IsClean);
        Assert.Equal("No issues: the pack passes every check that is on.", o.Issues.Summary);
        Assert.Contains(o.View.GetVisualDescendants().OfType<TextBlock>(),
            t => t.Text == "Nothing to fix" && t.IsEffectivelyVisible);
        Assert.Equal(0, o.Main.Document!.ErrorCount);

        // Settings > Checks turns one on again.
        var types = o.Main.SettingsPage.Rules.Single(r => r.Rule.Id == "types");
        // Opening Settings must raise PropertyChanged for IsOn alone. Turning it back on removes
        // types from DisabledRules, and its group reappears.
        var shown = new List<string?>();
        types.PropertyChanged += (_, e) => shown.Add(e.PropertyName);
        o.Main.ToggleSettingsCommand.Execute(null);
        Assert.Equal([nameof(types.IsOn)], shown);
        Assert.False(types.IsOn);
        types.IsOn = true;
        Assert.Equal(["summary"], o.Main.Settings.DisabledRules);
        Assert.Equal(["types"], o.Issues.Groups.Select(g => g.RuleId));
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Without_Aettirs_folder_the_help_says_to_set_one()
    {
        using var o = new Opened();
        // With no folder set, CanCompile is false, the help text is on screen, and the button
        // bound to CompileCommand is disabled.
        Assert.False(o.Issues.CanCompile);
        Assert.StartsWith("Set Ættir's folder in Settings", o.Issues.CompileHelp);
        Assert.Contains(o.View.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == o.Issues.CompileHelp);
        Assert.False(o.View.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Command == o.Issues.CompileCommand).IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public async Task Save_and_compile_runs_Aettirs_tool_and_shows_its_output()
    {
        using var log = new BindingLog();
        using var o = new Opened(aettir: true);
        // Renaming and marking the document edited makes it dirty, so the test can check it is
        // saved before the tool runs.
        o.Main.Document!.ById["no-x"].Name = "Somewhere";
        o.Main.Document.Edited("Renamed");
        Assert.True(o.Issues.CanCompile);

        // The command is started without waiting for it, so the dialog can be checked while it
        // runs. The loop polls up to 1200 × 50 ms, 60 s in all, for IsRunning to clear.
        var run = o.Issues.CompileCommand.ExecuteAsync(null);
        var dialog = Assert.IsType<CompileDialogViewModel>(o.Main.Dialog);
        Assert.Equal("Compiling NO.pack", dialog.Title);
        for (var i = 0; i < 1200 && dialog.IsRunning; i++) await Task.Delay(50);
        o.App.Settle();

        Assert.False(o.Main.Document.IsDirty);   // saved first
        // The tool's output is the failure message. The expected line counts the pack's 4
        // divisions and 2 types, and the file must appear under sources/NO in the folder.
        Assert.True(dialog.Succeeded, string.Join("\n", dialog.Output));
        Assert.Contains("4 divisions, 2 division types of its own", dialog.Output);
        Assert.Equal("Passed: Ættir's tool wrote sources/NO/NO.pack.gz.", dialog.Status);
        Assert.True(File.Exists(Path.Combine(o.Folder, "aettir", "sources", "NO", "NO.pack.gz")));
        // The output is shown line by line in the dialog.
        Assert.Contains(o.App.Window.GetVisualDescendants().OfType<SelectableTextBlock>(),
            t => t.Text == "4 divisions, 2 division types of its own");

        // Closing the dialog lets the command finish. The dialog's status then becomes the main
        // notice.
        dialog.CancelCommand.Execute(null);
        await run;
        Assert.Null(o.Main.Dialog);
        Assert.Equal(dialog.Status, o.Main.Notice);
        log.AssertClean();
    }

    [Fact]
    public async Task Aettirs_tool_fails_with_a_message_on_a_file_it_cannot_read()
    {
        var pack = Path.Combine(Directory.CreateTempSubdirectory("stadr-broken-").FullName, "NO.json");
        File.WriteAllText(pack, "{ not json");
        var output = new List<string>();

        // The folder passed in is two levels above placepack.cs, the one that holds tools. A pack
        // that is not JSON must give a nonzero exit code and an error line naming NO.json.
        var exit = await SolnolioLink.CompileAsync(Path.GetDirectoryName(Path.GetDirectoryName(StandIn))!, pack,
            line => { lock (output) output.Add(line); });

        Assert.NotEqual(0, exit);
        Assert.Contains(output, l => l.StartsWith("error: cannot read NO.json"));
        Directory.Delete(Path.GetDirectoryName(pack)!, recursive: true);
    }
}
