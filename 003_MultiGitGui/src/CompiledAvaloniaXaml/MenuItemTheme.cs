/*
 * Builds the visual tree for a menu item template and the ControlTheme for MenuItem, wiring each
 * element's properties to the templated item, to theme resources or to fixed values. Build_240
 * creates the nested elements in one pass. A Border root holds a Panel with the header presenter
 * and a Popup. The Popup wraps a ContinuousCornerBorder, a PopupGlassBorder, a ScrollViewer and
 * finally the ItemsPresenter for child items. Each element gets BeginInit and, if it has children,
 * is pushed as the current parent on the shared context; the pops and EndInit calls then run
 * innermost first, so every push, pop and init pair must stay balanced. Build_241 creates a
 * MenuItem ControlTheme based on the existing MenuItem theme resource, and its Template setter
 * leaves building the content to Build_242 through the same context.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public partial class bh
    {
        private partial class XamlClosure_2 {
            /// <summary>
            /// Returns the root Border as object. The context built from the service provider
            /// carries the name scope for the PART_ names, the parent stack and the target property
            /// that markup extensions see while they run.
            /// </summary>
            public static object Build_240(System.IServiceProvider param)
            {
                XamlIlContext.Context<Avalonia.Styling.Styles> context = CreateContext(param);
                // The Border is stored as the context's intermediate root before any child exists,
                // and this same object is what the method returns at the end.
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
                var obj = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                var literal = (global::Avalonia.Controls.Border)obj;
                // This push is matched by the last PopParent, just before the Border's EndInit.
                // Every later PushParent has its own pop in the reverse-order block at the bottom.
                context.PushParent(literal);
                var cc = obj;
                var cc1 = literal;
                ((global::Avalonia.StyledElement)(global::Avalonia.Controls.Border)cc1).Name = "PART_LayoutRoot";
                object addAsIdName = literal;
                // The name set above and the name registered here are the same string, so the
                // Border can be found as PART_LayoutRoot in the template's name scope. The four
                // TemplateBindings that follow take Background, BorderBrush, BorderThickness and
                // CornerRadius from the templated item, so setting any of them on the item changes
                // this Border.
                context.AvaloniaNameScope.Register("PART_LayoutRoot", addAsIdName);
                ((global::Avalonia.AvaloniaObject)cc1).Bind(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc1).Bind(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc1).Bind(global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc1).Bind(global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
                var cc2 = cc1;
                // The Panel is attached as the Border's Child before it gets its own children. As
                // a Panel it places the header presenter and the Popup in the same area rather
                // than side by side.
                var cc3 = new global::Avalonia.Controls.Panel();
                var literal1 = cc3;
                ((global::System.ComponentModel.ISupportInitialize)cc3).BeginInit();
                ((global::Avalonia.Controls.Decorator)cc2).Child = cc3;
                var cc4 = literal1;
                var literal2 = cc4;
                // The Panel stays the current parent until the PopParent just before its EndInit,
                // which comes after the whole popup subtree has been closed.
                context.PushParent(literal2);
                var cc5 = literal2;
                var cc6 = literal2;
                var cc7 = ((global::Avalonia.Controls.Panel)cc6).Children;
                // The header presenter is added to the Panel's Children first and only then named,
                // registered and bound. Like the other parts, it must keep the exact
                // PART_HeaderPresenter string in both places.
                var cc8 = new global::Avalonia.Controls.Presenters.ContentPresenter();
                var literal3 = cc8;
                ((global::System.ComponentModel.ISupportInitialize)cc8).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)cc7).Add((global::Avalonia.Controls.Control)cc8);
                var cc9 = literal3;
                var cc10 = literal3;
                ((global::Avalonia.StyledElement)(global::Avalonia.Controls.Presenters.ContentPresenter)cc10).Name = "PART_HeaderPresenter";
                addAsIdName = literal3;
                context.AvaloniaNameScope.Register("PART_HeaderPresenter", addAsIdName);
                // The item's Header template binding goes to the presenter at Template priority,
                // and the next line binds ContentTemplate to HeaderTemplate. Its Margin is bound
                // to the item's Padding, so Padding spaces the header inside the Border instead of
                // padding the Border itself.
                XamlDynamicSetters.le(cc10, global::Avalonia.Data.BindingPriority.Template, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.HeaderedSelectingItemsControl.HeaderProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc10).Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.HeaderedSelectingItemsControl.HeaderTemplateProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc10).SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)cc10).SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)cc10).Bind(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
                ((global::System.ComponentModel.ISupportInitialize)cc9).EndInit();
                // The header presenter is ended right away because it has no children and was
                // never pushed as parent. The Popup below becomes the Panel's second child.
                var cc11 = cc5.Children;
                var cc12 = new global::Avalonia.Controls.Primitives.Popup();
                var literal4 = cc12;
                ((global::System.ComponentModel.ISupportInitialize)cc12).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)cc11).Add((global::Avalonia.Controls.Control)cc12);
                var cc13 = literal4;
                var literal5 = cc13;
                context.PushParent(literal5);
                var cc14 = literal5;
                var cc15 = literal5;
                ((global::Avalonia.StyledElement)(global::Avalonia.Controls.Primitives.Popup)cc15).Name = "PART_Popup";
                addAsIdName = literal5;
                context.AvaloniaNameScope.Register("PART_Popup", addAsIdName);
                ((global::Avalonia.AvaloniaObject)cc15).SetValue(global::Avalonia.Controls.Primitives.Popup.WindowManagerAddShadowHintProperty, false, global::Avalonia.Data.BindingPriority.Template);
                var cc16 = cc15;
                var cc17 = global::Avalonia.Layout.Layoutable.MinWidthProperty;
                // MinWidth follows the templated item's width through a reflection binding on
                // Bounds.Width. For example, an item laid out 180 units wide gives the popup a
                // MinWidth of 180, and a later resize of the item updates it.
                var cc18 = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Bounds.Width");
                var cc19 = cc18;
                var literal6 = cc19;
                // The RelativeSource extension is provided while the binding extension is the
                // current parent. The PopParent after it removes the binding extension from the
                // stack before the binding itself is provided for MinWidth.
                context.PushParent(literal6);
                var cc20 = literal6;
                var cc21 = new global::Avalonia.Markup.Xaml.MarkupExtensions.RelativeSourceExtension(global::Avalonia.Data.RelativeSourceMode.TemplatedParent);
                var param1 = context;
                context.ProvideTargetProperty = XamlIlHelpers.ks();
                global::Avalonia.Data.RelativeSource value = cc21.ProvideValue(param1);
                context.ProvideTargetProperty = null;
                cc20.RelativeSource = value;
                context.PopParent();
                var param2 = context;
                // ProvideTargetProperty is set just before each ProvideValue call and cleared
                // right after. Each extension therefore sees only the property it is producing a
                // value for, and the same three steps repeat for every extension below.
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.MinWidthProperty;
                global::Avalonia.Data.ReflectionBinding value1 = cc18.ProvideValue(param2);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc16).Bind(cc17, value1);
                ((global::Avalonia.AvaloniaObject)cc15).SetValue(global::Avalonia.Controls.Primitives.Popup.IsLightDismissEnabledProperty, true, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)cc15).Bind(global::Avalonia.Controls.Primitives.Popup.IsOpenProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.MenuItem.IsSubMenuOpenProperty) { Mode = global::Avalonia.Data.BindingMode.TwoWay }.ProvideValue());
                ((global::Avalonia.AvaloniaObject)cc15).SetValue(global::Avalonia.Controls.Primitives.Popup.PlacementProperty, global::Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft, global::Avalonia.Data.BindingPriority.Template);
                // Light dismiss is on, and IsOpen is a two-way template binding to IsSubMenuOpen.
                // Opening the submenu on the item opens the popup, and a click outside that closes
                // it writes false back to the item. The placement puts the popup below the item
                // with their left edges aligned.
                var cc23 = cc15;
                var cc24 = global::Avalonia.Controls.Primitives.Popup.OverlayInputPassThroughElementProperty;
                // The path $parent[Menu] resolves the nearest Menu ancestor of the popup. That
                // menu becomes the element whose pointer input is let through the light-dismiss
                // overlay rather than only closing the popup.
                var cc25 = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("$parent[Menu]");
                var param3 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.Popup.OverlayInputPassThroughElementProperty;
                global::Avalonia.Data.ReflectionBinding value3 = cc25.ProvideValue(param3);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc23).Bind(cc24, value3);
                var cc26 = cc15;
                // The ContinuousCornerBorder becomes the popup's single Child. Its fixed immutable
                // background brush and zero border thickness are set at Template priority, so
                // local values set on it later would still win.
                var cc27 = new global::MultiGitGui.Ui.Controls.ContinuousCornerBorder();
                var literal7 = cc27;
                ((global::System.ComponentModel.ISupportInitialize)cc27).BeginInit();
                cc26.Child = cc27;
                var cc28 = literal7;
                var literal8 = cc28;
                context.PushParent(literal8);
                var cc29 = literal8;
                ((global::Avalonia.AvaloniaObject)cc29).SetValue(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty, new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215U), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)cc29).SetValue(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty, new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)cc29).SetValue(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0.0, 0.0, 12.0, 12.0), global::Avalonia.Data.BindingPriority.Template);
                var cc30 = cc29;
                var cc31 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty;
                // CornerRadius and BoxShadow use DynamicResource lookups, so they follow
                // OverlayCornerRadius and MggFlyoutShadow if those resources change later. The
                // ScrollViewer theme below is a static lookup and is resolved only once.
                var cc32 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("OverlayCornerRadius");
                var param4 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty;
                var value4 = cc32.ProvideValue(param4);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc30).Bind(cc31, value4);
                var cc33 = cc29;
                var cc34 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BoxShadowProperty;
                var cc35 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggFlyoutShadow");
                var param5 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BoxShadowProperty;
                var value5 = cc35.ProvideValue(param5);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc33).Bind(cc34, value5);
                ((global::Avalonia.AvaloniaObject)cc29).SetValue(global::Avalonia.Visual.ClipToBoundsProperty, false, global::Avalonia.Data.BindingPriority.Template);
                var cc36 = cc29;
                // The PopupGlassBorder nests inside the card. It is bound with properties
                // registered on ContinuousCornerBorder, Decorator, Layoutable and
                // BackdropBlurBorder, and each property object is passed straight to
                // AvaloniaObject.Bind.
                var cc37 = new global::MultiGitGui.Ui.Controls.PopupGlassBorder();
                var literal9 = cc37;
                ((global::System.ComponentModel.ISupportInitialize)cc37).BeginInit();
                cc36.Child = cc37;
                var cc38 = literal9;
                var literal10 = cc38;
                context.PushParent(literal10);
                var cc39 = literal10;
                var cc40 = literal10;
                var cc41 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty;
                // Background, border brush, border thickness, padding, MaxWidth and MinHeight each
                // come from their own dynamic resource. Each one uses a fresh extension and its
                // own set-and-clear of the target property.
                var cc42 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggPopoverBackgroundBrush");
                var param6 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty;
                var value6 = cc42.ProvideValue(param6);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc41, value6);
                var cc43 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty;
                var cc44 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MenuFlyoutPresenterBorderBrush");
                var param7 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty;
                var value7 = cc44.ProvideValue(param7);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc43, value7);
                var cc45 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty;
                var cc46 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MenuFlyoutPresenterBorderThemeThickness");
                var param8 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty;
                var value8 = cc46.ProvideValue(param8);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc45, value8);
                var cc47 = global::Avalonia.Controls.Decorator.PaddingProperty;
                var cc48 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MenuFlyoutPresenterThemePadding");
                var param9 = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Decorator.PaddingProperty;
                var value9 = cc48.ProvideValue(param9);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc47, value9);
                var cc49 = global::Avalonia.Layout.Layoutable.MaxWidthProperty;
                var cc50 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FlyoutThemeMaxWidth");
                var param10 = context;
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.MaxWidthProperty;
                var value10 = cc50.ProvideValue(param10);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc49, value10);
                var cc51 = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                var cc52 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MenuFlyoutThemeMinHeight");
                var param11 = context;
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                var value11 = cc52.ProvideValue(param11);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc40).Bind(cc51, value11);
                ((global::Avalonia.AvaloniaObject)cc40).SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);
                var cc53 = cc40;
                var cc54 = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty;
                // This layer uses the same OverlayCornerRadius resource as the outer card, so the
                // glass and the shadowed card keep matching corners when the resource changes.
                var cc55 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("OverlayCornerRadius");
                var param12 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty;
                var value12 = cc55.ProvideValue(param12);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc53).Bind(cc54, value12);
                ((global::Avalonia.AvaloniaObject)cc40).SetValue(global::MultiGitGui.Ui.Controls.BackdropBlurBorder.BlurRadiusProperty, 20.0, global::Avalonia.Data.BindingPriority.Template);
                // BlurRadius is fixed at 20 with Template priority, while IsBackdropEnabled
                // follows the MggBackdropEnabled resource, so the backdrop can be switched through
                // resources without changing this tree.
                var cc56 = cc40;
                var cc57 = global::MultiGitGui.Ui.Controls.BackdropBlurBorder.IsBackdropEnabledProperty;
                var cc58 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggBackdropEnabled");
                var param13 = context;
                context.ProvideTargetProperty = global::MultiGitGui.Ui.Controls.BackdropBlurBorder.IsBackdropEnabledProperty;
                var value13 = cc58.ProvideValue(param13);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc56).Bind(cc57, value13);
                ((global::Avalonia.AvaloniaObject)cc40).SetValue(global::Avalonia.Visual.ClipToBoundsProperty, true, global::Avalonia.Data.BindingPriority.Template);
                // This layer turns ClipToBounds on, unlike the outer card, so scrolled content is
                // cut at the glass layer's rounded bounds.
                var cc59 = cc40;
                // The ScrollViewer is the glass layer's Child. Its theme is the
                // FluentMenuScrollViewer static resource, resolved once with ThemeProperty as the
                // target and passed along with Template priority.
                var cc60 = new global::Avalonia.Controls.ScrollViewer();
                var literal11 = cc60;
                ((global::System.ComponentModel.ISupportInitialize)cc60).BeginInit();
                cc59.Child = cc60;
                var cc61 = literal11;
                var literal12 = cc61;
                context.PushParent(literal12);
                var cc62 = literal12;
                var cc63 = literal12;
                var cc64 = global::Avalonia.Data.BindingPriority.Template;
                var cc65 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("FluentMenuScrollViewer");
                var param14 = context;
                context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
                var value14 = cc65.ProvideValue(param14);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.lc(cc63, cc64, value14);
                var cc66 = literal11;
                // The ItemsPresenter is the ScrollViewer's Content and holds the submenu's child
                // items. Its ItemsPanel is bound to the templated item's ItemsPanel, and its
                // margin comes from the MenuFlyoutScrollerMargin resource.
                var cc67 = new global::Avalonia.Controls.Presenters.ItemsPresenter();
                var literal13 = cc67;
                ((global::System.ComponentModel.ISupportInitialize)cc67).BeginInit();
                ((global::Avalonia.Controls.ContentControl)cc66).Content = cc67;
                var cc68 = literal13;
                var literal14 = cc68;
                context.PushParent(literal14);
                var cc69 = literal14;
                var cc70 = literal14;
                ((global::Avalonia.StyledElement)(global::Avalonia.Controls.Presenters.ItemsPresenter)cc70).Name = "PART_ItemsPresenter";
                addAsIdName = literal14;
                context.AvaloniaNameScope.Register("PART_ItemsPresenter", addAsIdName);
                ((global::Avalonia.AvaloniaObject)cc70).Bind(global::Avalonia.Controls.Presenters.ItemsPresenter.ItemsPanelProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ItemsControl.ItemsPanelProperty).ProvideValue());
                var cc71 = cc70;
                var cc72 = global::Avalonia.Layout.Layoutable.MarginProperty;
                var cc73 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MenuFlyoutScrollerMargin");
                var param15 = context;
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.MarginProperty;
                var value15 = cc73.ProvideValue(param15);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)cc71).Bind(cc72, value15);
                ((global::Avalonia.AvaloniaObject)cc70).SetValue(global::Avalonia.Controls.Grid.IsSharedSizeScopeProperty, true, global::Avalonia.Data.BindingPriority.Template);
                // IsSharedSizeScope on the presenter lets Grid columns with the same
                // SharedSizeGroup in the child items line up across this submenu. From here the
                // parents are popped and ended innermost first: the ItemsPresenter, then the
                // ScrollViewer, the glass layer, the card, the Popup, the Panel and finally the
                // Border.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc69).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc61).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc38).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc28).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc13).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc4).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)cc).EndInit();
                // obj and literal refer to the same Border, which was also stored as the context's
                // intermediate root.
                return obj;
            }
            /// <summary>
            /// Returns a ControlTheme for MenuItem. The method is unsafe only because it takes a
            /// function pointer to Build_242.
            /// </summary>
            public static unsafe object Build_241(System.IServiceProvider param)
            {
                XamlIlContext.Context<Avalonia.Styling.Styles> context = CreateContext(param);
                var cc = new global::Avalonia.Styling.ControlTheme();
                var literal = cc;
                context.PushParent(literal);
                // The TargetType is set while the theme is the current parent, before BasedOn and
                // the setter are added.
                literal.TargetType = typeof(global::Avalonia.Controls.MenuItem);
                var cc1 = literal;
                var cc2 = literal;
                // BasedOn is resolved once from the static resource keyed by the MenuItem type.
                // The result is cast to ControlTheme, so a resource of another type under that key
                // makes the cast throw an InvalidCastException.
                var cc3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(typeof(global::Avalonia.Controls.MenuItem));
                var param1 = context;
                context.ProvideTargetProperty = XamlIlHelpers.km();
                object value = cc3.ProvideValue(param1);
                context.ProvideTargetProperty = null;
                cc2.BasedOn = (global::Avalonia.Styling.ControlTheme)value;
                var cc4 = new global::Avalonia.Styling.Setter();
                var literal1 = cc4;
                context.PushParent(literal1);
                // The setter's target is TemplateProperty. Its Value is the ControlTemplate built
                // next, assigned only after that template is complete.
                literal1.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                var cc5 = literal1;
                var cc6 = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                var literal2 = cc6;
                context.PushParent(literal2);
                literal2.TargetType = typeof(global::Avalonia.Controls.MenuItem);
                // The template's Content is a deferred factory. The function pointer to Build_242
                // is cast to nint and passed with the current context, so the template's tree is
                // not built here.
                literal2.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_242, context);
                context.PopParent();
                cc5.Value = cc6;
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)cc1).Add(cc4);
                context.PopParent();
                return cc;
            }
        }
    }
}

#pragma warning restore 1591
