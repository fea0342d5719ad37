using Avalonia.Headless;
using Avalonia.Threading;
using Ralnelor.Core.Settings;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>Starts the main window as the program does, over settings in a folder of its own.</summary>
public sealed class AppStart : IDisposable
{
    public AppStart(string? pack = null)
    {
        Folder = Directory.CreateTempSubdirectory("stadr-test-").FullName;
        // Settings and cache sit under the temporary folder, away from the user's own.
        Paths = new RalnelorPaths(Path.Combine(Folder, "config"), Path.Combine(Folder, "cache"));
        // The map's tile server on this machine, where nothing answers.
        Directory.CreateDirectory(Paths.Root);
        File.WriteAllText(Paths.SettingsFile, """{ "mapTileServer": "http://127.0.0.1:9/tiles/{z}/{x}/{y}.mvt" }""");
        // The pack to open is static on App. It is set before the window is made and reset in
        // Dispose, since otherwise it would reach the next test.
        App.StartupPack = pack;
        Window = App.CreateMainWindow(Paths);
        Window.Show();
        Settle();
    }

    public string Folder { get; }
    public RalnelorPaths Paths { get; }
    public MainWindow Window { get; }
    public ViewModels.MainViewModel ViewModel => (ViewModels.MainViewModel)Window.DataContext!;

    /// <summary>Lets the window run what it has queued, and lays it out.</summary>
    public void Settle()
    {
        // Several rounds, since running the queued jobs and a render tick can queue more.
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    /// <summary>Lets the window run until the condition holds, for what runs off its thread (or fails after a while).</summary>
    public void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < end)
        {
            Settle();
            // A 5 ms pause makes MainLoop return so the condition is checked again.
            using var pause = new CancellationTokenSource(5);
            Dispatcher.UIThread.MainLoop(pause.Token);   // its timers run as well
        }
        // Checked once more so that a timeout fails here instead of passing silently.
        Assert.True(condition());
    }

    public void Dispose()
    {
        Window.Close();
        App.StartupPack = null;
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
