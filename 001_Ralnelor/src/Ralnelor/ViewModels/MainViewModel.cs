/*
 * Drives the main window: it opens, creates, saves and reloads a place pack file, and builds the
 * section page view models around the one PackDocument on screen. Every question to the user goes
 * through ShowDialogAsync, which shows one dialog at a time and queues the rest in order. Before a
 * pack is replaced, ConfirmLeaveAsync asks about unsaved changes. Opening reads the file on a
 * worker task, then Use swaps in the document and fresh pages, and OfferRecoveryAsync checks for a
 * recovery copy. Each opened or saved path passes through Remember, which updates and persists the
 * recent-pack settings and rebuilds Recent and SiblingPacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;
using Ralnelor.Core.Online;
using Ralnelor.Core.Settings;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>
/// The single window: the pack on screen, the toolbar, the sections, and one
/// question put to the user at a time (in <see cref="Dialog"/>, put there by
/// <see cref="ShowDialogAsync"/>).
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IEditorHost, IDocumentHost
{
    /// <summary>
    /// Used only by SaveSettings, which writes the whole Settings object each time a setting or the
    /// recent list changes.
    /// </summary>
    private readonly SettingsStore _store;
    /// <summary>
    /// Dialogs waiting behind the one on screen, oldest first; ShowDialogAsync dequeues the next
    /// each time the current one is answered.
    /// </summary>
    private readonly Queue<DialogViewModel> _waiting = new();
    /// <summary>
    /// Clears Notice seven seconds after the latest Notify, because each Notify restarts it.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer;
    /// <summary>
    /// True while ActivatedAsync waits on its "changed elsewhere" question, so another activation
    /// in that time returns at once instead of asking twice.
    /// </summary>
    private bool _checkingFile;

    /// <summary>Lookups against the online services.</summary>
    public OnlineLookups Lookups { get; }

    /// <summary>The recent packs, openable from the toolbar.</summary>
    public System.Collections.ObjectModel.ObservableCollection<RecentPack> Recent { get; } = new();

    /// <summary>
    /// Other two-character-named .json files beside the open pack, filled by RefreshRecent.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<RecentPack> SiblingPacks { get; private set; } = Array.Empty<RecentPack>();

    public MainViewModel(
        RalnelorSettings settings, SettingsStore store, RalnelorPaths paths,
        AppearanceService appearance, VectorTiles? tiles = null, IAppUpdater? updater = null)
    {
        Settings = settings;
        Lookups = new(server: settings.LookupServer);
        Tiles = tiles;
        _store = store;
        Paths = paths;

        SettingsPage = new SettingsViewModel(settings, appearance, SaveSettings);
        // These handlers read Document when the event fires, so they refresh whatever pack is open
        // then and do nothing when none is.
        SettingsPage.SolnolioFolderChanged += () => Document?.Refresh();
        SettingsPage.ChecksChanged += () => Document?.Refresh();
        SettingsPage.OnlineMapsChanged += () => Tiles?.Refresh();
        // Puts the stored settings into effect once at construction.
        SettingsPage.Apply();
        // Created only when an updater is given; it gets ShowDialogAsync so its questions join the
        // same dialog queue.
        Updates = updater is null ? null : new AppUpdatesViewModel(updater, settings, SaveSettings, ShowDialogAsync);
        SettingsPage.Updates = Updates;

        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // The tick stops the timer first, so the notice is cleared once and not again on later
        // ticks.
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); Notice = null; };

        RefreshRecent();
    }

    public RalnelorSettings Settings { get; }
    public RalnelorPaths Paths { get; }
    public SettingsViewModel SettingsPage { get; }

    /// <summary>Dialogs; wired by the view over the top-level window.</summary>
    public IFileDialogs? Files { get; set; }

    /// <summary>The online map's vector tiles; null when none were given.</summary>
    public VectorTiles? Tiles { get; }

    /// <summary>Update checking for the published app downloads; null outside those downloads.</summary>
    public AppUpdatesViewModel? Updates { get; }

    /// <summary>
    /// Set only by Use. HasPack and NoDocument are raised with it, but AppTitle is raised by Use
    /// and OnDocumentChanged instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPack), nameof(NoDocument))]
    public partial PackDocument? Document { get; private set; }

    [ObservableProperty]
    public partial DivisionsViewModel? Divisions { get; private set; }

    [ObservableProperty]
    public partial PackPageViewModel? PackPage { get; private set; }

    [ObservableProperty]
    public partial TypesPageViewModel? TypesPage { get; private set; }

    [ObservableProperty]
    public partial IssuesPageViewModel? IssuesPage { get; private set; }

    public bool HasPack => Document is not null;
    public bool NoDocument => Document is null;

    /// <summary>
    /// 0 is Divisions, 1 Pack, 2 Types and 3 Issues, as the four Is…Section properties read it; a
    /// change raises all four.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDivisionsSection), nameof(IsPackSection),
        nameof(IsTypesSection), nameof(IsIssuesSection))]
    private int _sectionIndex;

    public bool IsDivisionsSection => SectionIndex == 0;
    public bool IsPackSection => SectionIndex == 1;
    public bool IsTypesSection => SectionIndex == 2;
    public bool IsIssuesSection => SectionIndex == 3;

    [ObservableProperty]
    private bool _isSettingsOpen;

    /// <summary>
    /// Each rule is refreshed whenever the settings panel opens or closes.
    /// </summary>
    partial void OnIsSettingsOpenChanged(bool value)
    {
        foreach (var rule in SettingsPage.Rules)
            rule.Refresh();
    }

    [ObservableProperty]
    public partial string? Notice { get; private set; }

    public bool HasRecent => Recent.Count > 0;

    /// <summary>
    /// For a document titled "NO" this gives "NO – Staðr".
    /// </summary>
    public string AppTitle => Document is null ? "Staðr" : Document.Title + " – Staðr";

    // ---------------------------------------------------------------------
    // Dialog queue (shown, in order, in the window)

    [ObservableProperty]
    public partial DialogViewModel? Dialog { get; private set; }

    /// <summary>
    /// HasDialog is computed from Dialog, so it has to be raised by hand here.
    /// </summary>
    partial void OnDialogChanged(DialogViewModel? value) => OnPropertyChanged(nameof(HasDialog));

    public bool HasDialog => Dialog is not null;

    /// <summary>Puts the dialog on screen and waits for it to be answered.</summary>
    public async Task<DialogResult> ShowDialogAsync(DialogViewModel dialog)
    {
        // With nothing on screen the dialog shows straight away; otherwise it waits in the queue.
        if (Dialog is null)
            Dialog = dialog;
        else
            _waiting.Enqueue(dialog);

        // Done completes when this dialog is answered; the next queued dialog then takes the
        // screen, or none is shown if the queue is empty.
        var result = await dialog.Done;
        Dialog = _waiting.Count > 0 ? _waiting.Dequeue() : null;
        return result;
    }

    // ---------------------------------------------------------------------
    // Startup

    /// <summary>Opens the last pack (or the one the file manager asked for).</summary>
    public async Task StartAsync(string? startupPack)
    {
        // The path passed in wins; otherwise the last pack is used only if its file still exists,
        // so a moved pack opens nothing.
        var path = startupPack
            ?? (Settings.LastPack is { } last && File.Exists(last) ? last : null);
        if (path is not null)
            await OpenAsync(path);

        // Runs only after opening, including any question it asked, has finished.
        if (Updates is not null)
            await Updates.CheckAtStartAsync();
    }

    // ---------------------------------------------------------------------
    // Files

    [RelayCommand]
    private async Task OpenPackAsync()
    {
        // Files is wired by the view; without it there is no picker to show.
        if (Files is null) return;

        // The picker starts in the open pack's folder, else in the most recent pack's folder, else
        // with no folder.
        var initial = Document?.Path is { } open ? Path.GetDirectoryName(open)
            : Recent.FirstOrDefault()?.Folder;

        var path = await Files.OpenPackAsync(initial);
        if (path is not null)
            await OpenAsync(path);
    }

    [RelayCommand]
    private async Task OpenRecentAsync(RecentPack pack)
    {
        // A missing file is dropped from the stored recent list and the list rebuilt, with a
        // notice in place of an error.
        if (!File.Exists(pack.Path))
        {
            Settings.RecentPacks.Remove(pack.Path);
            RefreshRecent();
            Notify($"{pack.Name} is no longer at {pack.Folder}.");
            return;
        }
        await OpenAsync(pack.Path);
    }

    /// <summary>Opens a pack file, asking about unsaved changes and putting the document up.</summary>
    public async Task OpenAsync(string path)
    {
        // Compares full paths, so a relative and an absolute spelling of the open file do nothing;
        // the comparison is case-sensitive.
        if (Document?.Path is { } current
            && Path.GetFullPath(current) == Path.GetFullPath(path))
            return;

        // Asks before reading, so cancelling leaves the current pack as it is.
        if (!await ConfirmLeaveAsync())
            return;

        PlacePack pack;
        try
        {
            // Read on the thread pool. Only I/O, access and format errors become a message; other
            // exceptions propagate.
            pack = await Task.Run(() => PackReader.ReadFile(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PackFormatException)
        {
            // CancelText null gives a message with no cancel button text.
            await ShowDialogAsync(new MessageDialogViewModel
            {
                Title = "Could not open the pack",
                Message = $"{Path.GetFileName(path)}: {ex.Message}",
                CancelText = null,
            });
            return;
        }

        var document = new PackDocument(pack, path, this);
        Use(document);
        // Runs after Use, so any recovered changes replace the pack of the document now on screen.
        await OfferRecoveryAsync(document);
    }

    [RelayCommand]
    private async Task NewPackAsync()
    {
        if (!await ConfirmLeaveAsync())
            return;

        var initial = Document?.Path is { } open ? Path.GetDirectoryName(open)
            : Recent.FirstOrDefault()?.Folder;

        var dialog = new NewPackDialogViewModel(initial) { Title = "New place pack" };
        // Without Files the browse call completes with null.
        dialog.BrowseFolder = () => Files?.PickFolderAsync("Where to keep the pack", dialog.Folder)
            ?? Task.FromResult<string?>(null);

        // Anything other than Confirm, or no country chosen, ends here with nothing created.
        if (await ShowDialogAsync(dialog) != DialogResult.Confirm || dialog.Country is not { } country)
            return;

        // An existing file is opened, not overwritten; the notice names it from the country code,
        // e.g. "NO.json already exists there".
        if (File.Exists(dialog.FileText))
        {
            await OpenAsync(dialog.FileText);
            Notify($"{country.Code}.json already exists there, so it was opened.");
            return;
        }

        // A bare pack; division types are copied from the catalog for the country code only when
        // CopyTypes was checked, otherwise left null.
        var skeleton = new PlacePack
        {
            Id = country.Code,
            Country = country.Name,
            Version = "0.1.0",
            SchemaVersion = "3.0",
            DivisionTypes = dialog.CopyTypes ? Ralnelor.Core.Catalog.CountryTypes.For(country.Code) : null,
        };
        var document = new PackDocument(skeleton, dialog.FileText, this, isNew: true);

        // The file is written before the document is shown; if writing fails, the previous pack
        // stays on screen.
        if (!await SavedAsync(document, dialog.FileText, "Could not create the pack"))
            return;
        Use(document);
        // Set after Use, overriding whatever section Use picked.
        SectionIndex = 1;   // the country, for a pack with nothing in it yet
        Notify($"Created {Path.GetFileName(dialog.FileText)}.");
    }

    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync(saveAs: false);

    [RelayCommand]
    private Task SaveAsAsync() => SaveCoreAsync(saveAs: true);

    /// <summary>Saves the pack, to a file asked for when saving as (or when it has none yet).
    /// True when it was saved; a file that cannot be written is said, not thrown.</summary>
    private async Task<bool> SaveCoreAsync(bool saveAs)
    {
        // With no document there is nothing to save, so false.
        if (Document is not { } document)
            return false;

        var path = document.Path;
        // Save as, or a pack never saved, asks for a path; the suggested name is the pack id plus
        // .json, e.g. "NO.json", in the current file's folder when there is one.
        if (saveAs || path is null)
        {
            path = Files is null ? null
                : await Files.SavePackAsync(document.Pack.Id + ".json", path is null ? null : Path.GetDirectoryName(path));
            // No Files or a cancelled picker means nothing was saved.
            if (path is null)
                return false;
        }

        if (!await SavedAsync(document, path, "Could not save the pack"))
            return false;

        // Moves the path to the top of the recent list and makes it the last pack.
        Remember(path);
        Notify($"Saved {Path.GetFileName(path)}.");
        return true;
    }

    /// <summary>Writes the pack to the path; a file that cannot be written is said under the title given.</summary>
    private async Task<bool> SavedAsync(PackDocument document, string path, string failure)
    {
        // Only I/O and access errors are caught and shown under the given title; any other
        // exception reaches the caller.
        try
        {
            document.Save(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowDialogAsync(new MessageDialogViewModel
            {
                Title = failure,
                Message = $"{Path.GetFileName(path)}: {ex.Message}",
                CancelText = null,
            });
            return false;
        }
    }

    [RelayCommand]
    private void Undo() => Document?.Undo();

    [RelayCommand]
    private void Redo() => Document?.Redo();

    [RelayCommand]
    private void SelectSection(string index)
    {
        // The command parameter is the section number as text, e.g. "2" opens Types.
        SectionIndex = int.Parse(index, System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void ToggleSettings() => IsSettingsOpen = !IsSettingsOpen;

    [RelayCommand]
    private void CloseSettings()
    {
        // The panel stays open while a dialog is showing.
        if (Dialog is null)
            IsSettingsOpen = false;
    }

    // ---------------------------------------------------------------------
    // Leaving the pack, closing

    /// <summary>True when it is safe to leave the current pack (saving or discarding, as decided).</summary>
    public async Task<bool> ConfirmLeaveAsync()
    {
        var document = Document;
        if (document is null)
            return true;

        // Flush is called before IsDirty is read, so the dirty check runs on the flushed state.
        document.Flush();
        if (!document.IsDirty)
            return true;

        var answer = await ShowDialogAsync(new MessageDialogViewModel
        {
            Title = "Save the changes?",
            Message = document.Title.TrimEnd(' ', '•') + " has changes that are not saved.",
            ConfirmText = "Save",
            OtherText = "Don't save",
            CancelText = "Cancel",
        });

        // Save allows leaving only if the save succeeds, so a cancelled picker or write error
        // keeps the pack; Don't save discards and allows it; Cancel or anything else refuses.
        switch (answer)
        {
            case DialogResult.Confirm:
                return await SaveCoreAsync(saveAs: false);
            case DialogResult.Other:
                document.Discard();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Remembers the open pack for the next launch; called when the window closes.</summary>
    public void Shutdown()
    {
        // An unsaved new pack has no path, which clears LastPack.
        Settings.LastPack = Document?.Path;
        SaveSettings();
        // Lookups is disposed only after settings have been written.
        Lookups.Dispose();
    }

    /// <summary>
    /// On activation (the window coming back to the front), checks the open file against what
    /// Staðr last knew of it and asks about changes made elsewhere: reload, or keep this version.
    /// </summary>
    public async Task ActivatedAsync()
    {
        // Appearance is re-applied on each activation when FollowSolnolio is set.
        if (Settings.Appearance.FollowSolnolio)
            SettingsPage.Apply();

        // One check at a time; a pack with no path has no file to compare.
        if (_checkingFile || Document is not { Path: { } path } document)
            return;

        // Asks only when the file exists and its write time is later than both FileTime and
        // KnownFileTime.
        if (!File.Exists(path)
            || File.GetLastWriteTimeUtc(path) <= document.FileTime
            || File.GetLastWriteTimeUtc(path) <= document.KnownFileTime)
            return;

        _checkingFile = true;
        try
        {
            var load = await ShowDialogAsync(new MessageDialogViewModel
            {
                Title = "The pack was changed elsewhere",
                Message = document.IsDirty
                    ? $"{Path.GetFileName(path)} was changed by another program. Load that version? Your unsaved changes here would be replaced (Undo brings them back)."
                    : $"{Path.GetFileName(path)} was changed by another program (a script, or git). Load the new version?",
                ConfirmText = "Load it",
                CancelText = "Keep this one",
            });

            if (load == DialogResult.Confirm)
            {
                var pack = await Task.Run(() => PackReader.ReadFile(path));
                // The reload goes through ReplaceWith with its own label, the step the message
                // points Undo at; the loaded pack is then saved back to the same path.
                document.ReplaceWith(pack, "Loaded the pack again from its file");
                document.Save(path);
            }
            else
            {
                // Keeping this version calls KnowFileChanged and leaves the file untouched.
                document.KnowFileChanged();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PackFormatException)
        {
            // Read and save failures here become a notice rather than a dialog.
            Notify("Could not read the changed file: " + ex.Message);
        }
        finally
        {
            // Cleared in finally, so a failure never blocks later checks.
            _checkingFile = false;
        }
    }

    // ---------------------------------------------------------------------
    // Used by the pages

    /// <summary>Shows the division with this id in the Divisions section.</summary>
    public void OpenDivision(string id)
    {
        // Switches to Divisions first; with no Divisions page only the section changes.
        SectionIndex = 0;
        Divisions?.Select(id);
    }

    /// <summary>
    /// Each call replaces the current notice and gives it the full seven seconds.
    /// </summary>
    public void Notify(string message)
    {
        Notice = message;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    // ---------------------------------------------------------------------

    private void Use(PackDocument document)
    {
        // The old pages are detached and the old handler removed before the swap, so the old
        // document no longer updates this window.
        Divisions?.Detach();
        PackPage?.Detach();
        TypesPage?.Detach();
        IssuesPage?.Detach();
        if (Document is not null)
            Document.PropertyChanged -= OnDocumentChanged;

        Document = document;
        document.PropertyChanged += OnDocumentChanged;

        Divisions = new DivisionsViewModel(document, this);
        PackPage = new PackPageViewModel(document, this);
        TypesPage = new TypesPageViewModel(document, this);
        // The Issues page gets a delegate that saves in place, the same as the Save command.
        IssuesPage = new IssuesPageViewModel(document, this, () => SaveCoreAsync(saveAs: false));

        // An empty pack opens on the Pack section (1), any other on Divisions (0).
        SectionIndex = document.Pack.Divisions.Count == 0 ? 1 : 0;

        if (document.Path is not null)
            Remember(document.Path);
        // Raised by hand, since AppTitle is not raised with Document.
        OnPropertyChanged(nameof(AppTitle));
    }

    private void OnDocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new title or dirty state changes the window title.
        if (e.PropertyName is nameof(PackDocument.Title) or nameof(PackDocument.IsDirty))
            OnPropertyChanged(nameof(AppTitle));
    }

    /// <summary>Offers to bring back changes saved to the recovery copy on a previous run.</summary>
    private async Task OfferRecoveryAsync(PackDocument document)
    {
        var recovery = document.RecoveryPath;
        // No recovery path, or no file at it, means nothing to offer.
        if (recovery is null || !File.Exists(recovery))
            return;

        try
        {
            var copy = PackReader.ReadFile(recovery);
            // Compared as serialized JSON; identical content is deleted without asking.
            if (PackWriter.ToJson(copy) == PackWriter.ToJson(document.Pack))
            {
                File.Delete(recovery);   // saved since, or nothing was unsaved after all
                return;
            }

            // The recovery file's local write time is shown in the short "g" date and time format.
            var bringBack = await ShowDialogAsync(new MessageDialogViewModel
            {
                Title = "Unsaved changes were found",
                Message = $"Staðr kept a copy of changes to {document.FileName} that were never saved "
                    + $"(from {File.GetLastWriteTime(recovery):g}). Bring them back?",
                ConfirmText = "Bring them back",
                CancelText = "Throw them away",
            });

            if (bringBack == DialogResult.Confirm)
            {
                // The recovery file is kept after bringing it back; the notice says the changes
                // still need saving.
                document.ReplaceWith(copy, "Brought back unsaved changes");
                Notify("The unsaved changes are back. Save to keep them.");
            }
            else
            {
                // Throwing them away deletes the recovery file.
                File.Delete(recovery);
            }
        }
        catch (Exception ex) when (ex is IOException or PackFormatException or UnauthorizedAccessException)
        {
            // Read or delete failures leave the pack as opened and only post a notice.
            Notify($"A recovery copy could not be read: {ex.Message}");
        }
    }

    private void Remember(string path)
    {
        // Stores full paths; an existing entry is removed case-insensitively and the path put
        // first, capped at ten, so an eleventh path drops the oldest.
        var full = Path.GetFullPath(path);
        Settings.RecentPacks.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        Settings.RecentPacks.Insert(0, full);
        if (Settings.RecentPacks.Count > 10)
            Settings.RecentPacks.RemoveRange(10, Settings.RecentPacks.Count - 10);
        // Also becomes the last pack and is persisted straight away.
        Settings.LastPack = full;
        SaveSettings();
        RefreshRecent();
    }

    private void RefreshRecent()
    {
        // Recent is rebuilt from the stored list each time.
        Recent.Clear();
        foreach (var path in Settings.RecentPacks)
            Recent.Add(new RecentPack(path));

        var open = Document?.Path;
        // "??.json" matches names of exactly two characters before .json, such as "NO.json"; the
        // open file is excluded, the rest sorted case-insensitively, and the list is empty when no
        // pack is open or its folder is gone.
        SiblingPacks = open is not null && Path.GetDirectoryName(open) is { } folder
                       && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "??.json")
                .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(open),
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new RecentPack(f))
                .ToList()
            : new List<RecentPack>();

        // Both are computed, so they are raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(HasSiblings));
    }

    public bool HasSiblings => SiblingPacks.Count > 0;

    private void SaveSettings() => _store.Save(Settings);
}
