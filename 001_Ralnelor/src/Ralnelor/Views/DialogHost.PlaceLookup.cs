/*
 * Builds the place-lookup dialog in code and binds each part to properties and commands of its
 * inherited DataContext, so the view model drives everything and this code only arranges controls.
 * A search runs from the Search button or from Enter in the query box, a progress bar shows while
 * IsSearching is true, and any Message appears under the search row. Results fill a list whose
 * selection is written back to Chosen. That selection decides whether the boundary options appear,
 * and Cancel or "Use this place" closes the flow through the view model's commands.
 */
using Ralnelor.Controls;
using Ralnelor.ViewModels;
using Ralnelor.Core.Online;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Net.Http;
using Avalonia.Controls.Shapes;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Immutable;
using System.Security.Cryptography;

namespace Ralnelor.Views;

public partial class DialogHost : UserControl
{
    /// <summary>
    /// Returns the root panel. No DataContext is set here, so every binding path is read against
    /// whatever DataContext the panel inherits once it is placed in the host.
    /// </summary>
    private Control BuildPlaceLookupDialog()
    {
        var dialog = new StackPanel();
        dialog.Classes.Add("dialog");

        var title = new TextBlock();
        dialog.Children.Add(title);
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.TextWrapping = TextWrapping.Wrap;

        var searchRow = new Grid();
        dialog.Children.Add(searchRow);
        // The query box takes the remaining width, and the country option and the Search button
        // size to their content.
        searchRow.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
        searchRow.ColumnSpacing = 8;

        var query = new TextBox();
        searchRow.Children.Add(query);
        query.Name = "Query";
        query.Bind(TextBox.TextProperty, new Binding("Query"));
        query.PlaceholderText = "Name of the place";
        FocusOnShow.SetIsEnabled(query, true);
        var enterBinding = new KeyBinding();
        enterBinding.Gesture = KeyGesture.Parse("Enter");
        // A KeyBinding is not a control and gets no DataContext of its own. The binding therefore
        // uses the query box as its Source and reaches the same SearchCommand the button uses
        // through that box's DataContext.
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext?.SearchCommand") { Source = query });
        query.KeyBindings.Add(enterBinding);

        var option = new CheckBox();
        searchRow.Children.Add(option);
        Grid.SetColumn(option, 1);
        option.Bind(ToggleButton.IsCheckedProperty, new Binding("OnlyInCountry"));
        option.Bind(ContentControl.ContentProperty, new Binding("OnlyInCountryText"));
        // The country filter is shown only when the view model reports a country to filter by.
        option.Bind(Visual.IsVisibleProperty, new Binding("HasCountry"));

        var search = new Button();
        searchRow.Children.Add(search);
        Grid.SetColumn(search, 2);
        search.Classes.Add("primary");
        search.Bind(Button.CommandProperty, new Binding("SearchCommand"));
        // The leading "!" negates the value, so the button is disabled while a search is running.
        search.Bind(InputElement.IsEnabledProperty, new Binding("!IsSearching"));

        var searchContent = new StackPanel();
        search.Content = searchContent;
        searchContent.Classes.Add("navitem");

        var searchIcon = new Icon();
        searchContent.Children.Add(searchIcon);
        // The icon geometry is looked up by key among the resources visible from this control.
        searchIcon.SetValue(Icon.DataProperty, this.FindResource("Solnolio.Icon.Search"));
        searchIcon.Size = 14;

        var searchText = new TextBlock();
        searchContent.Children.Add(searchText);
        searchText.Text = "Search";
        searchText.Margin = new Thickness(6, 0, 0, 0);

        var progress = new ProgressBar();
        dialog.Children.Add(progress);
        progress.IsIndeterminate = true;
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsSearching"));

        var error = new TextBlock();
        dialog.Children.Add(error);
        error.Classes.Add("muted");
        error.Bind(TextBlock.TextProperty, new Binding("Message"));
        error.TextWrapping = TextWrapping.Wrap;
        // IsNotNull turns the message into a bool, so the text block is visible only when Message
        // is not null.
        error.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = ObjectConverters.IsNotNull });

        var results = new ListBox();
        dialog.Children.Add(results);
        results.Classes.Add("lookup-results");
        results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Results"));
        // Picking a row writes the item to Chosen, and that value drives the boundary panel below.
        results.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Chosen"));
        // The height cap makes a long result list scroll inside the dialog instead of stretching
        // it.
        results.MaxHeight = 300;
        // Both template arguments are ignored. Each row is built fresh, and its bindings read from
        // the GeoResult item it is given as DataContext.
        results.ItemTemplate = new FuncDataTemplate<GeoResult>((_, _) => BuildResultRow());

        var boundary = new StackPanel();
        dialog.Children.Add(boundary);
        boundary.Spacing = 4;
        // When nothing is chosen the path yields null, and TargetNullValue turns that into false,
        // which hides the panel.
        boundary.Bind(Visual.IsVisibleProperty, new Binding("Chosen?.HasBoundary") { TargetNullValue = false });

        var takeBoundary = new CheckBox();
        boundary.Children.Add(takeBoundary);
        takeBoundary.Bind(ToggleButton.IsCheckedProperty, new Binding("TakeBoundary"));
        takeBoundary.Content = "Take the boundary too";

        var boundaryAsFile = new CheckBox();
        boundary.Children.Add(boundaryAsFile);
        boundaryAsFile.Bind(ToggleButton.IsCheckedProperty, new Binding("SaveBoundaryAsFile"));
        // Saving as a file can be toggled only while TakeBoundary is checked, and the option is
        // shown only when CanSaveFile is true.
        boundaryAsFile.Bind(InputElement.IsEnabledProperty, new Binding("TakeBoundary"));
        boundaryAsFile.Bind(Visual.IsVisibleProperty, new Binding("CanSaveFile"));
        boundaryAsFile.Content = "Save the boundary as a file beside the pack (keeps the pack small; recommended)";

        var footer = new Grid();
        dialog.Children.Add(footer);
        // The summary fills the left side and the buttons stay at their natural width on the
        // right.
        footer.ColumnDefinitions = new ColumnDefinitions("*,Auto");

        var summary = new TextBlock();
        footer.Children.Add(summary);
        summary.Classes.Add("small");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.TextWrapping = TextWrapping.Wrap;

        var buttons = new StackPanel();
        footer.Children.Add(buttons);
        Grid.SetColumn(buttons, 1);
        buttons.Classes.Add("dialog-buttons");

        var cancel = new Button();
        buttons.Children.Add(cancel);
        cancel.Classes.Add("outlined");
        cancel.Content = "Cancel";
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));

        var confirm = new Button();
        buttons.Children.Add(confirm);
        confirm.Classes.Add("primary");
        confirm.Content = "Use this place";
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));

        return dialog;
    }

    // One place found: its name and kind, where it lies, and its coordinates.
    private static Control BuildResultRow()
    {
        // The row is static and touches no instance resources. All its text comes from bindings on
        // the row's DataContext, which is the GeoResult item.
        var row = new Grid();
        row.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        row.ColumnSpacing = 10;

        var text = new StackPanel();
        row.Children.Add(text);

        var name = new TextBlock();
        text.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontWeight = FontWeight.Medium;

        // The longer DisplayName wraps beneath the bold name, so the left column can grow taller
        // than the right.
        var where = new TextBlock();
        text.Children.Add(where);
        where.Classes.Add("small");
        where.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        where.TextWrapping = TextWrapping.Wrap;

        // The right column stacks the kind above the coordinates, and both are right-aligned.
        var facts = new StackPanel();
        row.Children.Add(facts);
        Grid.SetColumn(facts, 1);

        var kind = new TextBlock();
        facts.Children.Add(kind);
        kind.Classes.Add("small");
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
        kind.HorizontalAlignment = HorizontalAlignment.Right;

        var coordinates = new TextBlock();
        facts.Children.Add(coordinates);
        coordinates.Classes.Add("small");
        coordinates.Bind(TextBlock.TextProperty, new Binding("CoordinatesText"));
        coordinates.HorizontalAlignment = HorizontalAlignment.Right;

        return row;
    }
}
