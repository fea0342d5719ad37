/*
 * Hosts the main view model and gives it file and folder dialogs through IFileDialogs, along with
 * callbacks for browsing a folder, opening web links and restarting. The constructor restores the
 * saved size and position, and a confirmed close stores them back into the settings. Closing is
 * intercepted: the first OnClosing cancels and asks the view model to confirm leaving. Only after
 * confirmation does it shut the view model down, set a flag and call Close again, and that second
 * close passes straight through.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Ralnelor.Core.Settings;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class MainWindow : Window, IFileDialogs
{
    /// <summary>
    /// The open-pack and save-pack dialogs share this filter, which matches *.json files.
    /// </summary>
    private static readonly FilePickerFileType PackFiles = new("Place packs")
    {
        Patterns = new[] { "*.json" },
    };

    private readonly MainViewModel _viewModel;
    /// <summary>
    /// CloseConfirmedAsync sets this just before its own Close call, so the re-entrant OnClosing
    /// lets that close through instead of asking again.
    /// </summary>
    private bool _closingConfirmed;
    // Whether this window draws its own title bar (title + caption buttons),
    // which extends the client area into the window chrome.
    private readonly bool _ownTitleBar = true;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        viewModel.Files = this;
        viewModel.SettingsPage.BrowseFolder = () =>
            PickFolderAsync("Ættir's source folder (with tools/placepack.cs)",
                            viewModel.Settings.SolnolioFolder);
        if (_ownTitleBar)
        {
            // The client area reaches into the window chrome, with a 48-pixel title bar height
            // hint.
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 48;
            // Keep the content clear of the caption buttons at the right edge.
            View.SetTitleBarInsets(0, 135);
        }
        RestorePlacement(viewModel.Settings.Window);
        // Adding the view's bindings to the window keeps the shortcuts working when the focused
        // control has been rebuilt away.
        KeyBindings.AddRange(View.KeyBindings);   // the shortcuts also when what had the focus is gone (an undo rebuilds the list)
        // This runs every time the window is activated, not just the first time.
        Activated += async (_, _) => await viewModel.ActivatedAsync();

        if (viewModel.Updates is { } updates)
        {
            updates.OpenLink = OpenWebLinkAsync;
            // Restart is only assigned when the app can restart; otherwise the updates object
            // keeps whatever it already had.
            if (App.CanRestart)
                updates.Restart = RestartAsync;
        }
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closingConfirmed)
            return; // the deliberate close, after a confirmed discard
        // Cancel has to be set before the first await, because the close decision is read as soon
        // as this handler yields.
        e.Cancel = true;
        await CloseConfirmedAsync();
    }

    private async Task<bool> CloseConfirmedAsync()
    {
        // If leaving is declined, the window stays open and the placement, shutdown and flag are
        // all left untouched.
        if (!await _viewModel.ConfirmLeaveAsync())
            return false;
        RememberPlacement();
        _viewModel.Shutdown();
        // The flag must be set before Close, or the nested OnClosing would cancel and ask again.
        _closingConfirmed = true;
        Close();
        return true;
    }

    private async Task<bool> RestartAsync()
    {
        // The flag is cleared again if the close is declined, so an
        // ordinary close never comes back up.
        App.RestartRequested = true;
        if (await CloseConfirmedAsync())
            return true;
        App.RestartRequested = false;
        return false;
    }

    private async Task OpenWebLinkAsync(string url)
    {
        // Only absolute http or https URLs are launched; relative, malformed or other-scheme links
        // are silently ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https")
            await Launcher.LaunchUriAsync(uri);
    }

    private void RestorePlacement(WindowSettings? saved)
    {
        // Example: a saved 1024×200 fails the height check, so the window opens at 1380×880,
        // centered.
        if (saved == null || saved.Width < 400 || saved.Height < 300)
        {
            Width = 1380;
            Height = 880;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        Width = saved.Width;
        Height = saved.Height;
        // Only restore a position that lands on a screen that still exists;
        // otherwise the window comes up off-screen after a monitor change.
        var onScreen = Screens.All.Any(s => s.WorkingArea.Contains(
            new PixelPoint(saved.X + 40, saved.Y + 20)));
        if (onScreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(saved.X, saved.Y);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Maximizing comes after the normal size is set, so un-maximizing returns to the saved
        // size.
        if (saved.Maximized)
            WindowState = WindowState.Maximized;
    }

    private void RememberPlacement()
    {
        // When no window settings exist yet, a new object is created and assigned back below.
        var ws = _viewModel.Settings.Window ?? new WindowSettings();
        // Bounds are captured only in the normal state, so a maximized or minimized window keeps
        // its previous normal bounds.
        if (WindowState == WindowState.Normal)
        {
            ws.X = Position.X;
            ws.Y = Position.Y;
            ws.Width = Width;
            ws.Height = Height;
        }
        ws.Maximized = WindowState == WindowState.Maximized;
        _viewModel.Settings.Window = ws;
    }

    // ---- IFileDialogs ---------------------------------------------------

    public async Task<string?> OpenPackAsync(string? startFolder)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a place pack",
            AllowMultiple = false,
            FileTypeFilter = new[] { PackFiles, FilePickerFileTypes.All },
            SuggestedStartLocation = await Folder(startFolder),
        });
        // A cancelled picker yields an empty list, so the result is null. TryGetLocalPath can also
        // give null for a non-local item.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SavePackAsync(string suggestedName, string? startFolder)
    {
        var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the place pack",
            SuggestedFileName = suggestedName,
            DefaultExtension = "json",
            FileTypeChoices = new[] { PackFiles },
            SuggestedStartLocation = await Folder(startFolder),
            ShowOverwritePrompt = true,
        });
        // The save picker returns null when cancelled, hence the null-conditional call.
        return picked?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string title, string? startFolder)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await Folder(startFolder),
        });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public async Task<string?> OpenFileAsync(string title, string? startFolder, string[] patterns)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(title) { Patterns = patterns },
                FilePickerFileTypes.All,
            },
            SuggestedStartLocation = await Folder(startFolder),
        });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public async Task OpenWithSystemAsync(string path)
    {
        var file = await StorageProvider.TryGetFileFromPathAsync(path);
        // A path that cannot be resolved to a file does nothing.
        if (file != null)
            await Launcher.LaunchFileAsync(file);
    }

    /// <summary>
    /// A blank or nonexistent folder gives null, so the picker falls back to its own default start
    /// location.
    /// </summary>
    private async Task<IStorageFolder?> Folder(string? path)
        => string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path)
            ? null
            : await StorageProvider.TryGetFolderFromPathAsync(path);
}
