#pragma warning disable CS1591
namespace CompiledAvaloniaXaml {
    public partial class fs
    {
        private partial class XamlClosure_6
        {
            public static object Build_9(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = parent.IntermediateRoot = new global::Avalonia.Controls.Grid();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).BeginInit();
                var __root = (global::Avalonia.Controls.Grid)__that;
                parent.PushParent(__root);
                var __parent = __that;
                var __that0 = __root;
                {
                    var __that1 = __root;
                    {
                        var __that2 = new global::Avalonia.Controls.ColumnDefinitions();
                        __that2.Capacity = 4;
                        __that2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                        __that2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(110, global::Avalonia.Controls.GridUnitType.Pixel)));
                        __that2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(2, global::Avalonia.Controls.GridUnitType.Star)));
                        __that2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                        __that1.ColumnDefinitions = __that2;
                    };
                    __that1.ColumnSpacing = 8D;
                    __that1.Margin = new global::Avalonia.Thickness(0D, 0D, 0D, 6D);
                    global::Avalonia.Controls.Controls children = __that0.Children;
                    {
                        var __that3 = new global::Avalonia.Controls.TextBox();
                        ((global::System.ComponentModel.ISupportInitialize)(__that3)).BeginInit();
                        children.Add(__that3);
                        var __parent0 = __that3;
                        var __root0 = __that3;
                        parent.PushParent(__parent0);
                        var __parent1 = __root0;
                        var __that4 = __root0;
                        var __property = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() { Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bhv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build() };
                        parent.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding1 = __binding.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        __that4.Bind(__property, __binding1);
                        __root0.PlaceholderText = "Name";
                        parent.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(__that3)).EndInit();
                    }
                    {
                        var __that5 = new global::Avalonia.Controls.TextBox();
                        ((global::System.ComponentModel.ISupportInitialize)(__that5)).BeginInit();
                        children.Add(__that5);
                        var __parent0 = __that5;
                        var __root0 = __that5;
                        parent.PushParent(__parent0);
                        var __parent1 = __root0;
                        var __that6 = __root0;
                        global::Avalonia.Controls.Grid.SetColumn(__parent1, 1);
                        var __that7 = __root0;
                        {
                            var __that8 = __root0;
                            __that8.Classes.Add("mono");
                        };
                        var __that9 = __root0;
                        var __property0 = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() { Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bhy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build(), UpdateSourceTrigger = global::Avalonia.Data.UpdateSourceTrigger.LostFocus };
                        parent.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding10 = __binding0.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        __that9.Bind(__property0, __binding10);
                        __root0.PlaceholderText = "Language";
                        var __binding2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() { Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bia(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build() };
                        parent.ProvideTargetProperty = global::Avalonia.Controls.ToolTip.TipProperty;
                        var __binding11 = __binding2.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        XamlDynamicSetters.cva(__root0, __binding11);
                        parent.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(__that5)).EndInit();
                    }
                    {
                        var __that10 = new global::Avalonia.Controls.TextBox();
                        ((global::System.ComponentModel.ISupportInitialize)(__that10)).BeginInit();
                        children.Add(__that10);
                        var __parent0 = __that10;
                        var __root0 = __that10;
                        parent.PushParent(__parent0);
                        var __parent1 = __root0;
                        var __that11 = __root0;
                        global::Avalonia.Controls.Grid.SetColumn(__parent1, 2);
                        var __that12 = __root0;
                        var __that13 = __root0;
                        var __property1 = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() { Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bid(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build() };
                        parent.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
                        var __binding4 = __binding3.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        __that13.Bind(__property1, __binding4);
                        __root0.PlaceholderText = "Notes";
                        parent.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(__that10)).EndInit();
                    }
                    {
                        var __that14 = new global::Avalonia.Controls.Button();
                        ((global::System.ComponentModel.ISupportInitialize)(__that14)).BeginInit();
                        children.Add(__that14);
                        var __parent0 = __that14;
                        var __root0 = __that14;
                        parent.PushParent(__parent0);
                        var __parent1 = __root0;
                        var __that15 = __root0;
                        global::Avalonia.Controls.Grid.SetColumn(__parent1, 3);
                        var __that16 = __root0;
                        global::Avalonia.Controls.ToolTip.SetTip(__that16, "Remove this name");
                        global::Avalonia.Automation.AutomationProperties.SetName(__that16, "Remove name");
                        var __that17 = __root0;
                        var __that18 = __root0;
                        {
                            var __that19 = __root0;
                            __that19.Classes.Add("flat");
                            __that19.Classes.Add("square");
                            __that19.Classes.Add("danger");
                        };
                        var __that20 = __root0;
                        var __property2 = global::Avalonia.Controls.Button.CommandProperty;
                        var __binding5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() { Path = new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bif(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build() };
                        parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                        var __binding6 = __binding5.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        __that20.Bind(__property2, __binding6);
                        {
                            var __that21 = new global::Ralnelor.Controls.Icon();
                            ((global::System.ComponentModel.ISupportInitialize)(__that21)).BeginInit();
                            __that18.Content = __that21;
                            var __parent00 = __that21;
                            var __root00 = __that21;
                            parent.PushParent(__parent00);
                            var __parent10 = __root00;
                            var __that22 = __root00;
                            var __binding7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Solnolio.Icon.Trash");
                            parent.ProvideTargetProperty = global::Ralnelor.Controls.Icon.DataProperty;
                            var __value = __binding7.ProvideValue(parent);
                            parent.ProvideTargetProperty = null;
                            XamlDynamicSetters.cuy(__that22, __value);
                            __root00.Size = 14D;
                            parent.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)(__that21)).EndInit();
                        }
                        parent.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(__that14)).EndInit();
                    }
                    parent.PopParent();
                }
                ((global::System.ComponentModel.ISupportInitialize)(__that)).EndInit();
                return __that;
            }
        }
        internal class gf : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gf();
        }
        private class XamlClosure_7
        {
            public static unsafe object Build_1(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = new global::Avalonia.Styling.ControlTheme();
                var __parent = __that;
                parent.PushParent(__parent);
                __parent.TargetType = typeof(global::Avalonia.Controls.Primitives.Thumb);
                var __that1 = __that;
                var __that2 = __that;
                var __that3 = __that;
                {
                    var __that4 = new global::Avalonia.Styling.Setter();
                    __that4.Property = global::Avalonia.Layout.Layoutable.WidthProperty;
                    __that4.Value = 18D;
                    __that3.Add(__that4);
                }
                {
                    var __that5 = new global::Avalonia.Styling.Setter();
                    __that5.Property = global::Avalonia.Layout.Layoutable.HeightProperty;
                    __that5.Value = 18D;
                    __that2.Add(__that5);
                }
                {
                    var __that6 = new global::Avalonia.Styling.Setter();
                    __that6.Property = global::Avalonia.Input.InputElement.CursorProperty;
                    __that6.Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.BottomRightCorner);
                    __that1.Add(__that6);
                }
                {
                    var __that7 = new global::Avalonia.Styling.Setter();
                    __that7.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                    __that7.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u);
                    __that1.Add(__that7);
                }
                {
                    var __that8 = new global::Avalonia.Styling.Setter();
                    parent.PushParent(__that8);
                    __that8.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                    var __that9 = __that8;
                    var __binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Solnolio.Brush.TextMuted");
                    parent.ProvideTargetProperty = XamlIlHelpers.bii();
                    var __binding1 = __binding.ProvideValue(parent);
                    parent.ProvideTargetProperty = null;
                    __that9.Value = __binding1;
                    parent.PopParent();
                    __that1.Add(__that8);
                }
                {
                    var __that10 = new global::Avalonia.Styling.Setter();
                    parent.PushParent(__that10);
                    __that10.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                    var __that11 = __that10;
                    var __that12 = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                    var __parent0 = __that12;
                    parent.PushParent(__parent0);
                    __parent0.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&Build_2), parent);
                    parent.PopParent();
                    __that11.Value = __that12;
                    parent.PopParent();
                    __that1.Add(__that10);
                }
                {
                    var __that13 = new global::Avalonia.Styling.Style();
                    var __parent0 = __that13;
                    parent.PushParent(__parent0);
                    __parent0.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover");
                    var __that14 = __that13;
                    var __that15 = __that13;
                    {
                        var __that16 = new global::Avalonia.Styling.Setter();
                        parent.PushParent(__that16);
                        __that16.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                        var __that17 = __that16;
                        var __binding2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Solnolio.Brush.Text");
                        parent.ProvideTargetProperty = XamlIlHelpers.bii();
                        var __binding3 = __binding2.ProvideValue(parent);
                        parent.ProvideTargetProperty = null;
                        __that17.Value = __binding3;
                        parent.PopParent();
                        __that15.Add(__that16);
                    }
                    parent.PopParent();
                    __that1.Add(__that13);
                }
                parent.PopParent();
                return __that;
            }
            public static XamlIlContext.Context<global::Avalonia.Styling.Styles> CreateContext(global::System.IServiceProvider sp)
            {
                var context = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(sp, new object[] { gf.Singleton }, "avares://Ralnelor/Themes/Styles.axaml");
                if (sp is not null && sp.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) is global::Avalonia.Markup.Xaml.IRootObjectProvider service)
                {
                    var rootProvider = service;
                    var rootInstance = rootProvider.RootObject;
                    context.RootObject = (global::Avalonia.Styling.Styles)rootInstance;
                }
                return context;
            }
            public static object Build_2(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = parent.IntermediateRoot = new global::Avalonia.Controls.Border();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).BeginInit();
                var __root = (global::Avalonia.Controls.Border)__that;
                parent.PushParent(__root);
                var __parent = __that;
                var __that0 = __root;
                var __that1 = __root;
                var __binding = new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
                var __binding1 = __binding.ProvideValue();
                __that1.Bind(global::Avalonia.Controls.Border.BackgroundProperty, __binding1);
                var __that2 = __root;
                {
                    var __that3 = new global::Ralnelor.Controls.Icon();
                    ((global::System.ComponentModel.ISupportInitialize)(__that3)).BeginInit();
                    __that2.Child = __that3;
                    var __parent0 = __that3;
                    var __root0 = __that3;
                    parent.PushParent(__parent0);
                    var __parent1 = __root0;
                    var __that4 = __root0;
                    var __that5 = __root0;
                    var __property = global::Ralnelor.Controls.Icon.DataProperty;
                    var __binding2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Solnolio.Icon.ResizeGrip");
                    parent.ProvideTargetProperty = global::Ralnelor.Controls.Icon.DataProperty;
                    var __binding3 = __binding2.ProvideValue(parent);
                    parent.ProvideTargetProperty = null;
                    __that5.Bind(__property, __binding3);
                    __that4.SetValue(global::Ralnelor.Controls.Icon.SizeProperty, 18D, global::Avalonia.Data.BindingPriority.Template);
                    parent.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(__that3)).EndInit();
                }
                parent.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).EndInit();
                return __that;
            }
            public static object Build_3(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = parent.IntermediateRoot = new global::Avalonia.Controls.Border();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).BeginInit();
                var __root = (global::Avalonia.Controls.Border)__that;
                parent.PushParent(__root);
                var __parent = __that;
                var __that0 = __root;
                var __that1 = __root;
                __that1.SetValue(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                var __that2 = __root;
                {
                    var __that3 = new global::Avalonia.Controls.Border();
                    ((global::System.ComponentModel.ISupportInitialize)(__that3)).BeginInit();
                    __that2.Child = __that3;
                    var __parent0 = __that3;
                    var __root0 = __that3;
                    parent.PushParent(__parent0);
                    var __parent1 = __root0;
                    var __that4 = __root0;
                    var __that5 = __root0;
                    var __that6 = __root0;
                    __that6.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 1D, global::Avalonia.Data.BindingPriority.Template);
                    var __that7 = __root0;
                    var __property = global::Avalonia.Controls.Border.BackgroundProperty;
                    var __binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Solnolio.Brush.Border");
                    parent.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                    var __binding4 = __binding.ProvideValue(parent);
                    parent.ProvideTargetProperty = null;
                    __that7.Bind(__property, __binding4);
                    __that6.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                    parent.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(__that3)).EndInit();
                }
                parent.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).EndInit();
                return __that;
            }
            public static object Build_4(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = parent.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).EndInit();
                return __that;
            }
            public static object Build_5(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                var __that = parent.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)(__that)).BeginInit();
                var __that0 = (global::Avalonia.AvaloniaObject)__that;
                __that0.SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                var __that1 = (global::Avalonia.AvaloniaObject)__that;
                __that1.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 4D, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(__that)).EndInit();
                return __that;
            }
        }
        internal class gg : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gg();
        }
        private class XamlClosure_8
        {
            public static object Build_1(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                return new global::Avalonia.Media.FontFamily(((global::Avalonia.Markup.Xaml.IUriContext)parent).BaseUri, "fonts:Inter#Inter");
            }
            public static XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider sp)
            {
                var context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(sp, new object[] { gg.Singleton }, "avares://Ralnelor/Themes/Tokens.axaml");
                if (sp is not null && sp.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) is global::Avalonia.Markup.Xaml.IRootObjectProvider service)
                {
                    var rootProvider = service;
                    var rootInstance = rootProvider.RootObject;
                    context.RootObject = (global::Avalonia.Controls.ResourceDictionary)rootInstance;
                }
                return context;
            }
            public static object Build_2(global::System.IServiceProvider sp)
            {
                var parent = CreateContext(sp);
                return new global::Avalonia.Media.FontFamily(((global::Avalonia.Markup.Xaml.IUriContext)parent).BaseUri, "avares://Ralnelor/Assets/Fonts/SourceSerif4#Source Serif 4");
            }
        }
        internal class gh : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gh();
        }
        internal class gi : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gi();
        }
        internal class gj : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gj();
        }
        internal class gk : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gk();
        }
        internal class gl : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gl();
        }
        internal class gm : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gm();
        }
        internal class gn : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new gn();
        }
    }
}
#pragma warning restore CS1591
