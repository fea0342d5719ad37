/*
 * Builds the desktop main window and wires the settings store, tile cache, vector tile source and
 * main view model together. Program.Main fills the static properties before Avalonia starts, and
 * they are read here at window creation. After the desktop lifetime ends, Main reads
 * RestartRequested to decide whether to relaunch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Ralnelor.Core.Geo;
using Ralnelor.Core.Settings;
using Ralnelor.Services;
using Ralnelor.ViewModels;
using Ralnelor.Views;
using System.Threading;

namespace Ralnelor;

public class App : Application
{
    public static string? StartupPack { get; set; }
    public static IAppUpdater? Updater { get; set; }
    public static bool CanRestart { get; set; }
    public static bool RestartRequested { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A window is only created under the classic desktop lifetime.
            desktop.MainWindow = CreateMainWindow(RalnelorPaths.Resolve());
            // Closing the main window ends the application.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The window and everything behind it, joined as the program runs them.</summary>
    public static MainWindow CreateMainWindow(RalnelorPaths paths)
    {
        var store = new SettingsStore(paths.SettingsFile);
        var settings = store.Load();

        var tiles = new TileCache(paths.MapTilesFolder);
        // The task is discarded, so pruning runs alongside startup and its result is never awaited
        // or observed here.
        _ = tiles.PruneAsync(314_572_800L, CancellationToken.None);
        // Work is posted to the UI thread at Background priority, and the server lambda returns an
        // empty string whenever online maps are off.
        var vectors = new VectorTiles(
            action => Avalonia.Threading.Dispatcher.UIThread.Post(action,
                Avalonia.Threading.DispatcherPriority.Background),
            () => settings.OnlineMaps ? settings.MapTileServer : "",
            tiles,
            null);

        var viewModel = new MainViewModel(settings, store, paths, new AppearanceService(), vectors, Updater);
        var window = new MainWindow(viewModel);
        // StartAsync waits until the window has opened and gets the command-line pack path, which
        // may be null.
        window.Opened += async (_, _) => await viewModel.StartAsync(StartupPack);
        return window;
    }
}
