/*
 * Builds in code the control tree for one credits group: a heading and wrapped help text bound to
 * Title and Description, above a card whose list is bound to Credits. Each CreditRow item is drawn
 * by BuildCreditRow with the same service provider.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class SettingsView : UserControl
{
    private partial class CreditTemplates
    {
        public static Control BuildCreditGroup(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 8.0 };

            var header = new StackPanel { Spacing = 2.0 };
            root.Children.Add(header);

            var heading = new TextBlock();
            heading.Classes.Add("group-heading");
            // These bindings name no source, so they resolve against the DataContext the returned
            // control inherits.
            heading.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(heading);

            var help = new TextBlock { TextWrapping = TextWrapping.Wrap };
            help.Classes.Add("muted");
            help.Classes.Add("small-help");
            help.Bind(TextBlock.TextProperty, new Binding("Description"));
            header.Children.Add(help);

            var card = new Border();
            card.Classes.Add("card");
            card.Classes.Add("settings-group");
            root.Children.Add(card);

            var credits = new ItemsControl();
            credits.Classes.Add("credits");
            credits.Bind(ItemsControl.ItemsSourceProperty, new Binding("Credits"));
            // The lambda ignores both arguments it is given, so every row control is built fresh
            // from the service provider alone.
            credits.ItemTemplate = new FuncDataTemplate<CreditRow>((_, _) => BuildCreditRow(serviceProvider));
            card.Child = credits;

            return root;
        }
    }
}
