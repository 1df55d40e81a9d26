/*
 * Builds two control themes for popup surfaces: a menu flyout presenter and a tooltip. Each theme
 * extends the theme already registered for its control type and swaps in a code-built template.
 * Both templates share the same outer structure: a shadow border, then a blurred glass border,
 * then the content host. The menu theme resolves its scroll-viewer theme once and captures it in
 * the template factory. Each template call builds a fresh element tree and registers named parts
 * in the given name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;

namespace CompiledAvaloniaXaml {
    public partial class PopupControlThemes {
        private partial class ThemeBuilders {
            public static object BuildMenuFlyoutPresenterTheme(IServiceProvider provider)
            {
                // The direct cast in the next line throws if the resource found under the
                // MenuFlyoutPresenter type key is not a ControlTheme. That resource is the theme
                // being extended.
                var theme = new ControlTheme { TargetType = typeof(MenuFlyoutPresenter) };
                theme.BasedOn = (ControlTheme) new StaticResourceExtension(typeof(MenuFlyoutPresenter)).ProvideValue(provider);
                // Looked up once, when the theme is built; every template instance reuses this
                // value. The "as" cast yields null if the resource is not a ControlTheme.
                var scrollViewerTheme = new StaticResourceExtension("FluentMenuScrollViewer").ProvideValue(provider) as ControlTheme;
                theme.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<MenuFlyoutPresenter>((presenter, scope) => BuildMenuFlyoutPresenterTemplate(scrollViewerTheme, scope))));
                return theme;
            }

            public static Control BuildMenuFlyoutPresenterTemplate(ControlTheme scrollViewerTheme, INameScope scope)
            {
                var shadowBorder = new ContinuousCornerBorder();
                // Template-priority values rank above style setters, so styles cannot override
                // these inner elements, but local values set on them still can.
                shadowBorder.SetValue(ContinuousCornerBorder.BackgroundProperty, (IBrush) new ImmutableSolidColorBrush(16777215), BindingPriority.Template);
                shadowBorder.SetValue(ContinuousCornerBorder.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                // Keeps 12 units free on the right and bottom edges of the outer border.
                // ClipToBounds false below lets the box shadow draw past the border's bounds.
                shadowBorder.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12), BindingPriority.Template);
                // The outer and inner borders both take the presenter's CornerRadius, so the
                // shadow and the glass fill follow the same outline.
                shadowBorder.Bind((AvaloniaProperty) ContinuousCornerBorder.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                // GetResourceObservable searches resources upward from this element and pushes a
                // new value whenever the resource changes.
                shadowBorder.Bind(ContinuousCornerBorder.BoxShadowProperty, shadowBorder.GetResourceObservable("MggFlyoutShadow"), BindingPriority.Template);
                shadowBorder.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);

                var layoutRoot = new PopupGlassBorder();
                shadowBorder.Child = layoutRoot;
                layoutRoot.Name = "LayoutRoot";
                // Registering the element in the scope lets it be found by name from the templated
                // control.
                scope.Register("LayoutRoot", layoutRoot);
                layoutRoot.Bind(ContinuousCornerBorder.BackgroundProperty, layoutRoot.GetResourceObservable("MggPopoverBackgroundBrush"), BindingPriority.Template);
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                // Menu padding comes from a shared resource, while the tooltip template forwards
                // its own Padding instead.
                layoutRoot.Bind(Decorator.PaddingProperty, layoutRoot.GetResourceObservable("FlyoutBorderThemePadding"), BindingPriority.Template);
                layoutRoot.Bind((AvaloniaProperty) Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                // The menu uses a blur radius of 20; the tooltip uses 16. Whether the blur applies
                // at all follows the MggBackdropEnabled resource.
                layoutRoot.SetValue(BackdropBlurBorder.BlurRadiusProperty, 20d, BindingPriority.Template);
                layoutRoot.Bind(BackdropBlurBorder.IsBackdropEnabledProperty, layoutRoot.GetResourceObservable("MggBackdropEnabled"), BindingPriority.Template);
                // Clipping the glass border keeps scrolled items from drawing outside it, unlike
                // the unclipped outer shadow border.
                layoutRoot.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                var scrollViewer = new ScrollViewer();
                layoutRoot.Child = scrollViewer;
                // Scroll bar visibility is taken from the ScrollViewer attached values set on the
                // presenter itself, so menus can set these per instance.
                scrollViewer.Bind((AvaloniaProperty) ScrollViewer.HorizontalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty).ProvideValue());
                // The captured theme is set at template priority; a null capture clears the theme
                // slot.
                scrollViewer.SetValue(StyledElement.ThemeProperty, scrollViewerTheme, BindingPriority.Template);
                scrollViewer.Bind((AvaloniaProperty) ScrollViewer.VerticalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.VerticalScrollBarVisibilityProperty).ProvideValue());

                var itemsPresenter = new ItemsPresenter();
                scrollViewer.Content = itemsPresenter;
                itemsPresenter.Name = "PART_ItemsPresenter";
                scope.Register("PART_ItemsPresenter", itemsPresenter);
                itemsPresenter.Bind((AvaloniaProperty) ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty).ProvideValue());
                itemsPresenter.Bind(Layoutable.MarginProperty, itemsPresenter.GetResourceObservable("MenuFlyoutScrollerMargin"), BindingPriority.Template);
                // Continue lets Tab move on past the last item instead of stopping or wrapping
                // inside the list.
                itemsPresenter.SetValue(KeyboardNavigation.TabNavigationProperty, KeyboardNavigationMode.Continue, BindingPriority.Template);
                // Makes the presenter a shared-size scope, so Grid columns with the same
                // SharedSizeGroup inside different menu items line up with each other.
                itemsPresenter.SetValue(Grid.IsSharedSizeScopeProperty, true, BindingPriority.Template);

                return shadowBorder;
            }

            public static object BuildToolTipTheme(IServiceProvider provider)
            {
                var theme = new ControlTheme { TargetType = typeof(ToolTip) };
                // Same base-theme pattern as the menu: the cast throws if the ToolTip type key
                // resolves to something other than a ControlTheme.
                theme.BasedOn = (ControlTheme) new StaticResourceExtension(typeof(ToolTip)).ProvideValue(provider);
                theme.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ToolTip>((toolTip, scope) => BuildToolTipTemplate(scope))));
                // Nesting() makes the selector match the ToolTip itself, not a child, when it has
                // the :open pseudo-class. While open, Opacity is set to 1 at style priority.
                var openStyle = new Style(x => x.Nesting().Class(":open"));
                openStyle.Add(new Setter(Visual.OpacityProperty, 1d));
                theme.Add(openStyle);
                return theme;
            }

            public static Control BuildToolTipTemplate(INameScope scope)
            {
                var shadowBorder = new ContinuousCornerBorder();
                shadowBorder.SetValue(ContinuousCornerBorder.BackgroundProperty, (IBrush) new ImmutableSolidColorBrush(16777215), BindingPriority.Template);
                shadowBorder.SetValue(ContinuousCornerBorder.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                shadowBorder.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12), BindingPriority.Template);
                shadowBorder.Bind((AvaloniaProperty) ContinuousCornerBorder.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                shadowBorder.Bind(ContinuousCornerBorder.BoxShadowProperty, shadowBorder.GetResourceObservable("MggFlyoutShadow"), BindingPriority.Template);
                shadowBorder.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);

                var layoutRoot = new PopupGlassBorder();
                shadowBorder.Child = layoutRoot;
                layoutRoot.Name = "PART_LayoutRoot";
                // The tooltip registers its glass border as PART_LayoutRoot; the menu template
                // uses the name LayoutRoot.
                scope.Register("PART_LayoutRoot", layoutRoot);
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                layoutRoot.Bind(ContinuousCornerBorder.BackgroundProperty, layoutRoot.GetResourceObservable("MggTooltipBackgroundBrush"), BindingPriority.Template);
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty).ProvideValue());
                layoutRoot.Bind((AvaloniaProperty) ContinuousCornerBorder.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                layoutRoot.SetValue(BackdropBlurBorder.BlurRadiusProperty, 16d, BindingPriority.Template);
                layoutRoot.Bind(BackdropBlurBorder.IsBackdropEnabledProperty, layoutRoot.GetResourceObservable("MggBackdropEnabled"), BindingPriority.Template);
                layoutRoot.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                var contentPresenter = new ContentPresenter();
                layoutRoot.Child = contentPresenter;
                contentPresenter.Name = "PART_ContentPresenter";
                scope.Register("PART_ContentPresenter", contentPresenter);
                // MaxWidth is forwarded to both the glass border and the presenter. Combined with
                // the Wrap setting below, long text breaks at the tooltip's MaxWidth and does not
                // overflow.
                contentPresenter.Bind((AvaloniaProperty) Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty).ProvideValue());
                contentPresenter.Bind((AvaloniaProperty) ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                contentPresenter.Bind((AvaloniaProperty) ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue());
                // TextBlock.LetterSpacing is set on the presenter so text in the content can pick
                // it up from there. It mirrors the ToolTip's own LetterSpacing.
                contentPresenter.Bind((AvaloniaProperty) TextBlock.LetterSpacingProperty, new TemplateBinding(TemplatedControl.LetterSpacingProperty).ProvideValue());
                // Wrap is fixed at template priority, so a style on the ToolTip cannot switch
                // wrapping off for this presenter.
                contentPresenter.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);

                return shadowBorder;
            }
        }
    }
}
