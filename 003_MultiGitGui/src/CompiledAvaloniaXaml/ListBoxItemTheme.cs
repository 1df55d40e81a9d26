/*
 * Builds an Avalonia ControlTheme for ListBoxItem. It inherits the ListBoxItem theme found as a
 * static resource and replaces the template with a ContinuousCornerBorder that wraps a
 * ContentPresenter. Build_222 creates the theme, the Template setter and the state styles, and
 * passes Build_223 by function pointer so the template's visual tree is built later, when the
 * deferred content is requested. Both methods share one XamlIlContext per call. Every PushParent
 * in this file is matched by a PopParent in reverse order, and each ProvideTargetProperty
 * assignment is cleared right after the ProvideValue call that needs it. Presenter styles pin
 * fixed colors and MggForegroundBrush, while border styles apply hover, selection and focus
 * brushes through dynamic resources.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
namespace CompiledAvaloniaXaml
{
    public partial class bh
    {
        private partial class XamlClosure_2
        {
            /// <summary>
            /// Returns the finished ControlTheme as object. The parent stack on the context mirrors
            /// the nesting theme → setter → template and theme → style → setter, so anything that
            /// asks the service provider for its parents sees the element currently being built.
            /// </summary>
            public static unsafe object Build_222(global::System.IServiceProvider provider)
            {
                // The context is built from the caller's provider and is shared by every nested
                // step below, including the deferred template factory it is handed to.
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(provider);
                var theme = new global::Avalonia.Styling.ControlTheme();
                var themeNode = theme;
                context.PushParent(themeNode);
                // TargetType restricts the theme to ListBoxItem, so applying it to another control
                // type is rejected by Avalonia's theme checks.
                themeNode.TargetType = typeof(global::Avalonia.Controls.ListBoxItem);
                var themeTarget = themeNode;
                var basedOnTarget = themeNode;
                var basedOnContext = context;
                // The value from XamlIlHelpers.km is set as ProvideTargetProperty only for the
                // duration of the BasedOn lookup and is reset to null afterwards, so later lookups
                // don't see a stale target.
                var basedOnProperty = XamlIlHelpers.km();
                context.ProvideTargetProperty = basedOnProperty;
                // The static resource is keyed by the ListBoxItem Type object rather than a
                // string. It is resolved once, here, so a later change to that resource does not
                // reach this theme.
                var basedOn = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)typeof(global::Avalonia.Controls.ListBoxItem)).ProvideValue((global::System.IServiceProvider)basedOnContext);
                context.ProvideTargetProperty = null;
                // An explicit cast: a resource of any type other than ControlTheme throws
                // InvalidCastException here, while a null result leaves BasedOn null and the theme
                // inherits nothing.
                basedOnTarget.BasedOn = (global::Avalonia.Styling.ControlTheme)basedOn;
                var templateTarget = themeTarget;
                // The template is installed through an ordinary Setter on
                // TemplatedControl.TemplateProperty, so styles or local values with higher
                // priority can still replace it.
                var templateSetter = new global::Avalonia.Styling.Setter();
                var setter = templateSetter;
                context.PushParent(setter);
                setter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                var templateSetterTarget = setter;
                var template = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                var templateNode = template;
                context.PushParent(templateNode);
                templateNode.TargetType = typeof(global::Avalonia.Controls.ListBoxItem);
                // Content is not built now. The factory keeps a pointer to Build_223 together with
                // this context and runs it when the template content is requested, so every
                // instantiation yields its own ContinuousCornerBorder tree.
                templateNode.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_223, context);
                // Pops the template before its value is assigned to the setter, then pops the
                // setter, restoring theme as the current parent before the styles are added.
                context.PopParent();
                templateSetterTarget.Value = template;
                context.PopParent();
                templateTarget.Add(templateSetter);
                var presenterTarget = themeTarget;
                var presenterStyle = new global::Avalonia.Styling.Style();
                var style = presenterStyle;
                context.PushParent(style);
                // Selector reads as the themed item itself (Nesting), then into its template, then
                // any ContentPresenter named PART_ContentPresenter. It is the same name Build_223
                // gives the presenter, so renaming either side breaks the match.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var presenterStyleTarget = style;
                // The three fixed setters in this style (background, border brush and zero
                // thickness) need no resource lookup, which is why they are added directly without
                // pushing a parent.
                style.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                presenterStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                presenterStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
                });
                // The foreground setter is pushed as a parent because its value comes from a
                // dynamic resource, whose lookup walks the context's parent stack to find where it
                // is being applied.
                var presenterForegroundSetter = new global::Avalonia.Styling.Setter();
                setter = presenterForegroundSetter;
                context.PushParent(setter);
                setter.Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var presenterForegroundTarget = setter;
                // DynamicResourceExtension resolves MggForegroundBrush by key and keeps tracking
                // it, so swapping the resource at runtime (for example a theme change) updates the
                // presenter's foreground.
                var presenterForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggForegroundBrush");
                var presenterForegroundContext = context;
                // Same pattern as the BasedOn lookup: the value from XamlIlHelpers.kp stands as
                // the target property only around this one ProvideValue call.
                var presenterForegroundProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = presenterForegroundProperty;
                var presenterForeground = presenterForegroundResource.ProvideValue((global::System.IServiceProvider)presenterForegroundContext);
                context.ProvideTargetProperty = null;
                presenterForegroundTarget.Value = presenterForeground;
                context.PopParent();
                presenterStyleTarget.Add(presenterForegroundSetter);
                // Popping the style after its last setter is added returns the stack to just the
                // theme, ready for the next style.
                context.PopParent();
                presenterTarget.Add(presenterStyle);
                var pointerOverTarget = themeTarget;
                var pointerOverStyle = new global::Avalonia.Styling.Style();
                style = pointerOverStyle;
                context.PushParent(style);
                // The same presenter reset, limited to when the item carries the :pointerover
                // pseudo-class. The presenter keeps the fixed colors and the regular foreground
                // brush while hovered; hover coloring is left to the border styles further down.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var pointerOverStyleTarget = style;
                style.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                pointerOverStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                pointerOverStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
                });
                var pointerOverForegroundSetter = new global::Avalonia.Styling.Setter();
                setter = pointerOverForegroundSetter;
                context.PushParent(setter);
                setter.Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var pointerOverForegroundTarget = setter;
                var pointerOverForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggForegroundBrush");
                var pointerOverForegroundContext = context;
                var pointerOverForegroundProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = pointerOverForegroundProperty;
                var pointerOverForeground = pointerOverForegroundResource.ProvideValue((global::System.IServiceProvider)pointerOverForegroundContext);
                context.ProvideTargetProperty = null;
                pointerOverForegroundTarget.Value = pointerOverForeground;
                context.PopParent();
                pointerOverStyleTarget.Add(pointerOverForegroundSetter);
                context.PopParent();
                pointerOverTarget.Add(pointerOverStyle);
                var selectedTarget = themeTarget;
                var selectedStyle = new global::Avalonia.Styling.Style();
                style = selectedStyle;
                context.PushParent(style);
                // Selected variant: identical presenter setters under :selected, so selection does
                // not change the presenter's own background or text brush.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":selected")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var selectedStyleTarget = style;
                style.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                selectedStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                selectedStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
                });
                var selectedForegroundSetter = new global::Avalonia.Styling.Setter();
                setter = selectedForegroundSetter;
                context.PushParent(setter);
                setter.Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var selectedForegroundTarget = setter;
                var selectedForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggForegroundBrush");
                var selectedForegroundContext = context;
                var selectedForegroundProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = selectedForegroundProperty;
                var selectedForeground = selectedForegroundResource.ProvideValue((global::System.IServiceProvider)selectedForegroundContext);
                context.ProvideTargetProperty = null;
                selectedForegroundTarget.Value = selectedForeground;
                context.PopParent();
                selectedStyleTarget.Add(selectedForegroundSetter);
                context.PopParent();
                selectedTarget.Add(selectedStyle);
                var selectedPointerOverTarget = themeTarget;
                var selectedPointerOverStyle = new global::Avalonia.Styling.Style();
                style = selectedPointerOverStyle;
                context.PushParent(style);
                // Chaining two Class selectors requires both :selected and :pointerover at once.
                // For example, hovering a selected item matches this style as well as each
                // single-class style above.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":selected"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var selectedPointerOverStyleTarget = style;
                style.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                selectedPointerOverStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                selectedPointerOverStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
                });
                var selectedPointerOverForegroundSetter = new global::Avalonia.Styling.Setter();
                setter = selectedPointerOverForegroundSetter;
                context.PushParent(setter);
                setter.Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var selectedPointerOverForegroundTarget = setter;
                var selectedPointerOverForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggForegroundBrush");
                var selectedPointerOverForegroundContext = context;
                var selectedPointerOverForegroundProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = selectedPointerOverForegroundProperty;
                var selectedPointerOverForeground = selectedPointerOverForegroundResource.ProvideValue((global::System.IServiceProvider)selectedPointerOverForegroundContext);
                context.ProvideTargetProperty = null;
                selectedPointerOverForegroundTarget.Value = selectedPointerOverForeground;
                context.PopParent();
                selectedPointerOverStyleTarget.Add(selectedPointerOverForegroundSetter);
                context.PopParent();
                selectedPointerOverTarget.Add(selectedPointerOverStyle);
                var focusTarget = themeTarget;
                // The focus-visible presenter style is created without PushParent because all
                // three of its setters are fixed values; no resource lookup needs a parent
                // context.
                var focusStyle = new global::Avalonia.Styling.Style
                {
                    Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":focus-visible")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter")
                };
                var focusStyleTarget = focusStyle;
                focusStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                focusStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, 
                    Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
                });
                // Zero thickness on the presenter means the visible focus ring comes only from the
                // border's focus style below.
                focusStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 0.0)
                });
                // Added straight to the theme; no parent was pushed for this style, so none is
                // popped.
                focusTarget.Add(focusStyle);
                var borderPointerOverTarget = themeTarget;
                var borderPointerOverStyle = new global::Avalonia.Styling.Style();
                style = borderPointerOverStyle;
                context.PushParent(style);
                // Border styles target the ContinuousCornerBorder named PART_LayoutRoot inside the
                // template. Build_223 names the root border with that string, so the two must stay
                // in sync.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder)), "PART_LayoutRoot");
                var borderPointerOverStyleTarget = style;
                var borderPointerOverSetter = new global::Avalonia.Styling.Setter();
                setter = borderPointerOverSetter;
                context.PushParent(setter);
                // Background is set on the border itself. That border's Background is otherwise
                // template-bound to the item's Background in Build_223, so this setter works
                // against that binding while the item is hovered.
                setter.Property = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty;
                var borderPointerOverSetterTarget = setter;
                // Hover background comes from the MggHoverOverlayBrush dynamic resource and
                // follows later changes to it.
                var borderPointerOverResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggHoverOverlayBrush");
                var borderPointerOverContext = context;
                var borderPointerOverProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = borderPointerOverProperty;
                var borderPointerOverBackground = borderPointerOverResource.ProvideValue((global::System.IServiceProvider)borderPointerOverContext);
                context.ProvideTargetProperty = null;
                borderPointerOverSetterTarget.Value = borderPointerOverBackground;
                context.PopParent();
                borderPointerOverStyleTarget.Add(borderPointerOverSetter);
                context.PopParent();
                borderPointerOverTarget.Add(borderPointerOverStyle);
                var borderSelectedTarget = themeTarget;
                var borderSelectedStyle = new global::Avalonia.Styling.Style();
                style = borderSelectedStyle;
                context.PushParent(style);
                // When the item is :selected, the border background switches to MggSelectionBrush.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":selected")), typeof(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder)), "PART_LayoutRoot");
                var borderSelectedStyleTarget = style;
                var borderSelectedSetter = new global::Avalonia.Styling.Setter();
                setter = borderSelectedSetter;
                context.PushParent(setter);
                setter.Property = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty;
                var borderSelectedSetterTarget = setter;
                var borderSelectedResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggSelectionBrush");
                var borderSelectedContext = context;
                var borderSelectedProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = borderSelectedProperty;
                var borderSelectedBackground = borderSelectedResource.ProvideValue((global::System.IServiceProvider)borderSelectedContext);
                context.ProvideTargetProperty = null;
                borderSelectedSetterTarget.Value = borderSelectedBackground;
                context.PopParent();
                borderSelectedStyleTarget.Add(borderSelectedSetter);
                context.PopParent();
                borderSelectedTarget.Add(borderSelectedStyle);
                var borderSelectedPointerOverTarget = themeTarget;
                var borderSelectedPointerOverStyle = new global::Avalonia.Styling.Style();
                style = borderSelectedPointerOverStyle;
                context.PushParent(style);
                // Selected and hovered together use a third brush, MggSelectionHoverBrush, matched
                // only when both pseudo-classes are present.
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":selected"), ":pointerover")), typeof(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder)), "PART_LayoutRoot");
                var borderSelectedPointerOverStyleTarget = style;
                var borderSelectedPointerOverSetter = new global::Avalonia.Styling.Setter();
                setter = borderSelectedPointerOverSetter;
                context.PushParent(setter);
                setter.Property = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty;
                var borderSelectedPointerOverSetterTarget = setter;
                var borderSelectedPointerOverResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggSelectionHoverBrush");
                var borderSelectedPointerOverContext = context;
                var borderSelectedPointerOverProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = borderSelectedPointerOverProperty;
                var borderSelectedPointerOverBackground = borderSelectedPointerOverResource.ProvideValue((global::System.IServiceProvider)borderSelectedPointerOverContext);
                context.ProvideTargetProperty = null;
                borderSelectedPointerOverSetterTarget.Value = borderSelectedPointerOverBackground;
                context.PopParent();
                borderSelectedPointerOverStyleTarget.Add(borderSelectedPointerOverSetter);
                context.PopParent();
                borderSelectedPointerOverTarget.Add(borderSelectedPointerOverStyle);
                // Unlike the other border styles, this one has no separate target alias; it is
                // added directly to themeTarget once both setters are in.
                var borderFocusStyle = new global::Avalonia.Styling.Style();
                style = borderFocusStyle;
                context.PushParent(style);
                style.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":focus-visible")), typeof(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder)), "PART_LayoutRoot");
                var borderFocusStyleTarget = style;
                // Both aliases point to the same style, so the resource-based brush setter and the
                // fixed thickness setter land in one style.
                var borderFocusSetterTarget = style;
                var borderFocusBrushSetter = new global::Avalonia.Styling.Setter();
                setter = borderFocusBrushSetter;
                context.PushParent(setter);
                // Under :focus-visible the border gets a brush from MggFocusRingBrush, giving
                // keyboard focus a visible outline.
                setter.Property = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty;
                var borderFocusBrushTarget = setter;
                var borderFocusResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggFocusRingBrush");
                var borderFocusContext = context;
                var borderFocusProperty = XamlIlHelpers.kp();
                context.ProvideTargetProperty = borderFocusProperty;
                var borderFocusBrush = borderFocusResource.ProvideValue((global::System.IServiceProvider)borderFocusContext);
                context.ProvideTargetProperty = null;
                borderFocusBrushTarget.Value = borderFocusBrush;
                context.PopParent();
                borderFocusSetterTarget.Add(borderFocusBrushSetter);
                borderFocusStyleTarget.Add(new global::Avalonia.Styling.Setter
                {
                    // Thickness 1 on all four sides, paired with the brush above. Without it the
                    // border's thickness stays at whatever the template binding supplies.
                    Property = global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty, 
                    Value = new global::Avalonia.Thickness(1.0, 1.0, 1.0, 1.0)
                });
                // Pops the focus style; the pop that follows removes the theme, leaving the
                // context's parent stack as it was on entry.
                context.PopParent();
                themeTarget.Add(borderFocusStyle);
                context.PopParent();
                // The theme is returned as object; the caller casts it as needed.
                return theme;
            }
            /// <summary>
            /// Builds the template's visual tree: the root ContinuousCornerBorder with a single
            /// ContentPresenter child. It returns the border so the template system can attach it
            /// to the ListBoxItem.
            /// </summary>
            public static object Build_223(IServiceProvider provider)
            {
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(provider);
                // IntermediateRoot is set before any child is created so that nested lookups
                // through the context can reach the root under construction.
                context.IntermediateRoot = new global::MultiGitGui.Ui.Controls.ContinuousCornerBorder();
                object rootObject = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)rootObject).BeginInit();
                var border = rootObject as global::MultiGitGui.Ui.Controls.ContinuousCornerBorder;
                // rootObject, border and root are all the same instance, viewed through different
                // variables; pushing it makes it the parent for the presenter's setup.
                context.PushParent(border);
                var root = rootObject as global::MultiGitGui.Ui.Controls.ContinuousCornerBorder;
                var borderTarget = root;
                border.Name = "PART_LayoutRoot";
                var registeredBorder = border;
                // Registering the name in the context's name scope lets name-based lookups on the
                // instantiated template find the border; the Name property alone is what the
                // theme's PART_LayoutRoot selectors match.
                context.AvaloniaNameScope.Register("PART_LayoutRoot", registeredBorder);
                // TemplateBindings forward the ListBoxItem's Background, BorderBrush,
                // BorderThickness, CornerRadius and Padding onto the border, so values set on the
                // item reach its visual.
                borderTarget.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                borderTarget.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
                borderTarget.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
                borderTarget.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
                borderTarget.Bind(global::Avalonia.Controls.Decorator.PaddingProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
                // MinHeight is forwarded from the item's own MinHeight, so a minimum set on the
                // ListBoxItem also constrains the rounded border.
                borderTarget.Bind(global::Avalonia.Layout.Layoutable.MinHeightProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Layout.Layoutable.MinHeightProperty).ProvideValue());
                // Both values use Template priority. ClipToBounds keeps the child and its
                // background inside the border's bounds, and IsTemplateFocusTarget marks this
                // border as the template's focus target.
                borderTarget.SetValue(global::Avalonia.Visual.ClipToBoundsProperty, true, global::Avalonia.Data.BindingPriority.Template);
                borderTarget.SetValue(global::Avalonia.Controls.Primitives.TemplatedControl.IsTemplateFocusTargetProperty, true, global::Avalonia.Data.BindingPriority.Template);
                var childTarget = root;
                // The presenter enters initialization before it is attached as the border's child,
                // and its EndInit runs before the root's.
                var presenter = new global::Avalonia.Controls.Presenters.ContentPresenter() as global::Avalonia.Controls.Presenters.ContentPresenter;
                global::System.ComponentModel.ISupportInitialize supportInitialize = presenter;
                supportInitialize.BeginInit();
                childTarget.Child = presenter;
                var presenterNode = presenter as global::Avalonia.Controls.Presenters.ContentPresenter;
                var presenterParent = presenterNode;
                context.PushParent(presenterParent);
                var presenterTarget = presenterNode;
                // The presenter's name matches the PART_ContentPresenter selectors in Build_222;
                // renaming it leaves those presenter styles matching nothing.
                presenterNode.Name = "PART_ContentPresenter";
                var registeredPresenter = presenterNode;
                context.AvaloniaNameScope.Register("PART_ContentPresenter", registeredPresenter);
                // The Content TemplateBinding is passed to XamlDynamicSetters.le together with
                // Template priority instead of through Bind like the other properties.
                XamlDynamicSetters.le(presenterTarget, global::Avalonia.Data.BindingPriority.Template, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                presenterTarget.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
                // The item's HorizontalContentAlignment and VerticalContentAlignment become the
                // presenter's own alignments. For example, HorizontalContentAlignment=Stretch on
                // the item makes the presenter fill the border's width.
                presenterTarget.Bind(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue());
                presenterTarget.Bind(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue());
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var foregroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MggForegroundBrush");
                var foregroundContext = context;
                // Here the target property is assigned directly from
                // ContentPresenter.ForegroundProperty rather than from a helper, and it is cleared
                // to null once the value is provided.
                context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var foreground = foregroundResource.ProvideValue((global::System.IServiceProvider)foregroundContext);
                context.ProvideTargetProperty = null;
                // The foreground is bound to the MggForegroundBrush dynamic resource on the
                // presenter itself, in addition to the theme's Foreground setters that target the
                // same presenter.
                presenterTarget.Bind(foregroundProperty, foreground);
                // Pops the presenter and ends its initialization, then pops the root and ends the
                // root's, undoing the setup in reverse order.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)presenterNode).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                // Returns the same instance that was stored in IntermediateRoot and initialized
                // above.
                return border;
            }
        }
    }
}
