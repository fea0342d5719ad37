using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.LogicalTree;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Avalonia.Markup.Xaml.Templates;
using global::Avalonia.Media;
using global::Avalonia.Styling;
using global::Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DivisionEditor : UserControl
{
    private partial class RowTemplates
    {
        public static object BuildEventTypeItem(System.IServiceProvider provider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            textBlock.Bind(ToolTip.TipProperty, new Binding("Description"));
            return textBlock;
        }

        public static object BuildChildRow(System.IServiceProvider provider)
        {
            var button = new Button();
            button.Classes.Add("menu-row");
            button.Classes.Add("child-row");
            button.BindClass("historical", new Binding("!IsCurrent"), null);
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenChildCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12
            };
            button.Content = grid;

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
