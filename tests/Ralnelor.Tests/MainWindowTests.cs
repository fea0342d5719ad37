/*
 * Tests the main window's pack file handling: open, recent packs, new pack, save, save as, undo
 * and redo, unsaved-change prompts, recovery copies, reloads after outside changes and section
 * shortcuts. AppStart supplies the window, the view model, a temp folder and paths, and Picks
 * replaces the file dialogs with a fixed answer. Commands are mostly started as tasks and waited
 * on with app.Until rather than awaited, so the UI thread keeps running while a command waits for
 * a dialog. The test answers that dialog by pressing its button through Press or by calling Close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;
using Ralnelor.Core.Settings;
using Ralnelor.Services;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>Pack files from the window: open, recent, new, save, save as, undo, leaving.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Writes a minimal pack named code.json into the folder and returns its path. Calling it again
    /// overwrites the file, which the reload test relies on.
    /// </summary>
    private static string WritePack(string folder, string code, string country)
    {
        var path = Path.Combine(folder, code + ".json");
        PackWriter.WriteFile(new PlacePack { Id = code, Country = country, Version = "1.0.0" }, path);
        return path;
    }

    /// <summary>
    /// The Commit makes the change undoable and marks the document dirty. Its label shows up in the
    /// undo tooltip.
    /// </summary>
    private static void Edit(PackDocument document, string country)
    {
        document.Pack.Country = country;
        document.Commit("Renamed the country");
    }

    private static IEnumerable<T> Shown<T>(AppStart app) where T : Visual =>
        app.Window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    private static bool Shows(AppStart app, string text) =>
        Shown<TextBlock>(app).Any(t => t.Text == text);

    /// <summary>Presses the dialog's button that says this, through its command.</summary>
    private static void Press(AppStart app, string label)
    {
        app.Settle();
        var button = Shown<Button>(app).First(b => Equals(b.Content, label));
        button.Command!.Execute(button.CommandParameter);
    }

    /// <summary>
    /// Every picker returns the same path, so whichever dialog a command opens, it gets this
    /// answer.
    /// </summary>
    internal sealed class Picks(string? answer) : IFileDialogs
    {
        public Task<string?> OpenPackAsync(string? startFolder) => Task.FromResult(answer);
        public Task<string?> SavePackAsync(string suggestedName, string? startFolder) => Task.FromResult(answer);
        public Task<string?> PickFolderAsync(string title, string? startFolder) => Task.FromResult(answer);
        public Task<string?> OpenFileAsync(string title, string? startFolder, string[] patterns) => Task.FromResult(answer);
        public Task OpenWithSystemAsync(string path) => Task.CompletedTask;
    }

    [AvaloniaFact]
    public void Ctrl_O_opens_the_picked_pack_and_remembers_it_with_its_neighbours()
    {
        using var log = new BindingLog();
        using var app = new AppStart();
        var norway = WritePack(app.Folder, "NO", "Norway");
        var sweden = WritePack(app.Folder, "SE", "Sweden");
        app.ViewModel.Files = new Picks(norway);

        // Ctrl+O is sent as a physical key on a QWERTY layout. The open is asynchronous, so the
        // test waits until a document exists.
        app.Window.KeyPressQwerty(PhysicalKey.O, RawInputModifiers.Control);
        app.Until(() => app.ViewModel.Document is not null);

        Assert.Equal(norway, app.ViewModel.Document!.Path);
        Assert.Equal(norway, app.ViewModel.Recent[0].Path);
        // The other pack in the same folder is offered as a sibling, and the opened path is saved
        // in the settings file.
        Assert.Equal(sweden, Assert.Single(app.ViewModel.SiblingPacks).Path);
        Assert.Contains("NO.json", File.ReadAllText(app.Paths.SettingsFile));
        Assert.True(Shows(app, "NO.json"));

        // The pack picker's menu offers the pack beside it.
        var view = app.Window.GetVisualDescendants().OfType<MainView>().Single();
        // The flyout is opened so its menu rows are created and can be found in the visual tree.
        view.Picker.Flyout!.ShowAt(view.Picker);
        app.Settle();
        var row = view.PackMenu.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is RecentPack { Name: "SE" });
        Assert.Same(app.ViewModel.OpenRecentCommand, row.Command);
        row.Command!.Execute(row.CommandParameter);
        app.Until(() => app.ViewModel.Document?.Path == sweden);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void The_last_pack_opens_at_start_and_a_recent_pack_that_has_gone_is_dropped()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var norway = WritePack(app.Folder, "NO", "Norway");
        // LastPack is set before StartAsync, which is given null and is expected to open that
        // pack.
        vm.Settings.LastPack = norway;
        var start = vm.StartAsync(null);
        app.Until(() => start.IsCompleted);
        Assert.Equal(norway, vm.Document?.Path);

        var gone = Path.Combine(app.Folder, "gone", "DK.json");
        vm.Settings.RecentPacks.Add(gone);
        // This recent pack points to a file that does not exist.
        var open = vm.OpenRecentCommand.ExecuteAsync(new RecentPack(gone));
        app.Until(() => open.IsCompleted);

        // The missing pack is removed from the recent list with a notice, and the pack already
        // open stays open.
        Assert.DoesNotContain(gone, vm.Settings.RecentPacks);
        Assert.Contains("no longer at", vm.Notice);
        Assert.Equal(norway, vm.Document?.Path);
    }

    [AvaloniaFact]
    public void A_file_that_is_not_a_pack_gives_the_could_not_open_message()
    {
        using var log = new BindingLog();
        using var app = new AppStart();
        var bad = Path.Combine(app.Folder, "XX.json");
        File.WriteAllText(bad, "this is not json");

        // Opening waits on the error dialog, so the task completes only after OK is pressed.
        var open = app.ViewModel.OpenAsync(bad);
        app.Until(() => app.ViewModel.Dialog is not null);
        app.Settle();
        Assert.True(Shows(app, "Could not open the pack"));
        Press(app, "OK");
        app.Until(() => open.IsCompleted);

        Assert.Null(app.ViewModel.Document);
        Assert.False(app.ViewModel.HasDialog);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void A_new_pack_makes_its_file_and_opens_on_the_pack_section_or_opens_the_one_there()
    {
        using var log = new BindingLog();
        using var app = new AppStart();
        var vm = app.ViewModel;

        var create = vm.NewPackCommand.ExecuteAsync(null);
        app.Settle();
        // The autocomplete must be focused before typed text reaches it. The test then waits for a
        // single suggestion that has been arranged, so its position can be clicked.
        Shown<AutoCompleteBox>(app).Single().Focus();
        app.Window.KeyTextInput("Norw");
        ListBoxItem? choice = null;
        app.Until(() => (choice = Shown<AutoCompleteBox>(app).Single().GetVisualDescendants().OfType<Popup>()
            .Single().Child?.GetVisualDescendants().OfType<ListBoxItem>().SingleOrDefault()) is { IsArrangeValid: true });
        var list = TopLevel.GetTopLevel(choice)!;
        var at = choice!.TranslatePoint(new Point(4, 4), list)!.Value;
        list.MouseDown(at, MouseButton.Left);   // picked with the mouse, as the country is lost that way otherwise
        list.MouseUp(at, MouseButton.Left);
        // The folder is typed into its box directly.
        Shown<TextBox>(app).Single(t => t.PlaceholderText == "The folder to keep the pack in").Text = app.Folder;
        Press(app, "Create");
        app.Until(() => create.IsCompleted);

        var file = Path.Combine(app.Folder, "NO.json");
        Assert.True(File.Exists(file));
        Assert.Equal(file, vm.Document?.Path);
        Assert.True(vm.IsPackSection);
        Assert.False(vm.Document!.IsDirty);
        // A new pack is saved clean and is expected to come with division types.
        Assert.NotEmpty(PackReader.ReadFile(file).DivisionTypes!);
        log.AssertClean();

        // A pack file for SE already exists. Creating SE opens it unchanged with a notice instead
        // of overwriting it.
        var existing = WritePack(app.Folder, "SE", "Sverige as it was");
        create = vm.NewPackCommand.ExecuteAsync(null);
        var dialog = (NewPackDialogViewModel)vm.Dialog!;
        dialog.Country = dialog.Countries.First(c => c.Code == "SE");
        dialog.Close(DialogResult.Confirm);
        app.Until(() => create.IsCompleted);
        Assert.Equal(existing, vm.Document?.Path);
        Assert.Equal("Sverige as it was", vm.Document!.Pack.Country);
        Assert.Contains("already exists", vm.Notice);

        // A file that cannot be written there (a folder has its name): said, and the open pack stays.
        Directory.CreateDirectory(Path.Combine(app.Folder, "DK.json"));
        create = vm.NewPackCommand.ExecuteAsync(null);
        dialog = (NewPackDialogViewModel)vm.Dialog!;
        dialog.Country = dialog.Countries.First(c => c.Code == "DK");
        dialog.Close(DialogResult.Confirm);
        app.Until(() => vm.Dialog is MessageDialogViewModel);
        Assert.Equal("Could not create the pack", vm.Dialog!.Title);
        vm.Dialog.Close(DialogResult.Confirm);
        app.Until(() => create.IsCompleted);
        Assert.Equal(existing, vm.Document?.Path);
    }

    [AvaloniaFact]
    public void Save_writes_the_pack_and_save_as_moves_it_to_the_file_asked_for()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var norway = WritePack(app.Folder, "NO", "Norway");
        var open = vm.OpenAsync(norway);
        app.Until(() => open.IsCompleted);

        Edit(vm.Document!, "Noreg");
        var save = vm.SaveCommand.ExecuteAsync(null);
        app.Until(() => save.IsCompleted);
        Assert.Equal("Noreg", PackReader.ReadFile(norway).Country);
        Assert.False(vm.Document!.IsDirty);

        // The "copy" folder does not exist yet, so Save As must create it.
        var copy = Path.Combine(app.Folder, "copy", "NO.json");
        vm.Files = new Picks(copy);
        Edit(vm.Document, "Kongeriket Noreg");
        save = vm.SaveAsCommand.ExecuteAsync(null);
        app.Until(() => save.IsCompleted);
        Assert.Equal(copy, vm.Document.Path);
        Assert.Equal("Kongeriket Noreg", PackReader.ReadFile(copy).Country);
        // The original file keeps the earlier save, and the recent list holds the new full path.
        Assert.Equal("Noreg", PackReader.ReadFile(norway).Country);
        Assert.Equal(Path.GetFullPath(copy), vm.Recent[0].Path);
    }

    [AvaloniaFact]
    public void A_save_that_cannot_be_written_is_shown_not_thrown()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var open = vm.OpenAsync(WritePack(app.Folder, "NO", "Norway"));
        app.Until(() => open.IsCompleted);
        Edit(vm.Document!, "Noreg");

        var aFile = Path.Combine(app.Folder, "a-file");
        File.WriteAllText(aFile, "");
        // The chosen path runs through a file, so writing fails.
        vm.Files = new Picks(Path.Combine(aFile, "NO.json"));   // its folder is a file
        var save = vm.SaveAsCommand.ExecuteAsync(null);
        app.Until(() => vm.Dialog is not null);

        Assert.Equal("Could not save the pack", vm.Dialog!.Title);
        vm.Dialog.Close(DialogResult.Confirm);
        app.Until(() => save.IsCompleted);
        // The failure is shown in a dialog rather than faulting the task. The document stays dirty
        // and keeps its old path.
        Assert.False(save.IsFaulted);
        Assert.True(vm.Document!.IsDirty);
        Assert.Equal(Path.Combine(app.Folder, "NO.json"), vm.Document.Path);
    }

    [AvaloniaFact]
    public void Undo_and_redo_from_the_window_carry_the_dirty_mark_and_their_tips()
    {
        using var log = new BindingLog();
        using var app = new AppStart();
        var vm = app.ViewModel;
        var open = vm.OpenAsync(WritePack(app.Folder, "NO", "Norway"));
        app.Until(() => open.IsCompleted);

        Edit(vm.Document!, "Noreg");
        app.Settle();
        Assert.True(Shows(app, "Unsaved changes"));
        // A dirty document's title ends with a bullet.
        Assert.Equal("Noreg •", vm.Document!.Title);
        var undo = Shown<Button>(app).Single(b => ReferenceEquals(b.Command, vm.UndoCommand));
        Assert.Equal("Undo: Renamed the country (Ctrl+Z)", ToolTip.GetTip(undo));

        app.Window.FocusManager!.Focus(null!, NavigationMethod.Unspecified, KeyModifiers.None);   // nothing has it, as when an undo rebuilds the list that had it
        app.Window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        app.Settle();
        Assert.Equal("Norway", vm.Document.Pack.Country);
        // Undoing back to the saved state shows the pack as saved again.
        Assert.True(Shows(app, "All saved"));

        app.Window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        app.Settle();
        Assert.Equal("Noreg", vm.Document.Pack.Country);
        Assert.True(vm.Document.IsDirty);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Leaving_a_pack_with_changes_asks_to_save_not_save_or_stay()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var norway = WritePack(app.Folder, "NO", "Norway");
        var sweden = WritePack(app.Folder, "SE", "Sweden");
        var open = vm.OpenAsync(norway);
        app.Until(() => open.IsCompleted);

        // Opening another: Save, then the other opens.
        Edit(vm.Document!, "Noreg");
        // Opening another pack with unsaved changes asks first. Save writes the old pack, then the
        // other one opens.
        open = vm.OpenAsync(sweden);
        app.Until(() => vm.Dialog is not null);
        Assert.Equal("Save the changes?", vm.Dialog!.Title);
        Press(app, "Save");
        app.Until(() => open.IsCompleted);
        Assert.Equal("Noreg", PackReader.ReadFile(norway).Country);
        Assert.Equal(sweden, vm.Document!.Path);

        // Closing the window: Cancel keeps it open; Don't save closes it and leaves the file.
        var closed = false;
        app.Window.Closed += (_, _) => closed = true;
        Edit(vm.Document, "Sverige");
        // Closing the window asks the same question. Cancel keeps the window open, and Don't save
        // closes it without writing the file.
        app.Window.Close();
        app.Until(() => vm.Dialog is not null);
        Press(app, "Cancel");
        app.Until(() => vm.Dialog is null);
        Assert.False(closed);

        app.Window.Close();
        app.Until(() => vm.Dialog is not null);
        Press(app, "Don't save");
        app.Until(() => closed);
        Assert.Equal("Sweden", PackReader.ReadFile(sweden).Country);
    }

    [AvaloniaFact]
    public void Unsaved_changes_kept_in_a_recovery_copy_are_offered_when_the_pack_opens_again()
    {
        using var app = new AppStart();
        var norway = WritePack(app.Folder, "NO", "Norway");
        var open = app.ViewModel.OpenAsync(norway);
        app.Until(() => open.IsCompleted);
        Edit(app.ViewModel.Document!, "Noreg");
        // The recovery copy is written some time after an edit, so the test waits for the file to
        // appear.
        app.Until(() => File.Exists(app.ViewModel.Document!.RecoveryPath));

        // The program ends without saving; the next run opens the pack.
        var settings = new RalnelorSettings();
        // A second view model with new settings but the same paths stands for the next run. It
        // finds the recovery copy, and confirming restores the edit as dirty while the pack file
        // stays unchanged.
        var next = new MainViewModel(settings, new SettingsStore(app.Paths.SettingsFile), app.Paths, new AppearanceService());
        open = next.OpenAsync(norway);
        app.Until(() => next.Dialog is not null);
        Assert.Equal("Unsaved changes were found", next.Dialog!.Title);
        next.Dialog.Close(DialogResult.Confirm);
        app.Until(() => open.IsCompleted);

        Assert.Equal("Noreg", next.Document!.Pack.Country);
        Assert.True(next.Document.IsDirty);
        Assert.Equal("Norway", PackReader.ReadFile(norway).Country);
    }

    [AvaloniaFact]
    public void A_pack_changed_elsewhere_is_offered_for_reload_when_the_window_comes_back()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var norway = WritePack(app.Folder, "NO", "Norway");
        var open = vm.OpenAsync(norway);
        app.Until(() => open.IsCompleted);

        WritePack(app.Folder, "NO", "Norway, as git left it");
        // The write time is moved a minute ahead so the change is detected even if the rewrite
        // lands within the file system's timestamp resolution. ActivatedAsync is what runs when
        // the window comes back.
        File.SetLastWriteTimeUtc(norway, DateTime.UtcNow.AddMinutes(1));
        var activated = vm.ActivatedAsync();
        app.Until(() => vm.Dialog is not null);
        Assert.Equal("The pack was changed elsewhere", vm.Dialog!.Title);
        // Confirming reloads the changed file, and the document is clean afterwards.
        vm.Dialog.Close(DialogResult.Confirm);
        app.Until(() => activated.IsCompleted);

        Assert.Equal("Norway, as git left it", vm.Document!.Pack.Country);
        Assert.False(vm.Document.IsDirty);
    }

    [AvaloniaFact]
    public void Ctrl_and_a_number_switch_the_sections()
    {
        using var log = new BindingLog();
        using var app = new AppStart();
        var vm = app.ViewModel;
        var open = vm.OpenAsync(WritePack(app.Folder, "NO", "Norway"));
        app.Until(() => open.IsCompleted);
        var view = app.Window.GetVisualDescendants().OfType<MainView>().Single();

        // Ctrl+3 opens the third section, types, and the nav list selects index 2.
        app.Window.KeyPressQwerty(PhysicalKey.Digit3, RawInputModifiers.Control);
        app.Settle();
        Assert.True(vm.IsTypesSection);
        Assert.True(view.GetVisualDescendants().OfType<TypesView>().Single().IsEffectivelyVisible);
        Assert.Equal(2, Shown<ListBox>(app).First(l => l.Classes.Contains("nav")).SelectedIndex);

        // Ctrl+1 opens the divisions section.
        app.Window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        app.Settle();
        Assert.True(vm.IsDivisionsSection);
        log.AssertClean();
    }
}
