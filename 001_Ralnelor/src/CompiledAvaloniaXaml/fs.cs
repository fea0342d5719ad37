/*
 * Builds resource values for compiled Avalonia styles. XamlClosure_5 parses fixed path strings
 * into StreamGeometry objects. XamlClosure_6 creates a monospace FontFamily and DataTemplates
 * whose controls are built later, when a template is applied. Each builder first creates a context
 * from the parent stack provider it receives; in XamlClosure_6 that context carries the ge
 * singleton and takes its root object from the provider when one is offered. Inside the control
 * builders, each child is added to its panel, pushed as the current parent, configured and bound,
 * then popped, so the context's parent stack ends as it began.
 */
using System;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
#nullable disable
namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class fs
    {
        partial class XamlClosure_5
        {
            /// <summary>
            /// Parses absolute moves (M), lines (L), vertical lines (V) and a close (Z) into a new
            /// StreamGeometry. The first figure is a closed six-point outline; each M after the Z
            /// starts a separate open figure. Coordinates in this closure's paths stay between 3
            /// and 21.
            /// </summary>
            public static object Build_3(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M12,3.5 L20,7.5 V16.5 L12,20.5 L4,16.5 V7.5 Z M4,7.5 L12,11.5 L20,7.5 M12,11.5 V20.5");
            }
            /// <summary>
            /// Three figures. The first is a closed four-point shape through (12,4), (20,8),
            /// (12,12) and (4,8). The next two are open three-point polylines with the same x
            /// values, shifted down 4 and then 8 units.
            /// </summary>
            public static object Build_4(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M12,4 L20,8 L12,12 L4,8 Z M4,12 L12,16 L20,12 M4,16 L12,20 L20,16");
            }
            /// <summary>
            /// C is a cubic Bézier given as two control points and an end point. Two curves take
            /// the outline from (19,11.5) down to (12,20.5) and back up to (5,11.5), and Z closes
            /// it at (12,3.5). A separate open two-segment polyline follows.
            /// </summary>
            public static object Build_5(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M12,3.5 L19,6.5 V11.5 C19,15.8 16,18.8 12,20.5 C8,18.8 5,15.8 5,11.5 V6.5 Z M8.8,12 L11.2,14.4 L15.4,9.8");
            }
            /// <summary>
            /// Lowercase a is a relative arc. From (3.5,12) the first arc ends 17 units right at
            /// (20.5,12) and the second returns 17 units left, tracing a full circle of radius 8.5
            /// about (12,12). Two half arcs are used because an arc whose end equals its start
            /// draws nothing.
            /// </summary>
            public static object Build_6(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M3.5,12 a8.5,8.5 0 1,0 17,0 a8.5,8.5 0 1,0 -17,0 M3.5,12 H20.5 M12,3.5 C9.6,6 8.4,9 8.4,12 C8.4,15 9.6,18 12,20.5 M12,3.5 C14.4,6 15.6,9 15.6,12 C15.6,15 14.4,18 12,20.5");
            }
            /// <summary>
            /// Draws the same circle as Build_6, then two vertical strokes. The second stroke runs
            /// only 0.2 units, from y 16 to 16.2.
            /// </summary>
            public static object Build_7(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M3.5,12 a8.5,8.5 0 1,0 17,0 a8.5,8.5 0 1,0 -17,0 M12,7.5 V12.8 M12,16 V16.2");
            }
            /// <summary>
            /// Draws the same circle. Here the long stroke runs from y 11 to 16.5, and the 0.2-unit
            /// stroke sits above it at y 7.8 to 8.
            /// </summary>
            public static object Build_8(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M3.5,12 a8.5,8.5 0 1,0 17,0 a8.5,8.5 0 1,0 -17,0 M12,11 V16.5 M12,7.8 V8");
            }
            /// <summary>
            /// Uppercase A arcs take absolute end points. Radius 4.5 arcs and one radius 1.9 arc
            /// alternate with straight lines, and Z closes back to (14.5,4) to give one closed
            /// outline.
            /// </summary>
            public static object Build_9(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M14.5,4 A4.5,4.5 0 0 0 10.2,10 L4,16.2 A1.9,1.9 0 0 0 6.7,18.9 L12.9,12.7 A4.5,4.5 0 0 0 19,8.5 L16.4,11 L13.5,10.4 L12.9,7.6 Z");
            }
            /// <summary>
            /// Draws a circle of radius 6 about (12,12) with the same two-arc method, starting at
            /// (6,12). Then come four 4-unit strokes, one per side. Each stroke crosses the
            /// circle's edge, for example from x 3 to 7 across the edge at x 6.
            /// </summary>
            public static object Build_10(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M6,12 a6,6 0 1,0 12,0 a6,6 0 1,0 -12,0 M12,3 V7 M12,17 V21 M3,12 H7 M17,12 H21");
            }
            /// <summary>
            /// Two closed figures. The first is a triangle with corners (10,8.5), (10,15.5) and
            /// (15.5,12). The second is a rectangle spanning x 3.5 to 20.5 and y 4.5 to 19.5, whose
            /// corners are radius 1.5 arcs.
            /// </summary>
            public static object Build_11(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M10,8.5 V15.5 L15.5,12 Z M5,4.5 H19 A1.5,1.5 0 0 1 20.5,6 V18 A1.5,1.5 0 0 1 19,19.5 H5 A1.5,1.5 0 0 1 3.5,18 V6 A1.5,1.5 0 0 1 5,4.5 Z");
            }
            /// <summary>
            /// Open figures only. One line runs down to y 13, turns through a radius 2 arc and runs
            /// right to x 18.5. A separate three-point polyline has its middle point at (18.5,15),
            /// the end of that line.
            /// </summary>
            public static object Build_12(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M6,4.5 V13 A2,2 0 0 0 8,15 H18.5 M15,11.5 L18.5,15 L15,18.5");
            }
            /// <summary>
            /// Three open figures. The first is a corner polyline at the top right, and the second
            /// a diagonal from (19.5,4.5) to (11.5,12.5). The third is a rounded outline with
            /// radius 1.5 corners that stops at (10,6.5) without closing.
            /// </summary>
            public static object Build_13(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M13.5,4.5 H19.5 V10.5 M19.5,4.5 L11.5,12.5 M17.5,14 V18.5 A1.5,1.5 0 0 1 16,20 H5.5 A1.5,1.5 0 0 1 4,18.5 V8 A1.5,1.5 0 0 1 5.5,6.5 H10");
            }
            /// <summary>
            /// Two open polylines mirrored about y 12: the first peaks at (12,4), the second dips
            /// to (12,20).
            /// </summary>
            public static object Build_14(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M7,9 L12,4 L17,9 M7,15 L12,20 L17,15");
            }
            /// <summary>
            /// Reverses the vertical direction of Build_14's polylines, so their middle points
            /// (12,9) and (12,15) face the line y 12.
            /// </summary>
            public static object Build_15(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return global::Avalonia.Media.StreamGeometry.Parse("M7,4 L12,9 L17,4 M7,20 L12,15 L17,20");
            }
        }

        internal partial class ge : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Shared instance that XamlClosure_6.CreateContext passes as the only extra service in
            /// every context it creates.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;

            /// <summary>
            /// The static constructor runs before Singleton is first read, so CreateContext never
            /// sees the field unset.
            /// </summary>
            static ge()
            {
                Singleton = new fs.ge();
            }
        }

        partial class XamlClosure_6
        {
            /// <summary>
            /// Builds a FontFamily from the context's BaseUri and a comma-separated list of family
            /// names. Avalonia tries the names left to right as fallbacks, and the last entry is
            /// the generic monospace family.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                return new global::Avalonia.Media.FontFamily(((global::Avalonia.Markup.Xaml.IUriContext)__context).BaseUri, @"Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
            }
            /// <summary>
            /// Every builder in this closure starts by calling this method, so each build gets a
            /// fresh context rather than a shared one.
            /// </summary>
            public static XamlIlContext.Context<global::Avalonia.Styling.Styles> CreateContext(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                // The base URI string given here becomes the BaseUri that Build_1 reads through
                // IUriContext.
                var __context = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(avaloniaXamlIlParentStackProvider, new object[] { fs.ge.Singleton }, "avares://Ralnelor/Themes/RalnelorStyles.axaml");
                // A null provider is accepted; the context is returned without a RootObject.
                if(avaloniaXamlIlParentStackProvider != null)
                {
                    var sr = avaloniaXamlIlParentStackProvider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if(sr != null)
                    {
                        var __currentRootObject = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)sr).RootObject;
                        // The explicit cast throws InvalidCastException if the provider's root
                        // object is not a Styles instance.
                        __context.RootObject = (global::Avalonia.Styling.Styles)__currentRootObject;
                    }
                }
                return __context;
            }
            /// <summary>
            /// Marked unsafe because it takes a function pointer to Build_3. It returns a
            /// DataTemplate whose content is not built yet.
            /// </summary>
            public static unsafe object Build_2(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                global::Avalonia.Markup.Xaml.Templates.DataTemplate __resources1;
                __resources1 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                var __intermediateParent0 = __resources1;
                // The template is the current parent only while its properties are set. It is
                // popped before returning, so the caller's stack is unchanged.
                __context.PushParent(__intermediateParent0);
                // The template matches only items that are instances of TypeChoice.
                __intermediateParent0.DataType = typeof(global::Ralnelor.ViewModels.TypeChoice);
                // Build_3 does not run here. Its address and this context are wrapped in a factory
                // that calls it when the template builds content, so each use gets a new Grid.
                __intermediateParent0.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_3, __context);
                __context.PopParent();
                return __resources1;
            }
            /// <summary>
            /// Builds a two-column Grid holding a trimmed main text and a "small" side text, each
            /// bound to the data item.
            /// </summary>
            public static object Build_3(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                // The Grid is recorded as the context's intermediate root before any child is
                // created.
                __context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                var __IntermediateRootObject0 = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject0)).BeginInit();
                var __intermediateParent1 = ((global::Avalonia.Controls.Grid)__IntermediateRootObject0);
                __context.PushParent(__intermediateParent1);
                var __parent1 = (__intermediateParent1);
                var __parent2 = (__intermediateParent1);
                // The Auto column takes the side text's width, and the Star column takes what is
                // left after the 10-unit spacing. Example: in a 300-wide Grid with a 60-wide side
                // text, the first column gets 300 - 60 - 10 = 230.
                __parent2.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions() {
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                };
                __parent1.ColumnSpacing = 10d;
                var __parent3 = ((global::Avalonia.Controls.Panel)__parent1).Children;
                var __item2 = new global::Avalonia.Controls.TextBlock();
                var __IntermediateRootObject1 = __item2;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject1)).BeginInit();
                // The child joins the Grid's Children right after BeginInit. Its binding and
                // properties are then set, and EndInit closes its block after its parent is
                // popped.
                __parent3.Add(__IntermediateRootObject1);
                var __intermediateParent2 = ((global::Avalonia.Controls.TextBlock)__IntermediateRootObject1);
                __context.PushParent(__intermediateParent2);
                var __parent5 = (__intermediateParent2);
                var __parent6 = (__intermediateParent2);
                var __property0 = global::Avalonia.Controls.TextBlock.TextProperty;
                // One-step compiled binding path. It reads the property returned by
                // XamlIlHelpers.bgq() through an INotifyPropertyChanged accessor, so the text
                // follows change notifications from the item.
                var avaloniaXamlCompiledBindingTextExtension0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bgq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                // The target property is set only around ProvideValue, so the extension can see
                // what it binds to. It is cleared straight after, so later extensions do not see a
                // stale target.
                __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                var __value0 = avaloniaXamlCompiledBindingTextExtension0.ProvideValue(__context);
                __context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__parent6).Bind(__property0, __value0);
                // Text wider than the Star column, 230 units in the example above, is cut and ends
                // with an ellipsis.
                __parent5.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject1)).EndInit();
                var __parent7 = ((global::Avalonia.Controls.Panel)__parent1).Children;
                var __item3 = new global::Avalonia.Controls.TextBlock();
                var __IntermediateRootObject2 = __item3;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject2)).BeginInit();
                __parent7.Add(__IntermediateRootObject2);
                var __intermediateParent3 = ((global::Avalonia.Controls.TextBlock)__IntermediateRootObject2);
                __context.PushParent(__intermediateParent3);
                // Places this text in the Auto column. The first TextBlock has no SetColumn call
                // and stays in column 0.
                global::Avalonia.Controls.Grid.SetColumn(__intermediateParent3, 1);
                var __parent10 = (__intermediateParent3);
                ((global::Avalonia.StyledElement)__parent10).Classes.Add("small");
                var __property1 = global::Avalonia.Controls.TextBlock.TextProperty;
                // Same binding pattern as the first text, using the property from
                // XamlIlHelpers.bgt().
                var avaloniaXamlCompiledBindingSmallTextExtension0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bgt(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                var __value1 = avaloniaXamlCompiledBindingSmallTextExtension0.ProvideValue(__context);
                __context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__parent10).Bind(__property1, __value1);
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject2)).EndInit();
                // Pops the Grid last, after both children have been popped. EndInit for the Grid
                // then follows the children's EndInit calls.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject0)).EndInit();
                return __IntermediateRootObject0;
            }
            /// <summary>
            /// Same shape as Build_2, but for DivisionChoice items, with Build_5 as the deferred
            /// content builder.
            /// </summary>
            public static unsafe object Build_4(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                global::Avalonia.Markup.Xaml.Templates.DataTemplate __resources3;
                __resources3 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                var __intermediateParent4 = __resources3;
                __context.PushParent(__intermediateParent4);
                __intermediateParent4.DataType = typeof(global::Ralnelor.ViewModels.DivisionChoice);
                __intermediateParent4.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_5, __context);
                __context.PopParent();
                return __resources3;
            }
            /// <summary>
            /// Builds a StackPanel with two stacked texts, using the default vertical orientation.
            /// </summary>
            public static object Build_5(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                __context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                var __IntermediateRootObject3 = __context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject3)).BeginInit();
                var __intermediateParent5 = ((global::Avalonia.Controls.StackPanel)__IntermediateRootObject3);
                __context.PushParent(__intermediateParent5);
                // With zero spacing, the two texts sit directly one above the other.
                __intermediateParent5.Spacing = 0d;
                // Thickness takes left, top, right, bottom, so each item gets 2 units above and
                // below and none at the sides.
                __intermediateParent5.Margin = new global::Avalonia.Thickness(0d, 2d, 0d, 2d);
                var __parent12 = (__intermediateParent5);
                var __parent14 = ((global::Avalonia.Controls.Panel)__intermediateParent5).Children;
                var __item6 = new global::Avalonia.Controls.TextBlock();
                var __IntermediateRootObject4 = __item6;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject4)).BeginInit();
                __parent14.Add(__IntermediateRootObject4);
                var __intermediateParent6 = ((global::Avalonia.Controls.TextBlock)__IntermediateRootObject4);
                __context.PushParent(__intermediateParent6);
                var __parent16 = (__intermediateParent6);
                var __parent17 = (__intermediateParent6);
                var __property2 = global::Avalonia.Controls.TextBlock.TextProperty;
                // Binds the first text to the property returned by XamlIlHelpers.bgw(), using the
                // same INotifyPropertyChanged accessor as the Grid texts.
                var avaloniaXamlCompiledBindingBlockTextExtension0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bgw(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                var __value2 = avaloniaXamlCompiledBindingBlockTextExtension0.ProvideValue(__context);
                __context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__parent17).Bind(__property2, __value2);
                // Medium weight sets this line apart from the "small" text below it.
                __parent16.FontWeight = global::Avalonia.Media.FontWeight.Medium;
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject4)).EndInit();
                // Reaches the same Children collection through the StackPanel, so this text is
                // added below the first one.
                var __parent18 = ((global::Avalonia.Controls.Panel)__parent12).Children;
                var __item7 = new global::Avalonia.Controls.TextBlock();
                var __IntermediateRootObject5 = __item7;
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject5)).BeginInit();
                __parent18.Add(__IntermediateRootObject5);
                var __intermediateParent7 = ((global::Avalonia.Controls.TextBlock)__IntermediateRootObject5);
                __context.PushParent(__intermediateParent7);
                var __parent21 = (__intermediateParent7);
                ((global::Avalonia.StyledElement)__parent21).Classes.Add("small");
                var __property3 = global::Avalonia.Controls.TextBlock.TextProperty;
                // Binds the second text to the property from XamlIlHelpers.bgy(); its look comes
                // from the "small" style class added just before.
                var avaloniaXamlCompiledBindingDescriptionTextExtension0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.bgy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                __context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                var __value3 = avaloniaXamlCompiledBindingDescriptionTextExtension0.ProvideValue(__context);
                __context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__parent21).Bind(__property3, __value3);
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject5)).EndInit();
                // Pops the StackPanel after both children, then ends its init so it completes
                // after theirs.
                __context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__IntermediateRootObject3)).EndInit();
                return __IntermediateRootObject3;
            }
            /// <summary>
            /// Same template pattern for IssueRow items, with Build_7 stored as the deferred
            /// content builder.
            /// </summary>
            public static unsafe object Build_6(global::System.IServiceProvider avaloniaXamlIlParentStackProvider)
            {
                var __context = CreateContext(avaloniaXamlIlParentStackProvider);
                global::Avalonia.Markup.Xaml.Templates.DataTemplate __resources5;
                __resources5 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                var __intermediateParent8 = __resources5;
                __context.PushParent(__intermediateParent8);
                __intermediateParent8.DataType = typeof(global::Ralnelor.ViewModels.IssueRow);
                __intermediateParent8.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_7, __context);
                __context.PopParent();
                return __resources5;
            }
        }
    }
}
