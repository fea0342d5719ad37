/*
 * Builds the add-division dialog in code as a vertical stack: a title, a two-by-two grid of
 * inputs, an id preview line, fixed help text and a Cancel/Add button row. No binding names a
 * source, so every binding resolves against the dialog's inherited DataContext, which must expose
 * Title, Name, TypeChoices, Type, ParentText, DivisionChoices, StartText, EstablishedError,
 * IdPreview, CancelCommand and ConfirmCommand. The static helpers below build the title, the
 * button row and each labelled grid cell.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Ralnelor.Controls;

namespace Ralnelor.Views
{
    public partial class DialogHost : UserControl
    {
        private Control BuildAddDivisionDialog()
        {
            var dialog = new StackPanel();
            dialog.Classes.Add("dialog");

            dialog.Children.Add(DialogTitle());

            // Two equal-width columns and two auto-height rows; Field places each input by row and
            // column, so Name and Type share the top row and Within and Established share the
            // second.
            var fields = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 12,
                RowSpacing = 12,
            };

            var nameBox = new TextBox { PlaceholderText = "As it is written today, or was last" };
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            // Flags the name box through the FocusOnShow attached property; it is the only input
            // so flagged.
            FocusOnShow.SetIsEnabled(nameBox, true);
            fields.Children.Add(Field("Name", nameBox, 0, 0));

            var typeBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            typeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TypeChoices"));
            typeBox.Bind(ComboBox.SelectedItemProperty, new Binding("Type"));
            // The "as" cast leaves ItemTemplate null when the resource is missing or is not an
            // IDataTemplate.
            typeBox.ItemTemplate = this.FindResource("TypeChoiceTemplate") as IDataTemplate;
            fields.Children.Add(Field("Type", typeBox, 0, 1));

            // Suggestions are filtered by Pickers.DivisionFilter rather than a built-in mode, and
            // appear only once at least one character has been typed.
            var parentBox = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.Custom,
                ItemFilter = Pickers.DivisionFilter,
                PlaceholderText = "Nothing: top level",
                MinimumPrefixLength = 1,
            };
            // The typed text, not a selected item, is what reaches the view model, through
            // ParentText.
            parentBox.Bind(AutoCompleteBox.TextProperty, new Binding("ParentText"));
            parentBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DivisionChoices"));
            parentBox.ItemTemplate = this.FindResource("DivisionChoiceTemplate") as IDataTemplate;
            fields.Children.Add(Field("Within", parentBox, 1, 0));

            var establishedBox = new TextBox { PlaceholderText = "yyyy-mm-dd, or a year" };
            establishedBox.Bind(TextBox.TextProperty, new Binding("StartText"));
            // The date box carries its validation message as a tooltip bound to EstablishedError.
            establishedBox.Bind(ToolTip.TipProperty, new Binding("EstablishedError"));
            fields.Children.Add(Field("Established", establishedBox, 1, 1));

            dialog.Children.Add(fields);

            var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
            message.Classes.Add("small");
            message.Bind(TextBlock.TextProperty, new Binding("IdPreview"));
            dialog.Children.Add(message);

            var help = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "With a date, the division starts with one history period and an established event on that day.",
            };
            help.Classes.Add("small-help");
            help.Classes.Add("muted");
            dialog.Children.Add(help);

            // IsDefault lets Enter press Add, which DialogButtons wires to ConfirmCommand.
            dialog.Children.Add(DialogButtons(new Button { Content = "Add", IsDefault = true }));

            return dialog;
        }

        // The dialog's title, as its view model has it.
        private static TextBlock DialogTitle()
        {
            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Classes.Add("h2");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            return title;
        }

        // Cancel, then the button that confirms the dialog.
        private static StackPanel DialogButtons(Button confirm)
        {
            var buttons = new StackPanel();
            buttons.Classes.Add("dialog-buttons");

            var cancelButton = new Button { Content = "Cancel" };
            cancelButton.Classes.Add("outlined");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            buttons.Children.Add(cancelButton);

            // Confirm is added after Cancel, so it ends up last in the row.
            confirm.Classes.Add("primary");
            confirm.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
            buttons.Children.Add(confirm);

            return buttons;
        }

        /// <summary>
        /// Stacks a label above its input; row and column are set as Grid attached properties, so
        /// they only take effect once the returned panel is a child of a Grid.
        /// </summary>
        private static StackPanel Field(string label, Control input, int row, int column)
        {
            var field = new StackPanel();
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            field.Classes.Add("field");

            var name = new TextBlock { Text = label };
            name.Classes.Add("setting-name");
            field.Children.Add(name);
            field.Children.Add(input);

            return field;
        }
    }
}
