using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Ralnelor.Controls;

namespace Ralnelor.Views;

public partial class DialogHost : UserControl
{
    // Deleting a division: what refers to it, and whether those references go with it.
    private Control BuildDeleteDivisionDialog()
    {
        var dialog = new StackPanel();
        dialog.Classes.Add("dialog");

        dialog.Children.Add(DialogTitle());

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        dialog.Children.Add(message);

        var references = new Border();
        references.Classes.Add("source-box");
        // The list and the checkbox below both follow HasReferences. With nothing referring to the
        // division, neither is shown, so their visibility bindings should stay in step.
        references.Bind(Visual.IsVisibleProperty, new Binding("HasReferences"));
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) =>
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
                line.Classes.Add("small");
                // Each item is a plain string, so the binding has no path and shows the item
                // itself.
                line.Bind(TextBlock.TextProperty, new Binding());
                return line;
            }),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("References"));
        references.Child = lines;
        dialog.Children.Add(references);

        var removeReferences = new CheckBox { Content = "Remove these references too" };
        removeReferences.Bind(ToggleButton.IsCheckedProperty, new Binding("RemoveReferences"));
        removeReferences.Bind(Visual.IsVisibleProperty, new Binding("HasReferences"));
        dialog.Children.Add(removeReferences);

        var deleteButton = new Button { Content = "Delete" };
        deleteButton.Classes.Add("danger");
        FocusOnShow.SetIsEnabled(deleteButton, true);
        dialog.Children.Add(DialogButtons(deleteButton));

        return dialog;
    }
}
