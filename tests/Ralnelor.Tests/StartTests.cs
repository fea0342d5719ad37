/*
 * Starts the program's window on the headless platform through AppStart, once with no argument and
 * once with a pack file path. Each test checks what the window shows or which document the view
 * model holds. It then requires that the BindingLog recorded no binding error.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Ralnelor.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void The_window_opens_on_the_welcome_screen_without_a_binding_error()
    {
        using var log = new BindingLog();
        using var app = new AppStart();

        // Only text blocks that are effectively visible count, so the welcome texts must be on
        // screen and not merely present in the tree.
        var texts = app.Window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Open a pack…", texts);
        Assert.Contains("New pack…", texts);
        Assert.Null(app.ViewModel.Document);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void A_pack_named_at_the_start_is_opened()
    {
        using var log = new BindingLog();
        var folder = Directory.CreateTempSubdirectory("stadr-pack-").FullName;
        var pack = Path.Combine(folder, "NO.json");
        // The pack holds no divisions; the test only checks that the path given at start becomes
        // the open document's path.
        File.WriteAllText(pack, """{ "id": "NO", "country": "Norway", "version": "1.0.0", "divisions": [] }""");
        try
        {
            using var app = new AppStart(pack);
            Assert.Equal(pack, app.ViewModel.Document?.Path);
            log.AssertClean();
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
