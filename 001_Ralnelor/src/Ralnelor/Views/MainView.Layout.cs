/*
 * Builds the main view's whole control tree in code and ties it to the view model through data
 * bindings. InitializeComponent creates the keyboard shortcuts, app bar, body, status bar and
 * dialog layer, in that order, and uses small static builders for repeated rows and buttons.
 * Commands, text and visibility all come from bindings on the inherited DataContext. The view
 * itself keeps only references to five named controls, which are registered in a NameScope at the
 * end so they can be looked up by name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Ralnelor.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

/// <summary>The workspace shell: an app bar (brand · sections · pack picker · save · settings)
/// over the welcome screen or the open pack's section views, a status bar and a dialog layer.</summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// These stay null until InitializeComponent assigns them, so nothing may read them before that
    /// call.
    /// </summary>
    internal Border Bar = null!;
    internal Button Picker = null!;
    internal StackPanel PackMenu = null!;
    internal Collapser PickerName = null!;
    internal Border DialogLayer = null!;

    /// <summary>
    /// The root grid's rows are bar, body and status bar. DialogLayer spans all three rows and is
    /// added last, so it draws above them; settings is likewise last in the body panel, so it
    /// overlays the section views.
    /// </summary>
    private void InitializeComponent()
    {
        Focusable = true;
        IsTabStop = false;
        Classes.Add("shell");
        this.BindClass("reduce-motion", new Binding("SettingsPage.ReduceMotion"), null!);

        KeyBindings.Add(Shortcut("Ctrl+S", "SaveCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Shift+S", "SaveAsCommand"));
        KeyBindings.Add(Shortcut("Ctrl+O", "OpenPackCommand"));
        KeyBindings.Add(Shortcut("Ctrl+N", "Divisions.NewDivisionCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Z", "UndoCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Y", "RedoCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Shift+Z", "RedoCommand"));
        KeyBindings.Add(Shortcut("Ctrl+OemComma", "ToggleSettingsCommand"));
        KeyBindings.Add(Shortcut("Escape", "CloseSettingsCommand"));
        // The section switcher in the app bar — mirrors the tooltips' accelerators.
        KeyBindings.Add(Shortcut("Ctrl+D1", "SelectSectionCommand", "0"));
        KeyBindings.Add(Shortcut("Ctrl+D2", "SelectSectionCommand", "1"));
        KeyBindings.Add(Shortcut("Ctrl+D3", "SelectSectionCommand", "2"));
        KeyBindings.Add(Shortcut("Ctrl+D4", "SelectSectionCommand", "3"));
        // Zoom:
        //   Ctrl++ / Ctrl+=      — zoom in
        //   Ctrl+-               — zoom out
        //   Ctrl+0               — reset to 100%
        KeyBindings.Add(Shortcut("Ctrl+OemPlus", "SettingsPage.ScaleUpCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Add", "SettingsPage.ScaleUpCommand"));
        KeyBindings.Add(Shortcut("Ctrl+OemMinus", "SettingsPage.ScaleDownCommand"));
        KeyBindings.Add(Shortcut("Ctrl+Subtract", "SettingsPage.ScaleDownCommand"));
        KeyBindings.Add(Shortcut("Ctrl+D0", "SettingsPage.ResetScaleCommand"));

        // App bar
        var brand = new Collapser
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "brand" },
            Child = new TextBlock { Classes = { "brand" }, Text = "Staðr" },
        };

        var sections = new ListBox
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "nav" },
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SectionIndex"),
            [!IsVisibleProperty] = new Binding("HasPack"),
            [AutomationProperties.NameProperty] = "Sections",
            ItemsPanel = new FuncTemplate<Panel?>(BuildSectionsPanel),
            Items =
            {
                SectionItem("Divisions (Ctrl+1)", "Ralnelor.Icon.Divisions", "Divisions"),
                SectionItem("Pack (Ctrl+2)", "Ralnelor.Icon.Pack", "Pack"),
                SectionItem("Types (Ctrl+3)", "Ralnelor.Icon.Types", "Types"),
                SectionItem("Issues (Ctrl+4)", "Ralnelor.Icon.Issues", "Issues",
                    new Border
                    {
                        Classes = { "count-badge", "error" },
                        [!IsVisibleProperty] = new Binding("Document.ErrorCount") { Converter = Converters.IsPositive, FallbackValue = false },
                        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Document.ErrorCount") { FallbackValue = "" } },
                    },
                    new Border
                    {
                        Classes = { "count-badge", "warning" },
                        [!IsVisibleProperty] = new MultiBinding
                        {
                            Converter = BoolConverters.And,
                            Bindings =
                            {
                                new Binding("Document.ErrorCount") { Converter = Converters.IsZero, FallbackValue = false },
                                new Binding("Document.WarningCount") { Converter = Converters.IsPositive, FallbackValue = false },
                            },
                        },
                        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Document.WarningCount") { FallbackValue = "" } },
                    }),
            },
        };

        PackMenu = new StackPanel
        {
            Name = "PackMenu",
            Classes = { "pack-menu" },
            Children =
            {
                new StackPanel
                {
                    [!IsVisibleProperty] = new Binding("HasPack"),
                    Children =
                    {
                        new TextBlock { Classes = { "menu-heading" }, Text = "THIS PACK" },
                        MenuRow("SaveCommand", "Ralnelor.Icon.Save", "Save", "Ctrl+S"),
                        MenuRow("SaveAsCommand", "Ralnelor.Icon.Save", "Save as…", "Ctrl+Shift+S"),
                        new Separator { Classes = { "menu" } },
                    },
                },
                new StackPanel
                {
                    [!IsVisibleProperty] = new Binding("HasSiblings"),
                    Children =
                    {
                        new TextBlock { Classes = { "menu-heading" }, Text = "IN THE SAME FOLDER" },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("SiblingPacks"),
                            ItemTemplate = new FuncDataTemplate<RecentPack>((_, _) => BuildPackRow()),
                        },
                        new Separator { Classes = { "menu" } },
                    },
                },
                new TextBlock { Classes = { "menu-heading" }, Text = "RECENT PACKS" },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Recent"),
                    ItemTemplate = new FuncDataTemplate<RecentPack>((_, _) => BuildPackRowWithLocation()),
                },
                new TextBlock
                {
                    Classes = { "muted", "menu-empty" },
                    Text = "No packs opened yet.",
                    [!IsVisibleProperty] = new Binding("!HasRecent"),
                },
                new Separator { Classes = { "menu" } },
                new Button
                {
                    Classes = { "menu-row" },
                    [!Button.CommandProperty] = new Binding("NewPackCommand"),
                    Content = new StackPanel
                    {
                        Classes = { "navitem" },
                        Children =
                        {
                            new Icon { Data = Resource("Solnolio.Icon.Plus") },
                            new TextBlock { Text = "New pack…", Margin = new Thickness(10, 0, 0, 0) },
                        },
                    },
                },
                MenuRow("OpenPackCommand", "Solnolio.Icon.Open", "Open pack…", "Ctrl+O"),
            },
        };

        PickerName = new Collapser
        {
            Name = "PickerName",
            Child = new TextBlock
            {
                Classes = { "picker-name" },
                [!TextBlock.TextProperty] = new Binding("Document.Title") { FallbackValue = "No pack open" },
            },
        };

        Picker = new Button
        {
            Name = "Picker",
            [Grid.ColumnProperty] = 3,
            Classes = { "picker" },
            [AutomationProperties.NameProperty] = "Switch pack",
            [!ToolTip.TipProperty] = new Binding("Document.Path") { FallbackValue = "Open or create a pack" },
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                FlyoutPresenterClasses = { "pack-menu" },
                Content = PackMenu,
            },
            Content = new StackPanel
            {
                Classes = { "navitem" },
                Children =
                {
                    new Icon { Data = Resource("Ralnelor.Icon.Pack") },
                    PickerName,
                    new Icon { Classes = { "chevron" }, Data = Resource("Solnolio.Icon.ChevronDown"), Size = 14 },
                },
            },
        };

        var saveButton = new Button
        {
            [Grid.ColumnProperty] = 4,
            [!Button.CommandProperty] = new Binding("SaveCommand"),
            [!IsVisibleProperty] = new Binding("HasPack"),
            Classes = { "flat", "square" },
            [ToolTip.TipProperty] = "Save (Ctrl+S)",
            [AutomationProperties.NameProperty] = "Save",
            Content = new Icon { Data = Resource("Ralnelor.Icon.Save"), Size = 18 },
        };
        saveButton.BindClass("unsaved", new Binding("Document.IsDirty") { FallbackValue = false }, null!);

        var settingsToggle = new ToggleButton
        {
            [Grid.ColumnProperty] = 5,
            Classes = { "flat", "square" },
            [!ToggleButton.IsCheckedProperty] = new Binding("IsSettingsOpen"),
            [ToolTip.TipProperty] = "Settings (Ctrl+,)",
            [AutomationProperties.NameProperty] = "Settings",
            Content = new Icon { Data = Resource("Solnolio.Icon.Settings"), Size = 18 },
        };

        Bar = new Border
        {
            Name = "Bar",
            [Grid.RowProperty] = 0,
            Classes = { "appbar" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto"),
                Children = { brand, sections, Picker, saveButton, settingsToggle },
            },
        };
        WindowDecorationProperties.SetElementRole(Bar, WindowDecorationsElementRole.TitleBar);
        foreach (var control in new Control[] { sections, Picker, saveButton, settingsToggle })
            WindowDecorationProperties.SetElementRole(control, WindowDecorationsElementRole.User);

        // Welcome screen, shown while no pack is open
        var welcome = new ScrollViewer
        {
            [!IsVisibleProperty] = new Binding("NoDocument"),
            Content = new StackPanel
            {
                Classes = { "welcome" },
                Children =
                {
                    new TextBlock { Classes = { "eyebrow" }, Text = "A COMPANION TO ÆTTIR" },
                    new TextBlock { Classes = { "welcome-title" }, Text = "Staðr" },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Make and keep place packs: the administrative divisions of a country through time, which Ættir uses to read, link and date places.",
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            WelcomeButton("primary", "OpenPackCommand", "Solnolio.Icon.Open", "Open a pack…"),
                            WelcomeButton("outlined", "NewPackCommand", "Solnolio.Icon.Plus", "New pack…"),
                        },
                    },
                    new Border
                    {
                        Classes = { "card" },
                        [!IsVisibleProperty] = new Binding("HasRecent"),
                        Margin = new Thickness(0, 12, 0, 0),
                        Child = new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Classes = { "card-heading" }, Text = "Recent packs" },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Recent"),
                                    ItemTemplate = new FuncDataTemplate<RecentPack>((_, _) => BuildPackRowWithLocation()),
                                },
                            },
                        },
                    },
                },
            },
        };

        var settings = new Border
        {
            Classes = { "settings" },
            Child = new SettingsView { [!DataContextProperty] = new Binding("SettingsPage") },
        };
        settings.BindClass("open", new Binding("IsSettingsOpen"), null!);

        var body = new Panel
        {
            [Grid.RowProperty] = 1,
            Children =
            {
                welcome,
                new Panel
                {
                    [!IsVisibleProperty] = new Binding("HasPack"),
                    Children =
                    {
                        SectionView(new DivisionsView(), "Divisions", "IsDivisionsSection"),
                        SectionView(new PackView(), "PackPage", "IsPackSection"),
                        SectionView(new TypesView(), "TypesPage", "IsTypesSection"),
                        SectionView(new IssuesView(), "IssuesPage", "IsIssuesSection"),
                    },
                },
                settings,
            },
        };

        // Status bar
        var statusBar = new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "statusbar" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "small", "status-name" },
                        [!TextBlock.TextProperty] = new Binding("Document.FileName") { FallbackValue = "Staðr" },
                        [!ToolTip.TipProperty] = new Binding("Document.Path") { FallbackValue = "" },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "small" },
                        [!TextBlock.TextProperty] = new Binding("Divisions.CountText") { FallbackValue = "" },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "small", "notice" },
                        [!TextBlock.TextProperty] = new Binding("Notice"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 3,
                        Classes = { "status-actions" },
                        [!IsVisibleProperty] = new Binding("HasPack"),
                        Children =
                        {
                            HistoryButton("UndoCommand", "Document.CanUndo", "Document.UndoText", "Undo", "Solnolio.Icon.Undo"),
                            HistoryButton("RedoCommand", "Document.CanRedo", "Document.RedoText", "Redo", "Solnolio.Icon.Redo"),
                        },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 4,
                        Classes = { "small" },
                        [!TextBlock.TextProperty] = new Binding("Document.IsDirty") { Converter = Converters.SavedText, FallbackValue = "" },
                    },
                },
            },
        };

        // Dialog layer over the whole window
        var dialogCard = new Border
        {
            Classes = { "dialog-card" },
            Child = new DialogHost { [!DataContextProperty] = new Binding("Dialog") },
        };
        dialogCard.BindClass("wide", new Binding("Dialog.IsWide") { FallbackValue = false }, null!);

        DialogLayer = new Border
        {
            Name = "DialogLayer",
            [Grid.RowSpanProperty] = 3,
            Classes = { "dialog-backdrop" },
            [!IsVisibleProperty] = new Binding("HasDialog"),
            Child = dialogCard,
        };

        Content = new UiScaler
        {
            [!UiScaler.ScaleProperty] = new Binding("SettingsPage.Scale"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children = { Bar, body, statusBar, DialogLayer },
            },
        };

        var scope = new NameScope();
        scope.Register("Bar", Bar);
        scope.Register("Picker", Picker);
        scope.Register("PackMenu", PackMenu);
        scope.Register("PickerName", PickerName);
        scope.Register("DialogLayer", DialogLayer);
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>A window-wide shortcut bound to a command on the view model.</summary>
    private KeyBinding Shortcut(string gesture, string command, string? parameter = null)
    {
        var binding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        // A KeyBinding has no data context of its own, so the binding is sourced from this view
        // and walks its DataContext. For example, "Divisions.NewDivisionCommand" reads
        // DataContext.Divisions.NewDivisionCommand and follows DataContext changes.
        binding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + command) { Source = this });
        // The parameter is passed as a string, e.g. "2" for Ctrl+D3.
        if (parameter != null)
            binding.CommandParameter = parameter;
        return binding;
    }

    /// <summary>
    /// Yields null when there is no application, the key is missing or the resource isn't a
    /// Geometry; the icon then draws nothing.
    /// </summary>
    private static Geometry? Resource(string key) => Application.Current?.FindResource(key) as Geometry;

    private static ListBoxItem SectionItem(string tip, string icon, string label, params Control[] badges)
    {
        var row = new StackPanel
        {
            Classes = { "navitem" },
            Children =
            {
                new Icon { Data = Resource(icon) },
                new Collapser { Child = new TextBlock { Text = label } },
            },
        };
        // Badges follow the label. The Issues item passes two, and their bindings show the warning
        // badge only when the error count is zero.
        row.Children.AddRange(badges);
        return new ListBoxItem { [ToolTip.TipProperty] = tip, Content = row };
    }

    /// <summary>
    /// The shortcut text is display only; the gesture itself is registered by Shortcut.
    /// </summary>
    private static Button MenuRow(string command, string icon, string label, string shortcut) => new()
    {
        Classes = { "menu-row" },
        [!Button.CommandProperty] = new Binding(command),
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new Icon { Data = Resource(icon) },
                new TextBlock { [Grid.ColumnProperty] = 1, Text = label, Margin = new Thickness(10, 0, 0, 0) },
                new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "small" }, Text = shortcut, Margin = new Thickness(24, 0, 0, 0) },
            },
        },
    };

    private static Button WelcomeButton(string style, string command, string icon, string label) => new()
    {
        Classes = { style },
        [!Button.CommandProperty] = new Binding(command),
        Content = new StackPanel
        {
            Classes = { "navitem" },
            Children =
            {
                new Icon { Data = Resource(icon) },
                new TextBlock { Text = label, Margin = new Thickness(8, 0, 0, 0) },
            },
        },
    };

    /// <summary>
    /// Disabled by the false fallback while no document is open.
    /// </summary>
    private static Button HistoryButton(string command, string canRun, string tip, string name, string icon) => new()
    {
        Classes = { "flat", "status-button" },
        [!Button.CommandProperty] = new Binding(command),
        [!IsEnabledProperty] = new Binding(canRun) { FallbackValue = false },
        [!ToolTip.TipProperty] = new Binding(tip) { FallbackValue = "" },
        [AutomationProperties.NameProperty] = name,
        Content = new Icon { Data = Resource(icon), Size = 14 },
    };

    /// <summary>A section view: its own view model as data context, shown while the main view
    /// model has that section selected.</summary>
    private static Control SectionView(Control view, string viewModel, string isShown)
    {
        view[!DataContextProperty] = new Binding(viewModel);
        // The lookup climbs to the enclosing UserControl, so the flag is read from the main view
        // model rather than the section's own one.
        view[!IsVisibleProperty] = new Binding("DataContext." + isShown)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };
        return view;
    }
}
