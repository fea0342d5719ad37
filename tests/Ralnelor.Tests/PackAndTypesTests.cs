/*
 * Drives the Pack and Types sections through the running window with no screen. Each test writes
 * pack JSON, and sometimes files beside it, into a temporary folder, starts the app on the first
 * file through Opened, then edits the page view models and checks the PackDocument behind them.
 * Opened waits until PackPage exists because the pack is read off the UI thread. Tests that set
 * text fields call Document.Flush before reading Document.Pack. Section switches SectionIndex and
 * settles before it looks for the one visible view.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>The Pack and Types sections, on a pack opened in the window as the program opens one.</summary>
public class PackAndTypesTests
{
    /// <summary>
    /// Has one division of each declared type, plus no-x, whose type byomrade is not declared. Aker
    /// is a herred with start and end dates. So the statistics count 4 divisions with 3 current,
    /// and the Types page lists byomrade as its only unknown type.
    /// </summary>
    private const string Norway = """
        { "id": "NO", "country": "Norway", "version": "0.2.0",
          "divisionTypes": [
            { "id": "fylke", "label": "Fylke", "english": "County", "level": 1 },
            { "id": "kommune", "label": "Kommune", "english": "Municipality", "level": 2 },
            { "id": "herred", "label": "Herred", "level": 2, "historical": true } ],
          "divisions": [
            { "id": "no-03", "name": "Oslo", "type": "fylke" },
            { "id": "no-0301", "name": "Oslo", "type": "kommune", "parentId": "no-03" },
            { "id": "no-aker", "name": "Aker", "type": "herred", "parentId": "no-03", "startDate": "1837-01-01", "endDate": "1948-01-01" },
            { "id": "no-x", "name": "Nowhere", "type": "byomrade" } ] }
        """;

    /// <summary>A folder holding the given files, the first of which is opened.</summary>
    private sealed class Opened : IDisposable
    {
        /// <summary>
        /// The first file is the one opened and the others sit beside it, so at least one file is
        /// needed. A name with a subfolder, such as NO/no-flag.svg, has that folder created first.
        /// </summary>
        public Opened(params (string Name, string Text)[] files)
        {
            Folder = Directory.CreateTempSubdirectory("stadr-pack-").FullName;
            foreach (var (name, text) in files)
            {
                // Creates each file's parent folder so nested names can be written. For a
                // top-level name this is the temporary folder itself, which already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, name))!);
                File.WriteAllText(Path.Combine(Folder, name), text);
            }
            // AppStart is given the full path of the first file, the way the program opens a pack
            // when it starts.
            App = new AppStart(Path.Combine(Folder, files[0].Name));
            // The page properties below dereference Main's pages with !, so they can only be read
            // after this wait succeeds.
            App.Until(() => Main.PackPage is not null);   // read off the UI thread
        }

        public string Folder { get; }
        public AppStart App { get; }
        public MainViewModel Main => App.ViewModel;
        /// <summary>
        /// These accessors assume the pack has opened and the pages exist; before that they would
        /// dereference null.
        /// </summary>
        public PackDocument Document => Main.Document!;
        public PackPageViewModel Pack => Main.PackPage!;
        public TypesPageViewModel Types => Main.TypesPage!;

        /// <summary>
        /// Disposes the app first and only then deletes the folder. An IOException from the delete
        /// is swallowed, so a leftover temporary folder does not fail the test.
        /// </summary>
        public void Dispose()
        {
            App.Dispose();
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Implements IFileDialogs with every dialog answering null, as if cancelled. It records each
    /// path handed to OpenWithSystemAsync, so a test can see which image files were sent to the
    /// system viewer.
    /// </summary>
    private sealed class SystemViewer : IFileDialogs
    {
        public List<string> Opened { get; } = [];
        public Task<string?> OpenPackAsync(string? startFolder) => Task.FromResult<string?>(null);
        public Task<string?> SavePackAsync(string suggestedName, string? startFolder) => Task.FromResult<string?>(null);
        public Task<string?> PickFolderAsync(string title, string? startFolder) => Task.FromResult<string?>(null);
        public Task<string?> OpenFileAsync(string title, string? startFolder, string[] patterns) => Task.FromResult<string?>(null);
        public Task OpenWithSystemAsync(string path) { Opened.Add(path); return Task.CompletedTask; }
    }

    /// <summary>
    /// Sets the section by index (1 is Pack and 2 is Types in these tests) and settles the window.
    /// It then returns the single effectively visible T. Single throws if none is visible or more
    /// than one is.
    /// </summary>
    private static T Section<T>(Opened o, int index) where T : Control
    {
        o.Main.SectionIndex = index;
        o.App.Settle();
        return o.App.Window.GetVisualDescendants().OfType<T>().Single(v => v.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void The_Pack_and_Types_sections_show_their_pages_without_a_binding_error()
    {
        using var o = new Opened(("NO.json", Norway));
        using var log = new BindingLog();
        // The Add commands create a name row, a coverage row and a union row first, so their
        // templates are bound under the log as well.
        o.Pack.AddNameCommand.Execute(null);
        o.Types.AddCoverageCommand.Execute(null);
        o.Types.AddUnionCommand.Execute(null);

        Assert.Same(o.Pack, Section<PackView>(o, 1).DataContext);
        var types = Section<TypesView>(o, 2);
        Assert.Same(o.Types, types.DataContext);
        // The coverage row's ComboBox is the only one on the Types page. Its selected TypeChoice
        // is fylke, the first type this pack declares.
        var coverageType = types.GetVisualDescendants().OfType<ComboBox>().Single();
        Assert.Equal("fylke", Assert.IsType<TypeChoice>(coverageType.SelectedItem).Id);
        // The section views were bound when the pack opened: bind a fresh pair under the log as well.
        new Window { Content = new StackPanel { Children = { new PackView { DataContext = o.Pack }, new TypesView { DataContext = o.Types } } } }.Show();
        o.App.Settle();
        log.AssertClean();
    }

    [AvaloniaFact]
    public void The_country_name_schema_description_and_attribution_are_edited_in_the_pack()
    {
        using var o = new Opened(("NO.json", Norway));
        // The heading with class division-name shows the pack's name, so setting Pack.Name must
        // update it live, with no Flush.
        var heading = Section<PackView>(o, 1).GetVisualDescendants().OfType<SelectableTextBlock>().First(t => t.Classes.Contains("division-name"));
        o.Pack.Name = "Kingdom of Norway";
        Assert.Equal("Kingdom of Norway", heading.Text);
        // A blank schema version is stored as null, as the tuple check after the Flush shows.
        o.Pack.SchemaVersion = " ";
        o.Pack.Description = "Norway from 1837";
        o.Pack.Attribution = "Kartverket, CC BY 4.0";
        // Pushes the pending text edits into Document.Pack so the assertions read the edited
        // values.
        o.Document.Flush();

        var pack = o.Document.Pack;
        Assert.Equal(("Kingdom of Norway", (string?)null, "Norway from 1837", "Kartverket, CC BY 4.0"),
            (pack.Country, pack.SchemaVersion, pack.Description, pack.Attribution));
        // The edits mark the document dirty, and one Undo is enough to bring the country name back
        // to Norway.
        Assert.True(o.Document.IsDirty);
        o.Document.Undo();
        Assert.Equal("Norway", o.Document.Pack.Country);
    }

    [AvaloniaFact]
    public void The_country_code_is_applied_or_refused_with_its_message()
    {
        using var o = new Opened(("NO.json", Norway));
        // n1 is not two letters, so the command leaves the id at NO and IdError starts with the
        // explanation.
        o.Pack.IdText = "n1";
        o.Pack.ChangeCountryCodeCommand.Execute(null);
        Assert.Equal("NO", o.Document.Pack.Id);
        Assert.StartsWith("Two letters", o.Pack.IdError);

        // The input is trimmed and upper-cased, so " se " becomes SE. The file keeps its old name,
        // which is why the notice points to Save as.
        o.Pack.IdText = " se ";
        o.Pack.ChangeCountryCodeCommand.Execute(null);
        Assert.Equal("SE", o.Document.Pack.Id);
        Assert.Null(o.Pack.IdError);
        Assert.Contains("use Save as… to save as SE.json", o.Main.Notice);
    }

    [AvaloniaFact]
    public void The_version_is_raised_by_part_and_a_bad_one_is_marked()
    {
        using var o = new Opened(("NO.json", Norway));
        // Select is lazy: ToArray below runs the three raises in order, each on the previous
        // result. 0.2.0 becomes 0.2.1 (patch), then 0.3.0 (minor zeroes patch), then 1.0.0 (major
        // zeroes both).
        var raised = new[] { "patch", "minor", "major" }.Select(part =>
        {
            o.Pack.RaiseVersionCommand.Execute(part);
            return o.Document.Pack.Version;
        });
        Assert.Equal(["0.2.1", "0.3.0", "1.0.0"], raised.ToArray());

        // A fresh PackView in its own window gives a TextBox, the one holding 1.0.0, whose classes
        // can be checked.
        var view = new PackView { DataContext = o.Pack };
        new Window { Content = view }.Show();
        o.App.Settle();
        var box = view.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "1.0.0");
        // 1.0 has only two parts, so VersionIsBad turns on and the box gets the bad class after
        // settling.
        o.Pack.Version = "1.0";
        o.App.Settle();
        Assert.True(o.Pack.VersionIsBad);
        Assert.Contains("bad", box.Classes);
    }

    [AvaloniaFact]
    public void Flag_and_coat_of_arms_files_show_whether_they_are_found_and_open_in_the_system_viewer()
    {
        // The flag file is in a NO subfolder next to NO.json. No coat-of-arms file is written, so
        // that reference stays unresolved.
        using var o = new Opened(("NO.json", Norway), ("NO/no-flag.svg", "<svg/>"));
        var viewer = new SystemViewer();
        o.Main.Files = viewer;
        o.Pack.FlagRef = "no-flag.svg";
        o.Pack.CoatOfArmsRef = "no-arms.svg";

        var flag = Path.Combine(o.Folder, "NO", "no-flag.svg");
        Assert.Equal("Found: " + flag, o.Pack.FlagStatus);
        Assert.Equal("Not found beside the pack or in its folder", o.Pack.CoatOfArmsStatus);
        // Both images are asked to open, but only the found flag reaches the viewer; the missing
        // arms adds no path.
        o.Pack.OpenImageCommand.Execute("flag");
        o.Pack.OpenImageCommand.Execute("arms");
        Assert.Equal([flag], viewer.Opened);
    }

    [AvaloniaFact]
    public void The_countrys_other_names_are_added_edited_and_removed()
    {
        using var o = new Opened(("NO.json", Norway));
        o.Pack.AddNameCommand.Execute(null);
        var row = Assert.Single(o.Pack.Names);
        row.Name = "Noreg";
        // The language is stored trimmed: " nn " is saved as nn.
        row.Language = " nn ";
        o.Document.Flush();
        var name = Assert.Single(o.Document.Pack.AlternativeNames);
        Assert.Equal(("Noreg", "nn"), (name.Name, name.Language));

        // Removing the row takes the name out of the pack at once, with no Flush needed.
        row.RemoveCommand.Execute(null);
        Assert.Empty(o.Pack.Names);
        Assert.Empty(o.Document.Pack.AlternativeNames);
    }

    [AvaloniaFact]
    public async Task Coordinates_and_the_boundary_file_show_on_the_map()
    {
        // A closed ring of four positions, with the first one repeated last, which GeometryStatus
        // reports as 4 points.
        const string boundary = """{ "type": "Polygon", "coordinates": [[[5,58],[31,70],[10,64],[5,58]]] }""";
        using var o = new Opened(("NO.json", Norway), ("NO.geojson", boundary));
        // "64,5" is read as 64.5, so a comma decimal separator is accepted. The later "95" is out
        // of latitude range and is ignored.
        o.Pack.LatText = "64,5";
        o.Pack.LngText = "12";
        o.Pack.LatText = "95";   // not a latitude: left as it was
        Assert.Equal(new Core.Model.Coordinates(64.5, 12), o.Document.Pack.Coordinates);
        Assert.Equal(o.Document.Pack.Coordinates, o.Pack.Map.Point);

        // The missing file is reported after an asynchronous read; the delay and Settle give the
        // status time to arrive.
        o.Pack.GeometryRef = "missing.geojson";
        await Task.Delay(100);
        o.App.Settle();
        Assert.Equal("missing.geojson was not found.", o.Pack.GeometryStatus);
        o.Pack.GeometryRef = "NO.geojson";
        // Waits for the boundary to reach the map. The one polygon then gives exactly one line.
        o.App.Until(() => o.Pack.Map.Lines.Count > 0);
        Assert.Equal("Boundary from NO.geojson (4 points).", o.Pack.GeometryStatus);
        Assert.Single(o.Pack.Map.Lines);
    }

    [AvaloniaFact]
    public void Statistics_count_current_and_historical_divisions_by_type()
    {
        using var o = new Opened(("NO.json", Norway));
        // Of the 4 divisions, only Aker has an end date, so 3 are current. No periods or events
        // are defined.
        Assert.Equal("4 divisions (3 current), 0 periods, 0 events.", o.Pack.Summary);
        // Stats are per type label. A type with an English name shows it in parentheses, as in
        // "Kommune (Municipality)".
        Assert.Contains(o.Pack.Stats, s => s is { Type: "Herred", Text: "0 current, 1 historical" });
        Assert.Contains(o.Pack.Stats, s => s is { Type: "Kommune (Municipality)", Text: "1 current" });
    }

    [AvaloniaTheory]
    [InlineData("pack", "The pack has its own types.")]
    [InlineData("overlay", "the types of the overlay beside it (NO.overlay.json) apply")]
    [InlineData("joined", "the types of NO.json apply")]
    [InlineData("country", "Staðr suggests the usual types for Norway")]
    [InlineData("generic", "Staðr suggests a general list")]
    public void The_types_come_from_the_pack_the_overlay_the_joined_pack_the_country_table_or_the_generic_set(string source, string text)
    {
        // bare has no divisionTypes. typed declares the single type amt.
        const string bare = """{ "id": "NO", "country": "Norway", "version": "1.0.0", "divisions": [] }""";
        const string typed = """{ "id": "NO", "country": "Norway", "version": "1.0.0", "divisionTypes": [{ "id": "amt", "label": "Amt" }], "divisions": [] }""";
        // Own types win over an overlay beside the pack. An overlay NO.overlay.json supplies types
        // to a bare NO.json. A bare NO.north.json takes them from NO.json. A bare NO pack falls
        // back to the country table, whose first type is fylke. An XX pack falls back to the
        // general list, which starts with region.
        using var o = source switch
        {
            "pack" => new Opened(("NO.json", typed), ("NO.overlay.json", typed)),
            "overlay" => new Opened(("NO.json", bare), ("NO.overlay.json", typed)),
            "joined" => new Opened(("NO.north.json", bare), ("NO.json", typed)),
            "country" => new Opened(("NO.json", bare)),
            _ => new Opened(("XX.json", bare.Replace("NO", "XX"))),
        };
        Assert.Contains(text, o.Types.SourceText);
        Assert.Equal(source is "pack" or "overlay" or "joined" ? "amt" : source is "country" ? "fylke" : "region",
            o.Types.Types[0].Id);
        // Only the pack case counts as having its own types; borrowed or built-in types do not.
        Assert.Equal(source == "pack", o.Types.HasOwnTypes);
    }

    [AvaloniaFact]
    public void The_packs_own_types_are_added_edited_and_removed()
    {
        using var o = new Opened(("NO.json", Norway));
        // Renaming a type id also renames it on the divisions that use it: Oslo's kommune division
        // (Divisions[1]) now has type fylkeskommune.
        o.Types.Types.Single(t => t.Id == "kommune").Id = "fylkeskommune";
        Assert.Equal("fylkeskommune", o.Document.Pack.Divisions[1].Type);
        // herred is already in use as an id, so this rename is refused and the first type stays
        // fylke.
        o.Types.Types.Single(t => t.Id == "fylke").Id = "herred";   // taken: refused
        Assert.Equal("fylke", o.Document.Pack.DivisionTypes![0].Id);

        o.Types.AddTypeCommand.Execute(null);
        var row = o.Types.Types[^1];
        Assert.True(row.IsEditable);
        row.Id = "sokn";
        row = o.Types.Types[^1];
        (row.Label, row.English, row.Level, row.Historical, row.IsChurch, row.Shown, row.Words) =
            ("Sokn", "Parish", 3, true, true, false, "sogn, sokn ");
        // Flush writes the row out. IsChurch true is stored as Hierarchy "church", and Words
        // "sogn, sokn " is split on commas and trimmed into two entries.
        o.Document.Flush();
        var entry = o.Document.Pack.DivisionTypes![^1];
        Assert.Equal(("sokn", "Sokn", "Parish", 3, true, "church", false), (entry.Id, entry.Label, entry.English, entry.Level, entry.Historical, entry.Hierarchy, entry.Shown));
        Assert.Equal(["sogn", "sokn"], entry.Words);

        o.Types.Types[^1].RemoveCommand.Execute(null);
        Assert.DoesNotContain(o.Document.Pack.DivisionTypes!, t => t.Id == "sokn");
    }

    [AvaloniaFact]
    public void The_built_in_types_are_copied_into_the_pack()
    {
        // A pack without divisionTypes shows the built-in types for NO, and none of them is
        // editable until copied.
        using var o = new Opened(("NO.json", """{ "id": "NO", "country": "Norway", "version": "1.0.0", "divisions": [] }"""));
        Assert.All(o.Types.Types, t => Assert.True(t.IsBuiltIn));
        o.Types.CopyTypesCommand.Execute(null);

        // The copy keeps the ids and their order from CountryTypes.For("NO").
        Assert.Equal(Core.Catalog.CountryTypes.For("NO").Select(t => t.Id), o.Document.Pack.DivisionTypes!.Select(t => t.Id));
        Assert.True(o.Types.HasOwnTypes);
        Assert.All(o.Types.Types, t => Assert.True(t.IsEditable));
    }

    [AvaloniaFact]
    public void A_type_used_but_not_defined_is_listed_and_added_as_a_type()
    {
        using var o = new Opened(("NO.json", Norway));
        // byomrade, used once by no-x, is the only unknown type, and the text gives its use count.
        var unknown = Assert.Single(o.Types.UnknownTypes);
        Assert.Equal("\"byomrade\" is used 1 times but is not a known type.", unknown.Text);

        // Adding it creates a type whose label is the id with its first letter capitalised, and
        // the unknown list empties.
        o.Types.AddUnknownCommand.Execute(unknown);
        Assert.Empty(o.Types.UnknownTypes);
        Assert.False(o.Types.HasUnknownTypes);
        Assert.Contains(o.Document.Pack.DivisionTypes!, t => t is { Id: "byomrade", Label: "Byomrade" });
    }

    [AvaloniaFact]
    public void Coverage_and_unions_are_added_edited_and_removed()
    {
        using var o = new Opened(("NO.json", Norway));
        o.Types.AddCoverageCommand.Execute(null);
        var coverage = Assert.Single(o.Types.Coverage);
        coverage.Type = coverage.TypeChoices.Single(c => c.Id == "kommune");
        // From takes a year. "soon" is flagged as invalid but still stored as CompleteFrom, as the
        // check after the Flush shows.
        coverage.From = "1838";
        Assert.False(coverage.FromInvalid);
        coverage.From = "soon";
        Assert.True(coverage.FromInvalid);
        o.Types.AddUnionCommand.Execute(null);
        var union = Assert.Single(o.Types.Unions);
        (union.With, union.From, union.To) = ("DK, SE", "1814-11-04", "1905-06-07");
        o.Document.Flush();

        var pack = o.Document.Pack;
        Assert.Equal(("kommune", "soon"), (pack.Coverage[0].Type, pack.Coverage[0].CompleteFrom));
        // The With text "DK, SE" is split on commas and trimmed into two codes.
        Assert.Equal(["DK", "SE"], pack.Unions[0].With);
        Assert.Equal(("1814-11-04", "1905-06-07"), (pack.Unions[0].StartDate, pack.Unions[0].EndDate));

        // The Remove commands empty Coverage and Unions in the pack at once, with no Flush.
        o.Types.Coverage[0].RemoveCommand.Execute(null);
        o.Types.Unions[0].RemoveCommand.Execute(null);
        Assert.Empty(o.Document.Pack.Coverage);
        Assert.Empty(o.Document.Pack.Unions);
    }
}
