/*
 * Entry point: it picks a startup pack from the arguments and creates an updater when the build
 * has a channel. It then runs the Avalonia desktop lifetime, which blocks until shutdown.
 * Afterwards it relaunches the same executable with the same arguments if a restart was requested.
 */
using Avalonia;
using Avalonia.Logging;
using Ralnelor.Core.Updates;
using Ralnelor.Updates;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ralnelor;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Uses the first argument that ends in ".json" (in any case) and names an existing file,
        // or null if none does.
        App.StartupPack = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        if (AppBuild.Channel is { } channel) App.Updater = DesktopAppUpdater.ForThisCopy(channel);
        // A restart needs the executable path to relaunch.
        App.CanRestart = Environment.ProcessPath is not null;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        // An update left this build running: spawn the replacement only now.
        if (App.RestartRequested && Environment.ProcessPath is { } exe)
        {
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            // ArgumentList passes each original argument through as a single argument, with no
            // manual quoting.
            foreach (var arg in args) start.ArgumentList.Add(arg);
            Process.Start(start);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .With(new X11PlatformOptions { OverlayPopups = true })
            .With(new AvaloniaNativePlatformOptions { OverlayPopups = true })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }
}
