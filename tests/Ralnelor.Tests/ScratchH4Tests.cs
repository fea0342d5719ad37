using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using Ralnelor.ViewModels;

namespace Ralnelor.Tests;

public class ScratchH4Tests
{
    static void W(string s) => File.AppendAllText("/tmp/scratch/out.txt", "\n" + s);

    [AvaloniaFact]
    public async Task Typed_country()
    {
        using var app = new AppStart();
        var vm = app.ViewModel;
        var create = vm.NewPackCommand.ExecuteAsync(null);
        app.Settle();
        var dialog = (NewPackDialogViewModel)vm.Dialog!;
        dialog.Folder = app.Folder;
        dialog.PropertyChanged += (_, e) => { if (e.PropertyName == "Country") W($"Country -> {dialog.Country}\n{Environment.StackTrace}"); };
        var box = app.Window.GetVisualDescendants().OfType<AutoCompleteBox>().Single();
        box.Focus();
        app.Window.KeyTextInput("Finl");
        for (int i = 0; i < 20; i++) { app.Settle(); await Task.Delay(20); }
        var item = box.GetLogicalDescendants().OfType<ListBoxItem>().FirstOrDefault()
                   ?? box.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault();
        W($"dropdown {box.IsDropDownOpen} item {item}");
        var popup = box.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().FirstOrDefault();
        var child = popup?.Child;
        var lbi = child?.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault();
        W($"popup {popup} child {child} lbi {lbi}");
        var top = TopLevel.GetTopLevel(lbi!)!;
        var p = lbi!.TranslatePoint(new Point(5, 5), top)!.Value;
        top.MouseDown(p, MouseButton.Left);
        top.MouseUp(p, MouseButton.Left);
        for (int i = 0; i < 10; i++) { app.Settle(); await Task.Delay(20); }
        W($"after click: Country={dialog.Country} text={box.Text} open={box.IsDropDownOpen}");
        var button = app.Window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Create"));
        var bp = button.TranslatePoint(new Point(5, 5), app.Window)!.Value;
        app.Window.MouseDown(bp, MouseButton.Left);
        app.Window.MouseUp(bp, MouseButton.Left);
        for (int i = 0; i < 20; i++) { app.Settle(); await Task.Delay(20); }
        W($"done {create.IsCompleted} Country={dialog.Country} doc={vm.Document?.Path}");
    }
}
