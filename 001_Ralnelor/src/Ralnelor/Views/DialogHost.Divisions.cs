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

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        dialog.Children.Add(title);

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        dialog.Children.Add(message);

        var references = new Border();
        references.Classes.Add("source-box");
        references.Bind(Visual.IsVisibleProperty, new Binding("HasReferences"));
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) =>
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
                line.Classes.Add("small");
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

        var buttons = new StackPanel();
        buttons.Classes.Add("dialog-buttons");

        var cancelButton = new Button { Content = "Cancel" };
        cancelButton.Classes.Add("outlined");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        buttons.Children.Add(cancelButton);

        var deleteButton = new Button { Content = "Delete" };
        deleteButton.Classes.Add("primary");
        deleteButton.Classes.Add("danger");
        deleteButton.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
        FocusOnShow.SetIsEnabled(deleteButton, true);
        buttons.Children.Add(deleteButton);

        dialog.Children.Add(buttons);

        return dialog;
    }
}
