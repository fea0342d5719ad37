/*
 * Builds the visual tree for one event row of the division editor in code. The row is a bordered
 * vertical stack holding three parts: a header grid with the date box, the event-type combo, the
 * type help text and the remove button; a two-row grid of From and To id-list editors; and a
 * multiline notes box. Nearly every binding reads or writes a property of the row's data context,
 * cast to EventRow. The one exception is the list of event types, which comes from the nearest
 * enclosing DivisionEditor so every row offers the same choices. Each element is created, opened
 * with BeginInit, attached to its parent, configured, and then closed with EndInit.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Controls;
using Ralnelor.Core.Model;
using Ralnelor.ViewModels;

namespace Ralnelor.Views
{
    public partial class DivisionEditor : UserControl
    {
        private partial class RowTemplates
        {
            /// <summary>
            /// Returns the outer Border. The service provider is handed to every ProvideValue call
            /// so each compiled binding resolves against this template's context. The same provider
            /// also goes to the type combo's item template.
            /// </summary>
            public static Control BuildEventRow(IServiceProvider prov)
            {
                var row = new Border();
                // Starts batched initialization of the row; the matching EndInit just before the
                // return completes it after all children exist.
                row.BeginInit();
                row.Classes.Add("editor-row");
                {
                    var rowStack = new StackPanel();
                    rowStack.BeginInit();
                    row.Child = rowStack;
                    rowStack.Spacing = 6d;
                    {
                        var grid = new Grid();
                        grid.BeginInit();
                        rowStack.Children.Add(grid);
                        // Sets four columns: 130 px for the date, 190 px for the type combo, a
                        // star column for the help text, and an auto column for the remove button.
                        // For example, in a 600 px row with three 8 px gaps, the help text gets
                        // 600 − 130 − 190 − 24 − (button width).
                        grid.ColumnDefinitions = new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(190, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                        };
                        grid.ColumnSpacing = 8d;
                        {
                            var dateBox = new TextBox();
                            dateBox.BeginInit();
                            grid.Children.Add(dateBox);
                            // Binds two-way through the setter lambda. The LostFocus trigger means
                            // EventRow.Date is written only when the box loses focus, so the
                            // source receives a finished entry rather than every keystroke.
                            dateBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Date", static obj => ((EventRow)obj).Date, static (obj, val) => ((EventRow)obj).Date = (string)val, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                            {
                                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                            }.ProvideValue(prov));
                            // The accessor has no setter, so this binding is one-way. It adds the
                            // "bad" style class to the date box while DateIsBad is true and
                            // removes it when it turns false.
                            dateBox.BindClass("bad", new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("DateIsBad", static obj => ((EventRow)obj).DateIsBad, null, typeof(bool)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov), null);
                            dateBox.PlaceholderText = "Date";
                            // The tooltip shows DateError, so hovering the box explains why the
                            // date is marked bad.
                            dateBox.Bind(ToolTip.TipProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("DateError", static obj => ((EventRow)obj).DateError, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            dateBox.EndInit();
                        }
                        {
                            // Column index defaults to 0 for the date box, so only the later
                            // controls need an explicit Grid.SetColumn.
                            var typeBox = new ComboBox();
                            typeBox.BeginInit();
                            grid.Children.Add(typeBox);
                            Grid.SetColumn(typeBox, 1);
                            // Ancestor(typeof(DivisionEditor), 0) walks up from the row to the
                            // first DivisionEditor and reads its EventTypes. All rows therefore
                            // share one list instead of each row carrying its own.
                            typeBox.Bind(ItemsControl.ItemsSourceProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(DivisionEditor), 0).Property(new ClrPropertyInfo("EventTypes", static obj => ((DivisionEditor)obj).EventTypes, null, typeof(IReadOnlyList<EventTypeInfo>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            // Binds two-way, so picking an item writes EventRow.Type, and a Type
                            // set in code selects that item. The combo shows a selection only when
                            // Type matches an entry of EventTypes.
                            typeBox.Bind(SelectingItemsControl.SelectedItemProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Type", static obj => ((EventRow)obj).Type, static (obj, val) => ((EventRow)obj).Type = (EventTypeInfo)val, typeof(EventTypeInfo)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            typeBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                            // TypeHelp is used twice: as the combo's tooltip and as the visible
                            // text in the star column.
                            typeBox.Bind(ToolTip.TipProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("TypeHelp", static obj => ((EventRow)obj).TypeHelp, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            // The template ignores both lambda arguments and calls
                            // BuildEventTypeItem with the same provider. Each item control
                            // therefore picks up its EventTypeInfo through its DataContext.
                            typeBox.ItemTemplate = new FuncDataTemplate<EventTypeInfo>((_, _) => BuildEventTypeItem(prov));
                            typeBox.EndInit();
                        }
                        {
                            var typeHelp = new TextBlock();
                            typeHelp.BeginInit();
                            grid.Children.Add(typeHelp);
                            Grid.SetColumn(typeHelp, 2);
                            typeHelp.Classes.Add("small-help");
                            typeHelp.Classes.Add("muted");
                            typeHelp.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("TypeHelp", static obj => ((EventRow)obj).TypeHelp, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            typeHelp.VerticalAlignment = VerticalAlignment.Center;
                            // Wrapping lets long help text grow the row's height rather than being
                            // clipped by the star column.
                            typeHelp.TextWrapping = TextWrapping.Wrap;
                            typeHelp.EndInit();
                        }
                        {
                            var removeButton = new Button();
                            removeButton.BeginInit();
                            grid.Children.Add(removeButton);
                            Grid.SetColumn(removeButton, 3);
                            removeButton.Classes.Add("flat");
                            removeButton.Classes.Add("square");
                            removeButton.Classes.Add("danger");
                            // Binds the button to the row's own RemoveCommand. Avalonia's Button
                            // also follows the command's CanExecute for its enabled state.
                            removeButton.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("RemoveCommand", static obj => ((EventRow)obj).RemoveCommand, null, typeof(IRelayCommand)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            ToolTip.SetTip(removeButton, "Remove this event");
                            // The button's only content is an icon, so this name gives assistive
                            // technology readable text.
                            AutomationProperties.SetName(removeButton, "Remove event");
                            {
                                var trashIcon = new Icon();
                                trashIcon.BeginInit();
                                removeButton.Content = trashIcon;
                                // GetResourceObservable resolves the icon geometry from resources
                                // reachable from the icon itself. The bound Data updates if that
                                // resource changes, for example on a theme switch.
                                trashIcon.Bind(Icon.DataProperty, trashIcon.GetResourceObservable("Solnolio.Icon.Trash"));
                                trashIcon.Size = 14d;
                                trashIcon.EndInit();
                            }
                            removeButton.EndInit();
                        }
                        grid.EndInit();
                    }
                    {
                        var linksGrid = new Grid();
                        linksGrid.BeginInit();
                        rowStack.Children.Add(linksGrid);
                        // Uses a 50 px label column and a star column for the editors. The two
                        // auto rows size to the From and To editors' heights.
                        linksGrid.ColumnDefinitions = new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(50, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                        };
                        linksGrid.RowDefinitions = new RowDefinitions
                        {
                            new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                            new RowDefinition(new GridLength(0, GridUnitType.Auto))
                        };
                        linksGrid.ColumnSpacing = 8d;
                        linksGrid.RowSpacing = 4d;
                        {
                            var fromLabel = new TextBlock();
                            fromLabel.BeginInit();
                            // With no row or column set, the label sits at row 0, column 0.
                            linksGrid.Children.Add(fromLabel);
                            fromLabel.Classes.Add("detail-label");
                            fromLabel.Text = "From";
                            fromLabel.VerticalAlignment = VerticalAlignment.Center;
                            fromLabel.EndInit();
                        }
                        {
                            var fromList = new IdListEditor();
                            fromList.BeginInit();
                            linksGrid.Children.Add(fromList);
                            Grid.SetColumn(fromList, 1);
                            // The editor's DataContext becomes the From list itself, not the
                            // EventRow, so IdListEditor works directly on the list. Because the
                            // accessor has no setter, replacing the list is one-way from EventRow.
                            fromList.Bind(StyledElement.DataContextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("From", static obj => ((EventRow)obj).From, null, typeof(IReadOnlyList<string>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            fromList.EndInit();
                        }
                        {
                            var toLabel = new TextBlock();
                            toLabel.BeginInit();
                            linksGrid.Children.Add(toLabel);
                            // Row 1, column 0 places the "To" label under "From".
                            Grid.SetRow(toLabel, 1);
                            toLabel.Classes.Add("detail-label");
                            toLabel.Text = "To";
                            toLabel.VerticalAlignment = VerticalAlignment.Center;
                            toLabel.EndInit();
                        }
                        {
                            var toList = new IdListEditor();
                            toList.BeginInit();
                            linksGrid.Children.Add(toList);
                            Grid.SetRow(toList, 1);
                            Grid.SetColumn(toList, 1);
                            // Mirrors the From editor in row 1, with the To list as its
                            // DataContext.
                            toList.Bind(StyledElement.DataContextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("To", static obj => ((EventRow)obj).To, null, typeof(IReadOnlyList<string>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            toList.EndInit();
                        }
                        linksGrid.EndInit();
                    }
                    {
                        var notesBox = new TextBox();
                        notesBox.BeginInit();
                        rowStack.Children.Add(notesBox);
                        // Binds two-way without the LostFocus trigger used for Date, so Notes
                        // follows the TextBox default update timing.
                        notesBox.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Notes", static obj => ((EventRow)obj).Notes, static (obj, val) => ((EventRow)obj).Notes = (string)val, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                        notesBox.PlaceholderText = "Notes";
                        // AcceptsReturn makes Enter insert a newline instead of being passed on,
                        // so notes can span several lines.
                        notesBox.AcceptsReturn = true;
                        notesBox.TextWrapping = TextWrapping.Wrap;
                        notesBox.EndInit();
                    }
                    // Closes the stack's initialization only after the header grid, the links grid
                    // and the notes box have all been added.
                    rowStack.EndInit();
                }
                row.EndInit();
                // The returned Border gets its data context from wherever the caller places it,
                // and every EventRow-based binding above resolves against that context.
                return row;
            }
        }
    }
}
