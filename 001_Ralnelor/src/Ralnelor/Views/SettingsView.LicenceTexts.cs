/*
 * Builds controls in code for a row of licence-text toggles: a horizontal panel, one link-styled
 * button per item, and a text block per line. Each button takes its label and shown state from its
 * own item, but its command from the data context of the nearest enclosing ItemsControl, passing
 * the item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Ralnelor.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class SettingsView : UserControl
{
        private static Panel BuildLicenceTextsPanel()
        {
            var panel = new StackPanel();
            // Template priority lets styles or local values set on the panel override this
            // orientation and spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 16d, BindingPriority.Template);
            return panel;
        }

        private static Control BuildLicenceTextItem()
        {
            var button = new Button();
            button.Classes.Add("link");
            button.Classes.Add("licence-text");
            // The "shown" class follows the item's IsShown, so styles can react to its state.
            button.BindClass("shown", new Binding("IsShown"), null);
            // The command lives on the enclosing ItemsControl's data context, not on the item;
            // with no such ancestor the button has no command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleTextCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty path binds the data context itself, so the command receives the item to
            // toggle.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(AutomationProperties.NameProperty, new Binding("Name")
            {
                StringFormat = "Show or hide the text: {0}"
            });

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d
            };
            button.Content = content;

            var label = new TextBlock();
            label.Classes.Add("small");
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(label);

            var icon = new Icon
            {
                Width = 13d,
                Height = 13d
            };
            // Looking the icon up through a resource observable keeps it updated if the resource
            // changes.
            icon.Bind(Icon.DataProperty, icon.GetResourceObservable("Solnolio.Icon.ChevronDown"));
            content.Children.Add(icon);

            return button;
        }

        private static Control BuildLicenceLine()
        {
            var text = new TextBlock();
            // An empty path shows the data context itself as the line's text.
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        }
}
