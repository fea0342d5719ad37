/*
 * Builds the settings screen in code: a grid with a category list on the left and, on the right, a
 * scrolling body that holds every page at once. Each page's visibility is bound to its own boolean
 * on the data context, such as IsAppearancePage, so changing category only changes which pages
 * show. Small static helpers (Classed, Page, Card, Row, Toggle, Segmented and others) create
 * controls and attach style classes. Those classes get their look from the local styles that
 * AddStyles registers, and from theme resources looked up by key. All data arrives through
 * bindings by property name, resolved against whatever DataContext the view is given.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Ralnelor.Controls;
using Ralnelor.Services;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The "240,*" columns give the navigation a fixed 240 pixels and the body the rest.
    /// BuildNavigation places itself in column 0 and BuildBody in column 1, so the order of
    /// Children does not decide placement.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("240,*"),
            Children = { BuildNavigation(), BuildBody() }
        };
    }

    /// <summary>
    /// These styles are added to the view's own Styles, so they reach only controls inside this
    /// view.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("about-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Solnolio.Font.Heading")),
                new Setter(TextBlock.FontSizeProperty, 28d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            }
        });
        // Adds inner padding to each credit entry; its border brush is set here, but the thickness
        // comes from the next style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("credit"))
        {
            Setters =
            {
                new Setter(Border.PaddingProperty, new Thickness(18, 14, 18, 14)),
                new Setter(Border.BorderBrushProperty, Resource("Solnolio.Brush.Border")),
            }
        });
        // NthChild(1, 2) is the n+2 pattern, which matches the second presenter and every one
        // after it. With three credits, the second and third get a one-pixel top line and the
        // first gets none, so lines appear only between entries.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("credits").Descendant()
            .OfType<ContentPresenter>().NthChild(1, 2).Child().OfType<Border>().Class("credit"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
            }
        });
        // By default the chevron icon inside a licence-text button is upright.
        Styles.Add(new Style(x => x.OfType<Button>().Class("licence-text").Descendant().OfType<Icon>())
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("none")),
            }
        });
        // Once the button has the "shown" class, the icon turns 180 degrees. Both this style and
        // the plain one match a shown button; this one is added later, so it wins.
        Styles.Add(new Style(x => x.OfType<Button>().Class("licence-text").Class("shown").Descendant().OfType<Icon>())
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(180deg)")),
            }
        });
        // ClipToBounds keeps the list inside from drawing over the rounded corners.
        Styles.Add(new Style(x => x.OfType<Border>().Class("licence-box"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
                new Setter(Border.BackgroundProperty, Resource("Solnolio.Brush.Background")),
                new Setter(Border.BorderBrushProperty, Resource("Solnolio.Brush.Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("Solnolio.Radius.Control")),
                new Setter(Visual.ClipToBoundsProperty, true),
            }
        });
        // The fixed 340-pixel height makes a long licence scroll inside the list instead of
        // stretching the page.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("licence-lines"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 340d),
                new Setter(ListBox.BackgroundProperty, Brushes.Transparent),
                new Setter(ListBox.PaddingProperty, new Thickness(12, 8, 12, 8)),
            }
        });
        // Zero padding and zero minimum height let the lines sit as close as running text. Items
        // that cannot take focus keep keyboard focus out of the licence text.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("licence-lines").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.FocusableProperty, false),
            }
        });
        // The theme colours a list item's presenter when it is hovered or selected, so all four
        // state combinations are matched. The transparent background and plain text brush make the
        // list read as static text.
        Styles.Add(new Style
        {
            Selector = Selectors.Or(
                LinePresenter(),
                LinePresenter(":pointerover"),
                LinePresenter(":selected"),
                LinePresenter(":selected", ":pointerover")),
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Solnolio.Brush.Text")),
            }
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("licence-lines").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, Resource("Solnolio.FontSize.Small")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
    }

    /// <summary>
    /// Builds a selector for the PART_ContentPresenter inside the template of a ListBoxItem in a
    /// licence-lines list. Each state is added as a class; a name starting with ':' works as a
    /// pseudoclass. For example, (":selected", ":pointerover") matches only items that are both
    /// selected and hovered. With no states, it matches every item.
    /// </summary>
    private static Selector LinePresenter(params string[] states)
    {
        // A selector chain starts from a null Selector, which the extension methods accept as the
        // beginning.
        Selector item = ((Selector?)null).OfType<ListBox>().Class("licence-lines").Descendant().OfType<ListBoxItem>();
        foreach (var state in states)
            item = item.Class(state);
        return item.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
    }

    /// <summary>
    /// The value is wrapped as a dynamic resource so the setter follows the resource if it changes,
    /// for example on a theme switch, instead of being resolved once.
    /// </summary>
    private static object Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The category names and the selected index are both bound. The SelectedIndex binding is how
    /// choosing an entry reaches the data context.
    /// </summary>
    private static Control BuildNavigation()
    {
        var categories = Classed(new ListBox(), "settings-categories");
        categories.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        categories.Bind(ListBox.SelectedIndexProperty, new Binding("SelectedCategoryIndex"));
        // Gives assistive technology a name for the list, since the "Settings" heading above it is
        // not linked to it.
        AutomationProperties.SetName(categories, "Settings categories");

        var nav = Classed(new Border
        {
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    Classed(new TextBlock { Text = "Settings", Margin = new Thickness(10, 0, 0, 12) }, "h1"),
                    categories
                }
            }
        }, "settings-nav");
        Grid.SetColumn(nav, 0);
        return nav;
    }

    /// <summary>
    /// This method is not static because BuildAboutPage, which it calls, attaches the instance
    /// handler OpenLink.
    /// </summary>
    private Control BuildBody()
    {
        var body = Classed(new StackPanel(), "settings-body");
        body.Children.Add(BuildHeader());
        body.Children.Add(BuildAppearancePage());
        body.Children.Add(BuildSolnolioPage());
        body.Children.Add(BuildChecksPage());
        body.Children.Add(BuildEditingPage());
        body.Children.Add(BuildAboutPage());

        // A single ScrollViewer wraps the whole body, so the header scrolls together with the page
        // content.
        var scroller = new ScrollViewer { Content = body };
        Grid.SetColumn(scroller, 1);
        return scroller;
    }

    private static Control BuildHeader()
    {
        var title = Classed(new TextBlock(), "h2");
        // The title follows CategoryName, so it changes with the chosen category.
        title.Bind(TextBlock.TextProperty, new Binding("CategoryName"));

        var note = Classed(new TextBlock { Text = "Changes apply immediately and are saved on this device." }, "muted");
        note.Bind(Visual.IsVisibleProperty, new Binding("ShowsSaveNote"));

        var done = Classed(new Button { Content = "Done", VerticalAlignment = VerticalAlignment.Top }, "outlined");
        // The command is looked up on the DataContext of the nearest enclosing Window, not on this
        // view's own. If there is no such window or path, the null fallback leaves the button
        // without a command.
        done.Bind(Button.CommandProperty, new Binding("DataContext.CloseSettingsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            FallbackValue = null
        });
        // Column 1 is "Auto", so the button takes only its own width and the title column takes
        // the rest.
        Grid.SetColumn(done, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel { Spacing = 4, Children = { title, note } },
                done
            }
        };
    }

    private static Control BuildAppearancePage()
    {
        // The help text under the follow switch is bound, not fixed; it is appended to the setting
        // text's own stack.
        var followHelp = Classed(new TextBlock(), "muted", "setting-help");
        followHelp.Bind(TextBlock.TextProperty, new Binding("FollowHelp"));
        var followText = SettingText("Look like Ættir");
        followText.Children.Add(followHelp);

        var custom = Card(Stack(
            Row(SettingText("Theme", "System follows the light or dark setting of your computer."),
                Segmented("ThemeOptions", "Theme")),
            Separator(),
            Row(SettingText("Colors", "The same sets of colors as Ættir."),
                Segmented("ColorOptions", "Colors")),
            Separator(),
            Row(SettingText("Corners"), Segmented("CornerOptions", "Corners")),
            Separator(),
            Row(SettingText("Depth"), Segmented("DepthOptions", "Depth")),
            Separator(),
            Row(SettingText("Text font"), FontPicker("TextFonts", "TextFont")),
            Separator(),
            Row(SettingText("Heading font"), FontPicker("HeadingFonts", "HeadingFont"))));
        // IsEnabled is inherited, so when OwnAppearance is false every control in this card is
        // disabled together.
        custom.Bind(InputElement.IsEnabledProperty, new Binding("OwnAppearance"));

        // The minimum width of 48 keeps the minus and plus buttons from moving as the scale text
        // changes length.
        var zoom = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 48,
            TextAlignment = TextAlignment.Center
        };
        zoom.Bind(TextBlock.TextProperty, new Binding("ScaleText"));

        var size = Card(Row(
            SettingText("Size", "Ctrl+Plus and Ctrl+Minus change it, Ctrl+0 resets it. Changing it here stops following Ættir's size."),
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { CommandButton("−", "ScaleDownCommand"), zoom, CommandButton("+", "ScaleUpCommand") }
            }));

        // The page shows only while IsAppearancePage is true. Cards appear top to bottom: the
        // follow switch, the custom appearance settings, then size.
        return Page("IsAppearancePage",
            Card(Stack(Row(followText, Toggle(new Binding("FollowSolnolio"))))),
            custom,
            size);
    }

    private static Control BuildSolnolioPage()
    {
        var folder = new TextBox { PlaceholderText = "The folder of Ættir's repository" };
        // With LostFocus, the typed path is written to SolnolioFolder only when the box loses
        // focus, so the data context never sees a half-typed path.
        folder.Bind(TextBox.TextProperty, new Binding("SolnolioFolder") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });

        var browse = CommandButton("Browse…", "BrowseSolnolioCommand");
        // Column 1 is "Auto", so the Browse button keeps its natural width next to the stretching
        // text box.
        Grid.SetColumn(browse, 1);

        var status = Classed(new TextBlock { TextWrapping = TextWrapping.Wrap }, "small");
        status.Bind(TextBlock.TextProperty, new Binding("SolnolioStatus"));
        // Adds the "ok" class to the status text while SolnolioFolderOk is true and removes it
        // when false.
        status.BindClass("ok", new Binding("SolnolioFolderOk"), null);

        return Page("IsSolnolioPage",
            Card(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    SettingText("Ættir's source folder", "The folder with Ættir's sources (where tools/placepack.cs is)."),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 8,
                        Children = { folder, browse }
                    },
                    status
                }
            }));
    }

    private static Control BuildChecksPage()
    {
        var rules = new ItemsControl();
        rules.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rules"));
        // The template ignores its arguments and builds a fresh row for each RuleOption. The row's
        // bindings resolve against that item, which becomes its DataContext.
        rules.ItemTemplate = new FuncDataTemplate<RuleOption>((_, _) => BuildRuleRow());

        return Page("IsChecksPage",
            Card(Stack(Row(
                SettingText("Show hints", "Hints point to data that could be more complete, such as an event whose other side is not recorded."),
                Toggle(new Binding("ShowHints"))))),
            Card(rules));
    }

    /// <summary>One validation rule: its name, how much it matters and what it checks, with its switch.</summary>
    private static Control BuildRuleRow()
    {
        // Every binding in this row uses paths relative to the RuleOption item, not the settings
        // data context.
        var name = Classed(new TextBlock(), "setting-name");
        name.Bind(TextBlock.TextProperty, new Binding("Rule.Label"));
        var severity = Classed(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "muted", "small");
        severity.Bind(TextBlock.TextProperty, new Binding("SeverityText"));
        var help = Classed(new TextBlock { TextWrapping = TextWrapping.Wrap }, "muted", "setting-help");
        help.Bind(TextBlock.TextProperty, new Binding("Rule.Description"));

        var text = Classed(new StackPanel(), "setting-text");
        text.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { name, severity } });
        text.Children.Add(help);

        var toggle = Toggle(new Binding("IsOn"));
        // The switch shows no text of its own, so its accessible name is bound to the rule's
        // label.
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Rule.Label"));
        return Row(text, toggle);
    }

    private static Control BuildEditingPage()
    {
        return Page("IsEditingPage",
            Card(Stack(
                Row(SettingText("Keep recovery copies", "A copy of unsaved changes is kept in Staðr's own folder (not beside the pack), and offered again if Staðr closes without saving them."),
                    Toggle(new Binding("RecoveryCopies"))),
                Separator(),
                Row(SettingText("Online lookups", "Offer to look up coordinates and boundaries on OpenStreetMap, and countries on Wikidata and Wikimedia Commons. Only what you search for is sent."),
                    Toggle(new Binding("OnlineLookups"))),
                Separator(),
                Row(SettingText("Online maps", "Draw the maps from Ættir's map server (OpenStreetMap, the whole world). Only the tiles in view are asked for, and they are kept in Staðr's own folder. Off, the built-in world map shows."),
                    Toggle(new Binding("OnlineMaps"))))));
    }

    private Control BuildAboutPage()
    {
        var version = Classed(new SelectableTextBlock(), "setting-name");
        // The empty fallbacks here and below show blank text instead of a binding error while
        // About or Updates cannot be resolved.
        version.Bind(TextBlock.TextProperty, new Binding("About.Version") { FallbackValue = "" });

        var details = Classed(new SelectableTextBlock { TextWrapping = TextWrapping.Wrap }, "muted", "small-help");
        details.Bind(TextBlock.TextProperty, new Binding("About.Platform") { FallbackValue = "" });

        var intro = Card(new StackPanel
        {
            Margin = new Thickness(18, 14, 18, 14),
            Spacing = 12,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Classed(new TextBlock { Text = "Staðr" }, "about-title"),
                        Classed(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "The place pack editor that goes with Ættir." }, "muted")
                    }
                },
                new StackPanel { Spacing = 2, Children = { version, details } }
            }
        });

        var checkOnStartup = Toggle(new Binding("Updates.CheckAtStart") { FallbackValue = false });
        AutomationProperties.SetName(checkOnStartup, "Look for new versions when Staðr starts");

        var startupText = SettingText("Look for new versions when Staðr starts");
        startupText.Children.Add(Classed(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "At most once a day, Staðr asks Ættir's website whether there is a newer version, and asks you before it installs one. Nothing but the question is sent."
        }, "muted", "setting-help"));

        var updateStatus = Classed(new SelectableTextBlock { TextWrapping = TextWrapping.Wrap }, "muted", "setting-help");
        updateStatus.Bind(TextBlock.TextProperty, new Binding("Updates.Status") { FallbackValue = "" });

        // The icon geometry is taken from application resources. If no application exists or the
        // key is missing or not a Geometry, Data is null and the icon draws nothing.
        var download = Classed(new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    Classed(new TextBlock { Text = "Download page" }, "small"),
                    new Icon
                    {
                        Data = Application.Current?.FindResource("Ralnelor.Icon.External") as Geometry,
                        Width = 13,
                        Height = 13
                    }
                }
            }
        }, "link");
        // The download page address goes into both Tag and the tooltip. The button shows only
        // while ShowsDownloadPage is true.
        download.Bind(Control.TagProperty, new Binding("Updates.DownloadPage") { FallbackValue = "" });
        download.Click += OpenLink;
        download.Bind(Visual.IsVisibleProperty, new Binding("Updates.ShowsDownloadPage") { FallbackValue = false });
        download.Bind(ToolTip.TipProperty, new Binding("Updates.DownloadPage") { FallbackValue = "" });

        var check = Classed(new Button { Content = "Look for a new version" }, "outlined");
        check.Bind(Button.CommandProperty, new Binding("Updates.CheckNowCommand") { FallbackValue = null });

        var updates = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Classed(new TextBlock { Text = "Updates" }, "group-heading"),
                Card(Stack(
                    Row(startupText, checkOnStartup),
                    Separator(),
                    Row(Classed(new StackPanel { Children = { updateStatus, download } }, "setting-text"), check)))
            }
        };
        // The whole updates section, heading included, is hidden unless HasUpdates is true.
        updates.Bind(Visual.IsVisibleProperty, new Binding("HasUpdates"));

        var creditsIntro = Classed(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Staðr is built on the work of others. Below are the programs, fonts and data it includes and the online services it can ask, with the credits and licences they ask for."
        }, "muted");

        var credits = new ItemsControl();
        credits.Bind(ItemsControl.ItemsSourceProperty, new Binding("About.Groups") { FallbackValue = null });
        // Each CreditGroupRow in About.Groups gets its layout from
        // CreditTemplates.BuildCreditGroup.
        credits.ItemTemplate = new FuncDataTemplate<CreditGroupRow>((_, _) => CreditTemplates.BuildCreditGroup(null!));

        // Page order: the intro card, the updates section, the credits introduction, then the
        // credit groups.
        return Page("IsAboutPage", intro, updates, creditsIntro, credits);
    }

    /// <summary>
    /// Returns the same element it was given, so it can wrap a constructor inline inside object
    /// initializers. With no class names it adds nothing.
    /// </summary>
    private static T Classed<T>(T element, params string[] classes) where T : StyledElement
    {
        element.Classes.AddRange(classes);
        return element;
    }

    /// <summary>
    /// The page's IsVisible is bound to the boolean property named by visibleWhen, so exactly the
    /// pages whose flag is true are shown.
    /// </summary>
    private static StackPanel Page(string visibleWhen, params Control[] children)
    {
        var page = Classed(new StackPanel(), "settings-page");
        page.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        page.Children.AddRange(children);
        return page;
    }

    private static StackPanel Stack(params Control[] children)
    {
        var stack = new StackPanel();
        stack.Children.AddRange(children);
        return stack;
    }

    /// <summary>
    /// Every card carries both the "card" and "settings-group" classes.
    /// </summary>
    private static Border Card(Control child) => Classed(new Border { Child = child }, "card", "settings-group");

    private static Border Separator() => Classed(new Border(), "setting-separator");

    /// <summary>
    /// When help is null, only the name line is added. Callers such as the follow switch and the
    /// startup switch append more lines to the returned stack.
    /// </summary>
    private static StackPanel SettingText(string name, string? help = null)
    {
        var text = Classed(new StackPanel(), "setting-text");
        text.Children.Add(Classed(new TextBlock { Text = name }, "setting-name"));
        if (help != null)
            text.Children.Add(Classed(new TextBlock { Text = help }, "muted", "setting-help"));
        return text;
    }

    /// <summary>
    /// Adds the text first and the value control second, in that order.
    /// </summary>
    private static SettingRow Row(Control text, Control value)
    {
        var row = Classed(new SettingRow(), "setting");
        row.Children.Add(text);
        row.Children.Add(value);
        return row;
    }

    private static ToggleSwitch Toggle(Binding isChecked)
    {
        // Empty On and Off content removes the switch's default text labels.
        var toggle = new ToggleSwitch { OnContent = "", OffContent = "" };
        toggle.Bind(ToggleSwitch.IsCheckedProperty, isChecked);
        return toggle;
    }

    private static ListBox Segmented(string items, string selected)
    {
        // A ListBox with the "segmented" class serves as the segmented picker. Its items and
        // selected item bind to the named properties, and each item shows its
        // AppearanceOption.Name.
        var list = Classed(new ListBox(), "segmented");
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        list.Bind(ListBox.SelectedItemProperty, new Binding(selected));
        list.DisplayMemberBinding = new Binding(nameof(AppearanceOption.Name));
        return list;
    }

    private static ComboBox FontPicker(string items, string selected)
    {
        // The minimum width of 220 keeps the picker from resizing to fit the currently chosen font
        // name.
        var picker = new ComboBox { MinWidth = 220 };
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        picker.Bind(ComboBox.SelectedItemProperty, new Binding(selected));
        // Each font is shown in itself.
        picker.ItemTemplate = new FuncDataTemplate<FontOption>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(FontOption.Name)),
            [!TextBlock.FontFamilyProperty] = new Binding(nameof(FontOption.PreviewFamily)),
        });
        return picker;
    }

    private static Button CommandButton(string content, string command)
    {
        // Each command button uses the "outlined" class; its Command binds to the data context
        // property named by command.
        var button = Classed(new Button { Content = content }, "outlined");
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }
}
