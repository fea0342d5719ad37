using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Ralnelor.Tests.TestApp))]

namespace Ralnelor.Tests;

/// <summary>The program's own App, on Avalonia's headless platform.</summary>
public static class TestApp
{
    /// <summary>
    /// Headless, so the real App builds and lays out its windows with no display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .WithInterFont();
}
