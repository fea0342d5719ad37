using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DivisionEditor : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// Shows the type's Label, with its Description as a tooltip. These are reflection
        /// bindings, so the names are checked only at run time.
        /// </summary>
        public static Control BuildEventTypeItem(System.IServiceProvider provider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            textBlock.Bind(ToolTip.TipProperty, new Binding("Description"));
            return textBlock;
        }

        public static Control BuildChildRow(System.IServiceProvider provider)
        {
            var button = new Button();
            button.Classes.Add("menu-row");
            button.Classes.Add("child-row");
            // Children that are not current get the "historical" class.
            button.BindClass("historical", new Binding("!IsCurrent"), null);
            // The command is taken from the DataContext of the nearest UserControl ancestor,
            // because the button's own context is the child. If another UserControl sits in
            // between, that one is used.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenChildCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // With no path, the parameter is the child item itself, which is what OpenChildCommand
            // receives.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12
            };
            button.Content = grid;

            // Long names are cut with an ellipsis, so the note column keeps its natural width.
            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(nameText);

            var detailText = new TextBlock();
            Grid.SetColumn(detailText, 1);
            detailText.Classes.Add("small");
            detailText.Bind(TextBlock.TextProperty, new Binding("Note"));
            grid.Children.Add(detailText);

            return button;
        }
    }
}
