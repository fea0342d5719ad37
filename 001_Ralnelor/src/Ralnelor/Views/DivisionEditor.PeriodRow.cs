/*
 * Builds in code the control tree for one period row of the division editor. A bordered stack
 * holds a seven-column grid of inputs, a "Within" caption, a notes panel, a civil-units list and a
 * one-line notes preview. Every control gets its data by binding to the row's DataContext, except
 * the parent picker's choices, which come from the enclosing UserControl. ShowDetails switches
 * between the full notes editor and the trimmed preview. Templates and icons are looked up by
 * resource key, so they appear only once the row is attached to a tree that defines those keys.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Ralnelor.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DivisionEditor : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// Builds a new control tree on every call, so rows share no controls or state with each
        /// other.
        /// </summary>
        public static Control BuildPeriodRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("editor-row");
            // The "open" style class is on the border only while IsOpen is true.
            row.BindClass("open", new Binding("IsOpen"), null);

            var rowStack = new StackPanel();
            rowStack.Spacing = 6.0;
            row.Child = rowStack;

            var grid = new Grid();
            var columns = new ColumnDefinitions();
            // Column indexes 0 to 6 match the Grid.SetColumn calls below. The two star columns
            // split the leftover width equally. For example, at 1000 px wide with two 30 px
            // buttons: 1000 - 48 spacing - 60 auto - 472 fixed = 420, so 210 px each.
            columns.Capacity = 7;
            columns.Add(new ColumnDefinition(new GridLength(116.0, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(116.0, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(240.0, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 8.0;
            rowStack.Children.Add(grid);

            var startBox = new TextBox();
            Grid.SetColumn(startBox, 0);
            // With LostFocus, Start is written to the view model only when the box loses focus, so
            // StartIsBad judges the finished text rather than each keystroke.
            startBox.Bind(TextBox.TextProperty, new Binding("Start") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            startBox.BindClass("bad", new Binding("StartIsBad"), null);
            startBox.PlaceholderText = "Start";
            startBox.Bind(ToolTip.TipProperty, new Binding("DateHint"));
            grid.Children.Add(startBox);

            var endBox = new TextBox();
            Grid.SetColumn(endBox, 1);
            endBox.Bind(TextBox.TextProperty, new Binding("End") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            endBox.BindClass("bad", new Binding("EndIsBad"), null);
            endBox.PlaceholderText = "Still";
            endBox.Bind(ToolTip.TipProperty, new Binding("DateHint"));
            grid.Children.Add(endBox);

            var nameBox = new TextBox();
            Grid.SetColumn(nameBox, 2);
            // Name has no LostFocus trigger, so it uses the default trigger, unlike the date
            // boxes.
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            grid.Children.Add(nameBox);

            var typeBox = new ComboBox();
            Grid.SetColumn(typeBox, 3);
            typeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TypeChoices"));
            typeBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Type"));
            typeBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The template comes from an observable resource lookup, so the box has no item
            // template until the key resolves in its tree.
            typeBox.Bind(ItemsControl.ItemTemplateProperty, typeBox.GetResourceObservable("TypeChoiceTemplate"));
            grid.Children.Add(typeBox);

            var parentBox = new AutoCompleteBox();
            Grid.SetColumn(parentBox, 4);
            parentBox.Bind(AutoCompleteBox.TextProperty, new Binding("ParentText") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            // FindAncestor takes the nearest UserControl above the row, so every row draws on the
            // single DivisionChoices list of the editor's view model.
            parentBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DataContext.DivisionChoices")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // In Custom mode, Pickers.DivisionFilter alone decides which choices match. A prefix
            // length of 1 opens suggestions after the first typed character.
            parentBox.FilterMode = AutoCompleteFilterMode.Custom;
            parentBox.ItemFilter = Pickers.DivisionFilter;
            parentBox.Bind(AutoCompleteBox.ItemTemplateProperty, parentBox.GetResourceObservable("DivisionChoiceTemplate"));
            parentBox.MinimumPrefixLength = 1;
            parentBox.PlaceholderText = "As before";
            // The typed ParentText is the input, while the tooltip shows the resolved ParentName,
            // so the two can differ.
            parentBox.Bind(ToolTip.TipProperty, new Binding("ParentName"));
            parentBox.BindClass("missing", new Binding("ParentMissing"), null);
            grid.Children.Add(parentBox);

            var detailsToggle = new ToggleButton();
            Grid.SetColumn(detailsToggle, 5);
            detailsToggle.Classes.Add("flat");
            detailsToggle.Classes.Add("square");
            // IsChecked binds two-way by default, so clicking the toggle writes ShowDetails. That
            // value shows the notes panel and hides the preview.
            detailsToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowDetails"));
            ToolTip.SetTip(detailsToggle, "Notes and more");
            var optionsIcon = new Icon();
            detailsToggle.Content = optionsIcon;
            optionsIcon.Bind(Icon.DataProperty, optionsIcon.GetResourceObservable("Solnolio.Icon.Options"));
            optionsIcon.Size = 14.0;
            grid.Children.Add(detailsToggle);

            var removeButton = new Button();
            Grid.SetColumn(removeButton, 6);
            removeButton.Classes.Add("flat");
            removeButton.Classes.Add("square");
            removeButton.Classes.Add("danger");
            // The button's enabled state follows RemoveCommand's CanExecute.
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            ToolTip.SetTip(removeButton, "Remove this period");
            // The button shows only an icon, so this gives assistive tools a readable name.
            AutomationProperties.SetName(removeButton, "Remove period");
            var trashIcon = new Icon();
            removeButton.Content = trashIcon;
            trashIcon.Bind(Icon.DataProperty, trashIcon.GetResourceObservable("Solnolio.Icon.Trash"));
            trashIcon.Size = 14.0;
            grid.Children.Add(removeButton);

            var parentLine = new TextBlock();
            // A ParentName of "Kent" displays as "Within: Kent".
            parentLine.Bind(TextBlock.TextProperty, new Binding("ParentName") { StringFormat = "Within: {0}" });
            parentLine.Classes.Add("small");
            parentLine.BindClass("warning", new Binding("ParentMissing"), null);
            parentLine.Margin = new Thickness(2.0, 0.0, 0.0, 0.0);
            rowStack.Children.Add(parentLine);

            var notesPanel = new StackPanel();
            notesPanel.Spacing = 6.0;
            notesPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowDetails"));
            var notesBox = new TextBox();
            notesBox.Bind(TextBox.TextProperty, new Binding("Notes"));
            notesBox.PlaceholderText = "What changed, and the source";
            notesBox.AcceptsReturn = true;
            notesBox.TextWrapping = TextWrapping.Wrap;
            notesBox.Classes.Add("multiline");
            notesPanel.Children.Add(notesBox);
            rowStack.Children.Add(notesPanel);

            var civilPanel = new StackPanel();
            civilPanel.Spacing = 4.0;
            // ShowsWithin is independent of ShowDetails, so the civil list can show while the
            // notes are collapsed.
            civilPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowsWithin"));
            var civilLabel = new TextBlock();
            civilLabel.Classes.Add("small");
            civilLabel.Text = "Civil units it lay within (church units)";
            civilPanel.Children.Add(civilLabel);
            var civilList = new IdListEditor();
            // Setting DataContext to Within makes the list editor's own bindings resolve against
            // that object, not against the period row.
            civilList.Bind(StyledElement.DataContextProperty, new Binding("Within"));
            civilPanel.Children.Add(civilList);
            rowStack.Children.Add(civilPanel);

            var notesPreview = new TextBlock();
            notesPreview.Classes.Add("small-help");
            notesPreview.Classes.Add("muted");
            notesPreview.Bind(TextBlock.TextProperty, new Binding("Notes"));
            // The "!" negates ShowDetails, so the preview and the notes panel are never visible
            // together. Both read Notes, and the preview shows at most one line, cut with an
            // ellipsis.
            notesPreview.Bind(Visual.IsVisibleProperty, new Binding("!ShowDetails"));
            notesPreview.TextTrimming = TextTrimming.CharacterEllipsis;
            notesPreview.MaxLines = 1;
            rowStack.Children.Add(notesPreview);

            return row;
        }
    }
}
