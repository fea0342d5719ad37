/*
 * Drives the Divisions page and the division editor through the real main window. Each test writes
 * a pack's JSON into a temporary folder, opens it through AppStart, then works the view models,
 * commands, keys and pointer presses. Results are read from the view models or from the file after
 * a save. The nested Opened helper owns both the folder and the AppStart. Its Saved method runs
 * the window's save command and parses the file again with PackReader, so most assertions check
 * what reached disk, not only what is in memory. Dialogs are answered through Answer, which also
 * checks that a DialogHost is drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Ralnelor.Controls;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>The Divisions section and the division editor, on a pack opened in the window as the program opens one.</summary>
public class DivisionsTests
{
    /// <summary>
    /// Four divisions give the tests a fylke with two kommuner under it. Aker is historical: it
    /// ended 1947-12-31, and its absorbed event points to Oslo. Bærum has one history period. Oslo
    /// has no parent and carries an inline polygon, so it is a second root.
    /// </summary>
    private const string Akershus = """
        { "id": "NO", "country": "Norway", "version": "1.0.0",
          "divisionTypes": [
            { "id": "fylke", "label": "Fylke", "english": "County", "level": 1 },
            { "id": "kommune", "label": "Kommune", "english": "Municipality", "level": 2 } ],
          "divisions": [
            { "id": "no-fylke-akershus", "name": "Akershus", "type": "fylke", "startDate": "1838-01-01" },
            { "id": "no-kommune-baerum", "name": "Bærum", "type": "kommune", "parentId": "no-fylke-akershus", "startDate": "1838-01-01",
              "history": [ { "startDate": "1838-01-01", "name": "Bærum", "type": "kommune", "parentId": "no-fylke-akershus" } ] },
            { "id": "no-kommune-aker", "name": "Aker", "type": "kommune", "parentId": "no-fylke-akershus",
              "startDate": "1838-01-01", "endDate": "1947-12-31",
              "events": [ { "date": "1948-01-01", "type": "absorbed", "toIds": [ "no-kommune-oslo" ] } ] },
            { "id": "no-kommune-oslo", "name": "Oslo", "type": "kommune", "startDate": "1838-01-01",
              "geometry": { "type": "Polygon", "coordinates": [ [ [10.6, 59.8], [10.9, 59.8], [10.9, 60.0], [10.6, 59.8] ] ] } } ] }
        """;

    /// <summary>A pack in a folder of its own, opened in the window.</summary>
    private sealed class Opened : IDisposable
    {
        /// <summary>
        /// The pack is named NO.json so that a boundary moved out of it lands in Folder/NO/, as the
        /// geometry test expects. Until pumps the dispatcher and fails after ten seconds, so the
        /// constructor returns only once the Divisions page exists.
        /// </summary>
        public Opened(string pack = Akershus)
        {
            Folder = Directory.CreateTempSubdirectory("stadr-divisions-").FullName;
            PackPath = Path.Combine(Folder, "NO.json");
            File.WriteAllText(PackPath, pack);
            App = new AppStart(PackPath);
            App.Until(() => Main.Divisions is not null);
        }

        public string Folder { get; }
        public string PackPath { get; }
        public AppStart App { get; }
        public MainViewModel Main => App.ViewModel;
        /// <summary>
        /// The null-forgiving reads throw if the page or editor is missing; Editor is read only
        /// after Open or after a command that has put a division in the editor.
        /// </summary>
        public DivisionsViewModel Page => Main.Divisions!;
        public DivisionEditorViewModel Editor => Page.Editor!;

        /// <summary>
        /// Settle runs after Select so that the editor view is created, laid out and bound before
        /// the caller looks at its visuals. It returns whatever editor the page then holds.
        /// </summary>
        public DivisionEditorViewModel Open(string id)
        {
            Page.Select(id);
            App.Settle();
            return Editor;
        }

        /// <summary>
        /// The row names in display order, the form most list assertions compare against.
        /// </summary>
        public string[] Names => Page.Rows.Select(r => r.Name).ToArray();

        /// <summary>Saves as the window does and reads back what is on disk.</summary>
        public PlacePack Saved()
        {
            // Saving goes through the window's command rather than through a writer. Reading the
            // file back returns fresh objects, so a value that was changed only in memory does not
            // pass.
            Main.SaveCommand.Execute(null);
            App.Settle();
            return PackReader.ReadFile(PackPath);
        }

        /// <summary>
        /// Single throws when the id is missing or appears twice, so a lost or doubled division
        /// fails the test here.
        /// </summary>
        public static Division In(PlacePack pack, string id) => pack.Divisions.Single(d => d.Id == id);

        /// <summary>The dialog the window shows now, answered.</summary>
        public T Answer<T>(Action<T>? fill = null, bool confirm = true) where T : DialogViewModel
        {
            // Settle comes first so that a dialog opened by a command or key has been shown.
            // IsType fails if no dialog, or another kind, is up, and the DialogHost check proves
            // it is drawn. fill runs before confirm or cancel, so a test can assert a field's
            // validation mid-dialog.
            App.Settle();
            var dialog = Assert.IsType<T>(Main.Dialog);
            Assert.NotEmpty(App.Window.GetVisualDescendants().OfType<DialogHost>());
            fill?.Invoke(dialog);
            (confirm ? dialog.ConfirmCommand : dialog.CancelCommand).Execute(null);
            App.Settle();
            return dialog;
        }

        /// <summary>
        /// The first visual of that type anywhere in the window; First throws if none is drawn.
        /// </summary>
        public T Find<T>() where T : Visual => App.Window.GetVisualDescendants().OfType<T>().First();

        /// <summary>A press of the left button on a control, at a point of it.</summary>
        public void Press(Control control, Point at)
        {
            // PointerPressedEventArgs takes a position relative to the root, so the
            // control-relative point is translated into window coordinates. The event is raised
            // straight on the control, so hit testing is skipped and only the control's own
            // handling decides what the press does.
            var point = control.TranslatePoint(at, App.Window)!.Value;
            control.RaiseEvent(new PointerPressedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
                App.Window, point, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
                KeyModifiers.None));
            App.Settle();
        }

        /// <summary>
        /// The window is closed before its folder is deleted. IOException is swallowed so that a
        /// file still held open does not fail the test.
        /// </summary>
        public void Dispose()
        {
            App.Dispose();
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        }
    }

    [AvaloniaFact]
    public void The_list_is_a_tree_or_a_flat_list_and_the_editor_shows_without_a_binding_error()
    {
        // The log is installed before the window opens, so binding failures during the first
        // layout are caught as well.
        using var log = new BindingLog();
        using var opened = new Opened();

        Assert.Equal(["Akershus", "Bærum", "Aker", "Oslo"], opened.Names);   // within a level, what is current first
        // Depths 0, 1, 1, 0 show Bærum and Aker nested under Akershus, and Oslo back at the top as
        // a second root.
        Assert.Equal([0, 1, 1, 0], opened.Page.Rows.Select(r => r.Depth));
        Assert.True(opened.Page.Rows[0].HasChildren);
        Assert.Equal("4 divisions", opened.Page.CountText);

        // Aker's absorbed event must be drawn: its date in a TextBox, and its type selected in a
        // ComboBox that offers every entry of EventRow.Types.
        var editor = opened.Open("no-kommune-aker");
        Assert.Same(editor, opened.Find<DivisionEditor>().DataContext);
        var view = opened.Find<DivisionEditor>();
        Assert.Contains(view.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "1948-01-01");   // the event row
        Assert.Contains(view.GetVisualDescendants().OfType<ComboBox>(), c => c.SelectedItem is EventTypeInfo { Id: "absorbed" }
                                                                          && c.ItemCount == EventRow.Types.Count);
        // child holds Akershus's editor. The test goes down to a kommune and back up with
        // OpenParent, and the page must then hold the very same Division object.
        var child = opened.Open("no-fylke-akershus");
        var childRow = opened.Find<DivisionEditor>().GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("child-row"));
        // The child-row button's command is invoked with its own parameter, so the binding is
        // under test without a click. Aker is expected because Aker sorts before Bærum by name.
        childRow.Command!.Execute(childRow.CommandParameter);
        Assert.Equal("no-kommune-aker", opened.Page.Editor?.Division.Id);   // the first row: by name
        opened.Editor.OpenParentCommand.Execute(null);
        Assert.Same(child.Division, opened.Page.Editor?.Division);
        opened.Open("no-kommune-baerum");
        // Bærum's start box is found by its placeholder, which checks that the stored start date
        // 1838-01-01 is shown in the right field.
        Assert.Contains(opened.App.Window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "1838-01-01" && t.PlaceholderText == "Start");

        // In flat mode all rows sort by name whatever their parent, so Aker now comes first and no
        // row reports InTree.
        opened.Page.AsTree = false;
        Assert.Equal(["Aker", "Akershus", "Bærum", "Oslo"], opened.Names);
        Assert.All(opened.Page.Rows, r => Assert.False(r.InTree));
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Search_and_filters_narrow_the_list_and_clearing_brings_the_tree_back()
    {
        using var opened = new Opened();
        var page = opened.Page;

        // The search ignores case: 'aker' matches Aker and Akershus but not Bærum or Oslo. The
        // matches come in name order, the reverse of tree order here, and CountText becomes 'shown
        // of total'.
        page.SearchText = "aker";
        Assert.Equal(["Aker", "Akershus"], opened.Names);
        Assert.Equal("2 of 4", page.CountText);
        Assert.True(page.IsFiltered);

        page.SearchText = "";
        // Type kommune and status historical together leave only Aker, the one kommune with an end
        // date.
        page.TypeFilter = page.TypeOptions.Single(o => o.Id == "kommune");
        page.StatusFilter = page.StatusOptions.Single(o => o.Id == "historical");
        Assert.Equal(["Aker"], opened.Names);

        // Picking the first status option lets the within filter act alone. It gives the two
        // kommuner under Akershus, in name order.
        page.StatusFilter = page.StatusOptions[0];
        page.WithinFilter = page.WithinOptions.Single(o => o.Id == "no-fylke-akershus");
        Assert.Equal(["Aker", "Bærum"], opened.Names);

        // Clearing turns IsFiltered off, and the tree order from the first test returns.
        page.ClearFiltersCommand.Execute(null);
        Assert.False(page.IsFiltered);
        Assert.Equal(["Akershus", "Bærum", "Aker", "Oslo"], opened.Names);
    }

    [AvaloniaFact]
    public void Divisions_open_and_close_one_by_one_with_the_keys_or_all_at_once()
    {
        using var opened = new Opened();
        var page = opened.Page;

        // With everything collapsed, only the roots Akershus and Oslo remain.
        page.CollapseAllCommand.Execute(null);
        Assert.Equal(["Akershus", "Oslo"], opened.Names);

        page.SelectedRow = page.Rows[0];
        var list = opened.App.Window.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "List");
        // Arrow keys reach the list only when its item container has focus, and Focus returns true
        // only if it took focus.
        Assert.True(list.ContainerFromItem(page.Rows[0])?.Focus());
        // The first Right opens the closed Akershus. The second Right, on the now open row, moves
        // the selection to its first child, Bærum, and Left on a child goes back to its parent.
        opened.App.Window.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        Assert.Equal(["Akershus", "Bærum", "Aker", "Oslo"], opened.Names);
        opened.App.Window.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        Assert.Equal("Bærum", page.SelectedRow?.Name);
        opened.App.Window.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        Assert.Equal("Akershus", page.SelectedRow?.Name);

        // ToggleOpen on an open row closes it, and ExpandAll then shows all four rows again.
        page.ToggleOpenCommand.Execute(page.Rows[0]);
        Assert.Equal(["Akershus", "Oslo"], opened.Names);
        page.ExpandAllCommand.Execute(null);
        Assert.Equal(4, page.Rows.Count);
    }

    [AvaloniaFact]
    public void A_division_and_one_within_it_are_added_through_the_dialog()
    {
        using var log = new BindingLog();
        using var opened = new Opened();

        // Ctrl+N goes through the window's key bindings, not through a direct command call.
        opened.App.Window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        // A bare year '1900' passes validation and is completed to 1900-01-01. The id preview
        // shows a generated id with the 'no-' prefix.
        var first = opened.Answer<NewDivisionDialogViewModel>(d =>
        {
            d.Name = "Buskerud";
            d.StartText = "1900";
            Assert.Null(d.EstablishedError);
            Assert.StartsWith("Id: no-", d.IdPreview);
        });
        // After confirming, the editor holds the new division, a fylke here, with a single
        // established event made from its start.
        var added = opened.Editor.Division;
        Assert.Equal(("Buskerud", "fylke", "1900-01-01"), (added.Name, added.Type, added.StartDate));
        Assert.Equal("established", Assert.Single(added.Events).Type);

        // Adding a child while Buskerud is open fills in its id as the parent and offers kommune,
        // the level below fylke.
        opened.Page.AddChildCommand.Execute(null);
        opened.Answer<NewDivisionDialogViewModel>(d =>
        {
            Assert.Equal(added.Id, d.ParentText);
            Assert.Equal("kommune", d.Type?.Id);
            // '19o0', with a letter o, sets EstablishedError. Clearing the start instead of
            // mending it is still accepted when confirmed.
            d.StartText = "19o0";
            Assert.NotNull(d.EstablishedError);
            d.StartText = "";
            d.Name = "Drammen";
        });
        Assert.Equal(added.Id, opened.Editor.Division.ParentId);

        // The save and read-back prove that both new divisions and Drammen's parent link were
        // written.
        var saved = opened.Saved();
        Assert.Equal("Buskerud", Opened.In(saved, added.Id).Name);
        Assert.Contains(saved.Divisions, d => d.Name == "Drammen" && d.ParentId == added.Id);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Deleting_a_division_says_what_refers_to_it_and_removes_those_references()
    {
        using var log = new BindingLog();
        using var opened = new Opened();
        opened.Open("no-kommune-oslo");

        // Oslo is named in Aker's absorbed event through toIds, so the dialog lists that event.
        // RemoveReferences is on by default, so confirming also empties the list, and Aker's one
        // event is saved with no ToIds.
        opened.Page.DeleteCommand.Execute(null);
        var dialog = opened.Answer<DeleteDivisionDialogViewModel>(d => Assert.True(d.RemoveReferences));
        Assert.True(dialog.HasReferences);
        Assert.Equal(["Aker: absorbed 1948-01-01 (to)"], dialog.References);

        Assert.DoesNotContain("Oslo", opened.Names);
        var saved = opened.Saved();
        Assert.Empty(Assert.Single(Opened.In(saved, "no-kommune-aker").Events).ToIds);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void A_new_id_reaches_every_reference_and_a_taken_one_is_refused()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-fylke-akershus");

        // An id that another division already has sets IdError and is not applied.
        editor.IdText = "no-kommune-oslo";
        editor.ApplyIdCommand.Execute(null);
        Assert.NotNull(editor.IdError);

        // A free id is applied and clears IdChanged. It is then rewritten in Bærum's parentId and
        // in its history period's parentId, as the save shows.
        editor.IdText = "no-akershus";
        editor.ApplyIdCommand.Execute(null);
        Assert.Null(editor.IdError);
        Assert.False(editor.IdChanged);

        var baerum = Opened.In(opened.Saved(), "no-kommune-baerum");
        Assert.Equal("no-akershus", baerum.ParentId);
        Assert.Equal("no-akershus", baerum.History[0].ParentId);
    }

    [AvaloniaFact]
    public void Partial_dates_are_completed_for_the_end_they_stand_at()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-fylke-akershus");

        // A start of '1840' becomes 1840-01-01. An end of '1950-2' becomes the last day of that
        // month, 1950-02-28, since 1950 is not a leap year. An empty end sets EndDate to null, and
        // unreadable text sets StartIsBad.
        editor.StartDate = "1840";
        editor.EndDate = "1950-2";
        Assert.Equal(("1840-01-01", "1950-02-28"), (editor.StartDate, editor.EndDate));
        editor.EndDate = "";
        Assert.Null(editor.Division.EndDate);
        editor.StartDate = "sometime";
        Assert.True(editor.StartIsBad);

        // A period's end is completed the same way: '1900' becomes 1900-12-31.
        var period = opened.Open("no-kommune-baerum").Periods[0];
        period.End = "1900";
        Assert.Equal("1900-12-31", Opened.In(opened.Saved(), "no-kommune-baerum").History[0].EndDate);
    }

    [AvaloniaFact]
    public void Periods_are_added_dated_and_removed_and_the_division_follows_its_history()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-kommune-baerum");

        // AddPeriod makes a row with an empty Start. The date is typed into its box through the
        // keyboard, and Tab commits it, which puts the row in date order.
        editor.AddPeriodCommand.Execute(null);
        opened.App.Settle();
        var added = editor.Periods.Single(p => p.Start == "");   // dated once the start is typed
        opened.App.Window.GetVisualDescendants().OfType<TextBox>().First(b => b.DataContext == added).Focus();
        opened.App.Window.KeyTextInput("1948");
        opened.App.Window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.None);   // reorders the rows
        opened.App.Settle();
        // Ctrl+S is pressed while the period's box has focus, and it must still save, so the file
        // then holds two history periods.
        opened.App.Window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);   // reaches the window
        Assert.Equal(2, Opened.In(PackReader.ReadFile(opened.PackPath), "no-kommune-baerum").History.Count);
        added.Name = "Bærum herred";
        added.ParentText = "no-kommune-oslo";
        // With the new period starting 1948-01-01, the earlier period now ends on the day before,
        // 1947-12-31. The division's own name and parent follow the latest period.
        Assert.Equal("1947-12-31", editor.Periods[0].Record.EndDate);
        Assert.Equal(("Bærum herred", "no-kommune-oslo"), (editor.Name, editor.ParentText));

        var baerum = Opened.In(opened.Saved(), "no-kommune-baerum");
        Assert.Equal(2, baerum.History.Count);
        Assert.Equal("1948-01-01", baerum.History[1].StartDate);

        // Removing the added period leaves one. StartHistory on Akershus, which had no history,
        // makes a single period from its start date.
        editor.Periods.Single(p => p.Name == "Bærum herred").RemoveCommand.Execute(null);
        Assert.Single(editor.Periods);

        var akershus = opened.Open("no-fylke-akershus");
        akershus.StartHistoryCommand.Execute(null);
        Assert.Equal("1838-01-01", Assert.Single(akershus.Periods).Start);
    }

    [AvaloniaFact]
    public void Events_take_their_type_date_and_the_ids_they_came_from_and_led_to()
    {
        using var log = new BindingLog();
        using var opened = new Opened();
        var editor = opened.Open("no-kommune-oslo");

        editor.AddEventCommand.Execute(null);
        opened.App.Settle();
        var row = Assert.Single(editor.Events);
        // Type merger with date '1948' is saved as 1948-01-01. From gets Aker and Bærum, shown as
        // name chips, and then Bærum's chip is removed, so only Aker's id is saved.
        row.Type = EventRow.Types.Single(t => t.Id == "merger");
        row.Date = "1948";
        row.From.AddCommand.Execute("no-kommune-aker");
        row.From.AddCommand.Execute("no-kommune-baerum");
        Assert.Equal(["Aker", "Bærum"], row.From.Chips.Select(c => c.Name));
        row.From.RemoveCommand.Execute(row.From.Chips[1]);
        row.To.AddCommand.Execute("no-kommune-oslo");
        opened.App.Settle();

        var saved = Assert.Single(Opened.In(opened.Saved(), "no-kommune-oslo").Events);
        Assert.Equal(("merger", "1948-01-01"), (saved.Type, saved.Date));
        Assert.Equal(["no-kommune-aker"], saved.FromIds);
        Assert.Equal(["no-kommune-oslo"], saved.ToIds);

        // Removing the row leaves the editor with no events, and the log must show no binding
        // errors from rows that came and went.
        row.RemoveCommand.Execute(null);
        Assert.Empty(editor.Events);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Other_names_are_added_edited_and_removed()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-kommune-oslo");

        editor.AddNameCommand.Execute(null);
        editor.Names[0].Name = "Christiania";
        // The language ' da ' is saved trimmed, as 'da'.
        editor.Names[0].Language = " da ";
        var name = Assert.Single(Opened.In(opened.Saved(), "no-kommune-oslo").AlternativeNames);
        Assert.Equal(("Christiania", "da"), (name.Name, name.Language));

        editor.Names[0].RemoveCommand.Execute(null);
        Assert.Empty(Opened.In(opened.Saved(), "no-kommune-oslo").AlternativeNames);
    }

    [AvaloniaFact]
    public void Coordinates_are_typed_cleared_or_picked_on_the_map()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-kommune-aker");

        // '59,95', written with a comma, is read as 59.95. The error clears only once the
        // longitude is valid too, and then both values are saved.
        editor.LatText = "59,95";
        Assert.NotNull(editor.CoordinateError);   // the longitude is still to come
        editor.LngText = "10.75";
        Assert.Null(editor.CoordinateError);
        Assert.Equal(new Coordinates(59.95, 10.75), Opened.In(opened.Saved(), "no-kommune-aker").Coordinates);

        // A latitude of 95 is flagged. Clearing then removes the coordinates from the division
        // altogether.
        editor.LatText = "95";
        Assert.NotNull(editor.CoordinateError);
        editor.ClearCoordinatesCommand.Execute(null);
        Assert.Null(editor.Division.Coordinates);

        var map = opened.Find<DivisionEditor>().GetVisualDescendants().OfType<MapCanvas>().Single();
        // The press goes to the map's centre. It sets coordinates only while IsPickingOnMap is
        // true, and picking then switches itself off.
        opened.Press(map, new Point(map.Bounds.Width / 2, map.Bounds.Height / 2));
        Assert.Null(editor.Division.Coordinates);   // not picking: a click is only a click
        editor.IsPickingOnMap = true;
        opened.Press(map, new Point(map.Bounds.Width / 2, map.Bounds.Height / 2));
        Assert.False(editor.IsPickingOnMap);
        Assert.NotNull(Opened.In(opened.Saved(), "no-kommune-aker").Coordinates);
    }

    [AvaloniaFact]
    public void A_boundary_stored_in_the_pack_moves_to_a_file_and_can_be_cleared()
    {
        using var opened = new Opened();
        var editor = opened.Open("no-kommune-oslo");
        Assert.True(editor.HasInlineGeometry);

        // The inline polygon is written to Folder/NO/no-kommune-oslo.geojson, beside the pack and
        // named from the id. The status changes only once the file has been read back, so Until
        // waits on it.
        editor.MoveBoundaryToFileCommand.Execute(null);
        opened.App.Until(() => editor.GeometryStatus.StartsWith("Boundary from"));
        Assert.True(File.Exists(Path.Combine(opened.Folder, "NO", "no-kommune-oslo.geojson")));
        Assert.False(editor.HasInlineGeometry);
        Assert.StartsWith("Boundary from no-kommune-oslo.geojson", editor.GeometryStatus);
        var oslo = Opened.In(opened.Saved(), "no-kommune-oslo");
        Assert.Equal(("no-kommune-oslo.geojson", false), (oslo.GeometryRef, oslo.Geometry.HasValue));

        // The ref changes twice in a row, and after the pause the status must reflect the second
        // ref, elsewhere.geojson, which does not exist.
        editor.GeometryRef = "no-kommune-oslo.geojson";   // still loading when it changes again
        editor.GeometryRef = "elsewhere.geojson";
        Thread.Sleep(200);
        opened.App.Settle();
        Assert.True(editor.GeometryFileMissing);
        // A ref of only whitespace counts as no boundary and is saved as null.
        editor.GeometryRef = " ";
        Assert.Equal("No boundary.", editor.GeometryStatus);
        Assert.Null(Opened.In(opened.Saved(), "no-kommune-oslo").GeometryRef);

        // A file chosen from elsewhere, named as the one in the pack's folder, replaces it once asked.
        var chosen = Path.Combine(Directory.CreateTempSubdirectory("stadr-elsewhere-").FullName, "no-kommune-oslo.geojson");
        File.WriteAllText(chosen, """{ "type": "Point", "coordinates": [10.75, 59.91] }""");
        // Files is set to a MainWindowTests.Picks built from the chosen path, so the choose
        // command gets that file. The message dialog confirmed next comes before the file in the
        // pack's folder is overwritten, and the contents are then compared.
        opened.Main.Files = new MainWindowTests.Picks(chosen);
        editor.ChooseBoundaryFileCommand.Execute(null);
        opened.Answer<MessageDialogViewModel>();
        opened.App.Until(() => editor.GeometryRef == "no-kommune-oslo.geojson");
        Assert.Equal(File.ReadAllText(chosen), File.ReadAllText(Path.Combine(opened.Folder, "NO", "no-kommune-oslo.geojson")));
    }

    [AvaloniaFact]
    public void A_lane_of_the_timeline_opens_its_division()
    {
        using var opened = new Opened();
        opened.Open("no-kommune-aker");
        var timeline = opened.Find<DivisionEditor>().GetVisualDescendants().OfType<TimelineCanvas>().Single();
        // Three lanes: Aker, its parent, and Oslo, from Aker's absorbed event.
        Assert.Equal(3, timeline.Model!.Lanes.Count);   // Aker, what it lay within, Oslo after it

        // The y value is 30 + 2 × 28 + 12 = 98, aimed at the third lane's label at x 20. Pressing
        // it must put Oslo in the editor.
        opened.Press(timeline, new Point(20, 30 + 2 * 28 + 12));   // the third lane's label
        Assert.Equal("no-kommune-oslo", opened.Page.Editor?.Division.Id);
    }

    [AvaloniaFact]
    public void The_tree_keeps_divisions_whose_parents_loop_listed_flat_below_it()
    {
        using var opened = new Opened("""
            { "id": "NO", "country": "Norway", "version": "1.0.0",
              "divisions": [
                { "id": "a", "name": "A", "type": "x", "parentId": "b" },
                { "id": "b", "name": "B", "type": "x", "parentId": "a" },
                { "id": "c", "name": "C", "type": "x", "parentId": "c" },
                { "id": "d", "name": "D", "type": "x", "parentId": "gone" },
                { "id": "e", "name": "E", "type": "x", "parentId": "d" } ] }
            """);

        // c names itself and d names a missing parent, so both are roots, and e sits under d. a
        // and b name each other, so neither reaches a root. Both are listed after the tree at
        // depth 0, with no children.
        Assert.Equal(["C", "D", "E", "A", "B"], opened.Names);
        Assert.Equal([0, 0, 1, 0, 0], opened.Page.Rows.Select(r => r.Depth));
        Assert.All(opened.Page.Rows.Skip(3), r => Assert.False(r.HasChildren));
    }
}
