/*
 * Builds, entirely in code, the card that shows one credit entry on the settings view. Every
 * binding has no explicit source, so it resolves against the DataContext the card inherits. The
 * card stacks three parts: a header with the name, the usage note, the notice and a licence chip;
 * a wrapping row of link buttons and licence-text items; and a bordered list of licence lines.
 * BuildLinkButton makes each link button, keeping its URL in Tag and its tooltip and routing
 * clicks to OpenLink.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Ralnelor.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The data item must expose Name, UsedFor, Notice, Licence, Texts, Website, HasWebsite,
    /// LicenceUrl, HasLicenceUrl, Lines, IsTextShown and ShownText for these bindings to fill in.
    /// </summary>
    private static Control BuildCreditRow(IServiceProvider serviceProvider)
    {
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Classes.Add("setting-name");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Classes.Add("muted");
        description.Classes.Add("small-help");
        description.Bind(TextBlock.TextProperty, new Binding("UsedFor"));

        // SelectableTextBlock derives from TextBlock, so TextBlock.TextProperty binds here too,
        // and the notice can still be selected and copied.
        var copyright = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        copyright.Classes.Add("small-help");
        copyright.Bind(TextBlock.TextProperty, new Binding("Notice"));

        var details = new StackPanel { Spacing = 2 };
        details.Children.Add(name);
        details.Children.Add(description);
        details.Children.Add(copyright);

        var licenceName = new TextBlock { TextWrapping = TextWrapping.Wrap };
        licenceName.Bind(TextBlock.TextProperty, new Binding("Licence"));

        var chip = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 220,
            Child = licenceName
        };
        chip.Classes.Add("chip");
        // Column 1 is the Auto column, so the chip sizes to its text up to 220 wide, and the
        // details take the rest from the star column.
        Grid.SetColumn(chip, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        header.Children.Add(details);
        header.Children.Add(chip);

        // The template lambda ignores its arguments, and bindings inside each built item resolve
        // against that item as its DataContext.
        var licenceTexts = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildLicenceTextsPanel),
            ItemTemplate = new FuncDataTemplate<LicenceTextRow>((_, _) => BuildLicenceTextItem())
        };
        licenceTexts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Texts"));

        var links = new WrapPanel { ItemSpacing = 16, LineSpacing = 6 };
        links.Children.Add(BuildLinkButton("Website", "HasWebsite", "Website", "Website of {0}"));
        links.Children.Add(BuildLinkButton("LicenceUrl", "HasLicenceUrl", "Licence on the web", "Licence of {0} on the web"));
        // The licence-text items go in the same wrap panel after the two link buttons, so all of
        // them flow as one run.
        links.Children.Add(licenceTexts);

        var licenceLines = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildLicenceLine())
        };
        licenceLines.Classes.Add("licence-lines");
        licenceLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // The empty fallback gives the list a blank automation name when ShownText is null.
        licenceLines.Bind(AutomationProperties.NameProperty, new Binding("ShownText.Name") { FallbackValue = "" });

        var licenceBox = new Border { Child = licenceLines };
        licenceBox.Classes.Add("licence-box");
        // The whole bordered box is hidden, not just emptied, while IsTextShown is false.
        licenceBox.Bind(Visual.IsVisibleProperty, new Binding("IsTextShown"));

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(header);
        content.Children.Add(links);
        content.Children.Add(licenceBox);

        var card = new Border { Child = content };
        card.Classes.Add("credit");
        return card;
    }

    private static Button BuildLinkButton(string urlPath, string visiblePath, string caption, string automationFormat)
    {
        var text = new TextBlock { Text = caption };
        text.Classes.Add("small");

        var icon = new Icon { Width = 13, Height = 13 };
        icon.Bind(Icon.DataProperty, icon.GetResourceObservable("Ralnelor.Icon.External"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(text);
        content.Children.Add(icon);

        var button = new Button { Content = content };
        button.Classes.Add("link");
        // Tag and the tooltip both take the URL path, so the button carries its own target for the
        // shared Click handler.
        button.Bind(Control.TagProperty, new Binding(urlPath));
        button.Click += OpenLink;
        button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        button.Bind(ToolTip.TipProperty, new Binding(urlPath));
        // automationFormat receives the entry's name, so with Name "Alpha" the first button reads
        // "Website of Alpha".
        button.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = automationFormat });
        return button;
    }
}
