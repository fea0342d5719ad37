/*
 * Builds the new-pack form as a stack of controls whose values all come from bindings by name to
 * the data context, so the form keeps no state of its own. The country box feeds Country, the
 * folder row feeds Folder and runs BrowseCommand, and the check box and file line stay hidden
 * until a country is chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Ralnelor.Controls;

namespace Ralnelor.Views;

public partial class DialogHost : UserControl
{
    // A new pack: the country, the folder its file is made in, and whether to start with the usual types.
    private Control BuildNewPackDialog()
    {
        var dialog = new StackPanel();
        dialog.Classes.Add("dialog");

        dialog.Children.Add(DialogTitle());

        // Custom filter mode hands the matching to Pickers.CountryFilter, and a minimum prefix of
        // 1 starts suggestions after the first typed character.
        var countryBox = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = Pickers.CountryFilter,
            PlaceholderText = "Type the country's name or code",
            MinimumPrefixLength = 1,
        };
        // The choice is bound before the list: when the dialog closes, the list empties and the box drops
        // its choice, which must then no longer reach the dialog's country.
        countryBox.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("Country") { Mode = BindingMode.TwoWay });
        countryBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("Countries"));
        FocusOnShow.SetIsEnabled(countryBox, true);
        dialog.Children.Add(Field("Country", countryBox, 0, 0));

        // The star column gives the text box all the width left over, while the button takes only
        // what it needs, 8 units apart.
        var folderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        var folderBox = new TextBox { PlaceholderText = "The folder to keep the pack in" };
        folderBox.Bind(TextBox.TextProperty, new Binding("Folder"));
        folderRow.Children.Add(folderBox);
        var browse = new Button { Content = "Browse…" };
        browse.Classes.Add("outlined");
        Grid.SetColumn(browse, 1);
        browse.Bind(Button.CommandProperty, new Binding("BrowseCommand"));
        folderRow.Children.Add(browse);
        dialog.Children.Add(Field("Folder", folderRow, 0, 0));

        // The label's text comes from TypesText and wraps, so a long sentence stays within the
        // dialog's width.
        var copyTypes = new CheckBox
        {
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("TypesText") },
        };
        copyTypes.Bind(ToggleButton.IsCheckedProperty, new Binding("CopyTypes"));
        // IsNotNull hides the check box while Country is null, so no choice about types is offered
        // before a country is picked.
        copyTypes.Bind(Visual.IsVisibleProperty, new Binding("Country") { Converter = ObjectConverters.IsNotNull });
        dialog.Children.Add(copyTypes);

        var file = new TextBlock { TextWrapping = TextWrapping.Wrap };
        file.Classes.Add("small");
        // StringFormat puts "Makes " before whatever FileText holds, and like the check box this
        // line is hidden until a country is chosen.
        file.Bind(TextBlock.TextProperty, new Binding("FileText") { StringFormat = "Makes {0}" });
        file.Bind(Visual.IsVisibleProperty, new Binding("Country") { Converter = ObjectConverters.IsNotNull });
        dialog.Children.Add(file);

        // IsDefault lets the Enter key press Create.
        dialog.Children.Add(DialogButtons(new Button { Content = "Create", IsDefault = true }));

        return dialog;
    }
}
