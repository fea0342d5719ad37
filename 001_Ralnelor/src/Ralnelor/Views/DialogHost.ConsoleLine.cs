using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Ralnelor.Views;

/// <summary>
/// Modal dialog overlay.
/// </summary>
public partial class DialogHost : UserControl
{
    /// <summary>The compile dialog's output lines, one console line each.</summary>
    public static IDataTemplate ConsoleLineTemplate { get; } =
        new FuncDataTemplate<string>((_, _) => BuildConsoleLine());

    /// <summary>
    /// Builds one console output line, bound to the line text held in its data context.
    /// </summary>
    private static Control BuildConsoleLine()
    {
        // Selectable so each output line can be highlighted and copied, and wrapped so long lines
        // stay inside the dialog.
        var line = new SelectableTextBlock();
        line.Classes.Add("console-line");
        // With no path, the binding takes the data context itself, which for this template is the
        // line's string.
        line.Bind(TextBlock.TextProperty, new Binding());
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }
}
