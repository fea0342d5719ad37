/*
 * Builds the clickable rows that show a pack in a list, either with its name alone or with the
 * name above its location. Both row builders call CreatePackRowButton, which makes a menu-row
 * button, binds its command to OpenRecentCommand on the enclosing UserControl's DataContext and
 * puts the pack icon first in the content panel. The builders then append their text blocks after
 * the icon. The row's data item must expose Name and Description, plus Location for the longer
 * form.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Ralnelor.Views;

public partial class MainView : UserControl
{
    // Horizontal panel that lays out the section tabs.
    private static StackPanel BuildSectionsPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2,
    };

    // Row with the pack icon and the pack name.
    private Button BuildPackRow()
    {
        var content = new StackPanel();
        // The helper has already added the icon, so the name is placed after it.
        var button = CreatePackRowButton(content);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Margin = new Thickness(10, 0, 0, 0);
        content.Children.Add(name);

        return button;
    }

    // Row with the pack icon, the pack name and its location below it.
    private Button BuildPackRowWithLocation()
    {
        var content = new StackPanel();
        var button = CreatePackRowButton(content);

        var texts = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        content.Children.Add(texts);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        var location = new TextBlock();
        location.Classes.Add("small");
        location.Bind(TextBlock.TextProperty, new Binding("Location"));
        // Long paths shrink by dropping middle segments once the text reaches 320 pixels wide.
        location.TextTrimming = TextTrimming.PathSegmentEllipsis;
        location.MaxWidth = 320;
        texts.Children.Add(location);

        return button;
    }

    private Button CreatePackRowButton(StackPanel content)
    {
        var button = new Button();
        button.Classes.Add("menu-row");
        // The row's own DataContext is the item, so the command is looked up from the nearest
        // UserControl ancestor in the logical tree.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRecentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl), Tree = TreeType.Logical },
        });
        // A binding with no path passes the row's whole data item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("Description"));
        button.Content = content;

        content.Classes.Add("navitem");
        var icon = new Ralnelor.Controls.Icon();
        content.Children.Add(icon);
        icon.SetValue(Ralnelor.Controls.Icon.DataProperty, this.FindResource("Ralnelor.Icon.Pack"));

        return button;
    }
}
