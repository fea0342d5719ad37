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
using Row = Ralnelor.ViewModels.EventRow;

namespace Ralnelor.Views
{
    public partial class DivisionEditor : UserControl
    {
        private partial class RowTemplates
        {
            public static Control BuildEventRow(IServiceProvider prov)
            {
                var instance = new Border();
                instance.BeginInit();
                instance.Classes.Add("editor-row");
                {
                    var instance1 = new StackPanel();
                    instance1.BeginInit();
                    instance.Child = instance1;
                    instance1.Spacing = 6d;
                    {
                        var instance2 = new Grid();
                        instance2.BeginInit();
                        instance1.Children.Add(instance2);
                        instance2.ColumnDefinitions = new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(190, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                        };
                        instance2.ColumnSpacing = 8d;
                        {
                            var instance3 = new TextBox();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            instance3.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Date", static obj => ((Row)obj).Date, static (obj, val) => ((Row)obj).Date = (string)val, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                            {
                                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                            }.ProvideValue(prov));
                            instance3.BindClass("bad", new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("DateIsBad", static obj => ((Row)obj).DateIsBad, null, typeof(bool)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov), null);
                            instance3.PlaceholderText = "Date";
                            instance3.Bind(ToolTip.TipProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("DateError", static obj => ((Row)obj).DateError, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new ComboBox();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetColumn(instance3, 1);
                            instance3.Bind(ItemsControl.ItemsSourceProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(DivisionEditor), 0).Property(new ClrPropertyInfo("EventTypes", static obj => ((DivisionEditor)obj).EventTypes, null, typeof(IReadOnlyList<EventTypeInfo>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.Bind(SelectingItemsControl.SelectedItemProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Type", static obj => ((Row)obj).Type, static (obj, val) => ((Row)obj).Type = (EventTypeInfo)val, typeof(EventTypeInfo)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.HorizontalAlignment = HorizontalAlignment.Stretch;
                            instance3.Bind(ToolTip.TipProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("TypeHelp", static obj => ((Row)obj).TypeHelp, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.ItemTemplate = new FuncDataTemplate<EventTypeInfo>((_, _) => BuildEventTypeItem(prov));
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new TextBlock();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetColumn(instance3, 2);
                            instance3.Classes.Add("small-help");
                            instance3.Classes.Add("muted");
                            instance3.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("TypeHelp", static obj => ((Row)obj).TypeHelp, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.VerticalAlignment = VerticalAlignment.Center;
                            instance3.TextWrapping = TextWrapping.Wrap;
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new Button();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetColumn(instance3, 3);
                            instance3.Classes.Add("flat");
                            instance3.Classes.Add("square");
                            instance3.Classes.Add("danger");
                            instance3.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("RemoveCommand", static obj => ((Row)obj).RemoveCommand, null, typeof(IRelayCommand)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            ToolTip.SetTip(instance3, "Remove this event");
                            AutomationProperties.SetName(instance3, "Remove event");
                            {
                                var instanceX = new Icon();
                                instanceX.BeginInit();
                                instance3.Content = instanceX;
                                instanceX.Bind(Icon.DataProperty, instanceX.GetResourceObservable("Solnolio.Icon.Trash"));
                                instanceX.Size = 14d;
                                instanceX.EndInit();
                            }
                            instance3.EndInit();
                        }
                        instance2.EndInit();
                    }
                    {
                        var instance2 = new Grid();
                        instance2.BeginInit();
                        instance1.Children.Add(instance2);
                        instance2.ColumnDefinitions = new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(50, GridUnitType.Pixel)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                        };
                        instance2.RowDefinitions = new RowDefinitions
                        {
                            new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                            new RowDefinition(new GridLength(0, GridUnitType.Auto))
                        };
                        instance2.ColumnSpacing = 8d;
                        instance2.RowSpacing = 4d;
                        {
                            var instance3 = new TextBlock();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            instance3.Classes.Add("detail-label");
                            instance3.Text = "From";
                            instance3.VerticalAlignment = VerticalAlignment.Center;
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new IdListEditor();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetColumn(instance3, 1);
                            instance3.Bind(StyledElement.DataContextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("From", static obj => ((Row)obj).From, null, typeof(IReadOnlyList<string>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new TextBlock();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetRow(instance3, 1);
                            instance3.Classes.Add("detail-label");
                            instance3.Text = "To";
                            instance3.VerticalAlignment = VerticalAlignment.Center;
                            instance3.EndInit();
                        }
                        {
                            var instance3 = new IdListEditor();
                            instance3.BeginInit();
                            instance2.Children.Add(instance3);
                            Grid.SetRow(instance3, 1);
                            Grid.SetColumn(instance3, 1);
                            instance3.Bind(StyledElement.DataContextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("To", static obj => ((Row)obj).To, null, typeof(IReadOnlyList<string>)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                            instance3.EndInit();
                        }
                        instance2.EndInit();
                    }
                    {
                        var instance2 = new TextBox();
                        instance2.BeginInit();
                        instance1.Children.Add(instance2);
                        instance2.Bind(TextBox.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(new ClrPropertyInfo("Notes", static obj => ((Row)obj).Notes, static (obj, val) => ((Row)obj).Notes = (string)val, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(prov));
                        instance2.PlaceholderText = "Notes";
                        instance2.AcceptsReturn = true;
                        instance2.TextWrapping = TextWrapping.Wrap;
                        instance2.EndInit();
                    }
                    instance1.EndInit();
                }
                instance.EndInit();
                return instance;
            }
        }
    }
}
