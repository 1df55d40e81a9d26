/*
 * Builds the visual tree for an AutoCompleteBox control template: a single Grid holding a rounded
 * background border, a frameless text box for typing, and a popup that shows the suggestion list.
 * Most visual properties are forwarded from the templated AutoCompleteBox through template
 * bindings, while others come from theme resources looked up by key. The text box, popup and list
 * box are registered under their PART_ names in the provided name scope, which is how
 * AutoCompleteBox finds its template parts. Inside the popup the parts nest from outside to inside
 * as a shadow border, then a blurred glass border, then the list box.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Converters;

namespace CompiledAvaloniaXaml
{
    public partial class InputControls
    {
        private partial class XamlClosure_2
        {
            // Template of the auto-complete box: rounded background, bare text box and suggestion popup.
            public static object Build_234(IServiceProvider prov)
            {
                // When the provider offers no INameScope, the ?. calls skip registration, and the
                // named parts cannot be found by name.
                var nameScope = prov.GetService(typeof(INameScope)) as INameScope;
                // The Grid has no rows or columns, so its children share one cell and the text box
                // is drawn over the background border.
                var root = new Grid();

                // The visible frame of the control comes from this border rather than from the
                // text box, which is made borderless further down.
                var background = new ContinuousCornerBorder();
                root.Children.Add(background);
                background.Name = "Background";
                nameScope?.Register("Background", background);
                background.Bind(ContinuousCornerBorder.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                background.Bind(ContinuousCornerBorder.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                background.Bind(ContinuousCornerBorder.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                background.Bind(ContinuousCornerBorder.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                // Its MinHeight and MinWidth follow the control's, so the frame is never smaller
                // than the minimum size set on the AutoCompleteBox.
                background.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty).ProvideValue());
                background.Bind(Layoutable.MinWidthProperty, new TemplateBinding(Layoutable.MinWidthProperty).ProvideValue());
                background.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                var textBox = new TextBox();
                root.Children.Add(textBox);
                textBox.Name = "PART_TextBox";
                nameScope?.Register("PART_TextBox", textBox);
                // The theme is resolved once, when the template is built. If the key is missing or
                // does not hold a ControlTheme, no theme is set here and the text box keeps
                // whatever theme it would otherwise get.
                if (new StaticResourceExtension("MggBareTextBoxTheme").ProvideValue(prov) is ControlTheme bareTheme)
                {
                    textBox.SetValue(StyledElement.ThemeProperty, bareTheme, BindingPriority.Template);
                }
                // A resource observable is used here instead of a one-time lookup, so the padding
                // follows later changes to the TextControlThemePadding resource.
                textBox.Bind(TemplatedControl.PaddingProperty, textBox.GetResourceObservable("TextControlThemePadding"));
                textBox.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty).ProvideValue());
                textBox.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                textBox.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
                textBox.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                textBox.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty).ProvideValue());
                // A fixed background, zero border thickness and zero corner radius stop the text
                // box from drawing its own box inside the Background border.
                textBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                textBox.SetValue(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0), BindingPriority.Template);
                textBox.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
                textBox.Bind(TextBox.PlaceholderTextProperty, new TemplateBinding(AutoCompleteBox.PlaceholderTextProperty).ProvideValue());
                textBox.Bind(TextBox.PlaceholderForegroundProperty, new TemplateBinding(AutoCompleteBox.PlaceholderForegroundProperty).ProvideValue());
                // The binding is two-way so caret moves made in the text box flow back to the
                // AutoCompleteBox's CaretIndex, and the other way round.
                textBox.Bind(TextBox.CaretIndexProperty, new TemplateBinding(AutoCompleteBox.CaretIndexProperty)
                {
                    Mode = BindingMode.TwoWay
                }.ProvideValue());
                textBox.Bind(TextBox.MaxLengthProperty, new TemplateBinding(AutoCompleteBox.MaxLengthProperty).ProvideValue());
                textBox.Bind(TextBox.InnerLeftContentProperty, new TemplateBinding(AutoCompleteBox.InnerLeftContentProperty).ProvideValue());
                textBox.Bind(TextBox.InnerRightContentProperty, new TemplateBinding(AutoCompleteBox.InnerRightContentProperty).ProvideValue());
                ((ResourceDictionary)textBox.Resources).AddDeferred("TextControlBackgroundFocused", _ => Build_235(prov));
                ((ResourceDictionary)textBox.Resources).AddDeferred("TextControlBackgroundPointerOver", _ => Build_236(prov));
                // A zero focused border thickness stops focus from adding a border inside the
                // outer frame.
                textBox.Resources.Add("TextControlBorderThemeThicknessFocused", new Thickness(0, 0, 0, 0));

                var popup = new Popup();
                root.Children.Add(popup);
                popup.Name = "PART_Popup";
                nameScope?.Register("PART_Popup", popup);
                // The shadow hint to the window manager is turned off; the visible shadow is drawn
                // by shadowBorder's BoxShadow instead.
                popup.SetValue(Popup.WindowManagerAddShadowHintProperty, false, BindingPriority.Template);
                // The binding is two-way, so when light dismiss closes the popup, false is written
                // back to IsDropDownOpen.
                popup.Bind(Popup.IsOpenProperty, new TemplateBinding(AutoCompleteBox.IsDropDownOpenProperty)
                {
                    Mode = BindingMode.TwoWay
                }.ProvideValue());
                popup.Bind(Layoutable.MaxHeightProperty, new TemplateBinding(AutoCompleteBox.MaxDropDownHeightProperty).ProvideValue());
                popup.SetValue(Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft, BindingPriority.Template);
                // The popup is anchored to the Background border rather than the text box. It
                // opens below that border's bottom edge, aligned to its left edge and 2 units
                // lower.
                popup.SetValue(Popup.PlacementTargetProperty, background, BindingPriority.Template);
                popup.SetValue(Popup.VerticalOffsetProperty, 2d, BindingPriority.Template);
                popup.SetValue(Popup.IsLightDismissEnabledProperty, true, BindingPriority.Template);
                popup.SetValue(Popup.InheritsTransformProperty, true, BindingPriority.Template);
                // The popup's MinWidth follows the width of the templated control's Bounds, passed
                // through the PopupShadowSpace converter. The reflection binding re-evaluates
                // whenever the control is resized.
                var minWidthBinding = new MultiBinding
                {
                    Converter = UiConverters.PopupShadowSpace
                };
                minWidthBinding.Bindings.Add(new ReflectionBinding
                {
                    Path = "Bounds.Width",
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                });
                popup.Bind(Layoutable.MinWidthProperty, minWidthBinding);

                // The 12-unit margin on the right and bottom leaves space inside the popup beyond
                // this border. ClipToBounds is false so the BoxShadow taken from MggFlyoutShadow
                // can draw outside the border's bounds.
                var shadowBorder = new ContinuousCornerBorder();
                popup.Child = shadowBorder;
                shadowBorder.SetValue(ContinuousCornerBorder.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                shadowBorder.SetValue(ContinuousCornerBorder.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                shadowBorder.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12), BindingPriority.Template);
                shadowBorder.Bind(ContinuousCornerBorder.CornerRadiusProperty, shadowBorder.GetResourceObservable("OverlayCornerRadius"));
                shadowBorder.Bind(ContinuousCornerBorder.BoxShadowProperty, shadowBorder.GetResourceObservable("MggFlyoutShadow"));
                shadowBorder.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);

                // The glass panel takes its brushes, thickness and padding from resources, so it
                // changes with the theme. Its backdrop blur radius is 20, and whether the blur is
                // applied follows the MggBackdropEnabled resource.
                var popupBorder = new PopupGlassBorder();
                shadowBorder.Child = popupBorder;
                popupBorder.Name = "PopupBorder";
                nameScope?.Register("PopupBorder", popupBorder);
                popupBorder.Bind(ContinuousCornerBorder.BackgroundProperty, popupBorder.GetResourceObservable("MggPopoverBackgroundBrush"));
                popupBorder.Bind(ContinuousCornerBorder.BorderBrushProperty, popupBorder.GetResourceObservable("ComboBoxDropDownBorderBrush"));
                popupBorder.Bind(ContinuousCornerBorder.BorderThicknessProperty, popupBorder.GetResourceObservable("ComboBoxDropdownBorderThickness"));
                popupBorder.Bind(Decorator.PaddingProperty, popupBorder.GetResourceObservable("ComboBoxDropdownBorderPadding"));
                popupBorder.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                popupBorder.Bind(ContinuousCornerBorder.CornerRadiusProperty, popupBorder.GetResourceObservable("OverlayCornerRadius"));
                popupBorder.SetValue(BackdropBlurBorder.BlurRadiusProperty, 20d, BindingPriority.Template);
                popupBorder.Bind(BackdropBlurBorder.IsBackdropEnabledProperty, popupBorder.GetResourceObservable("MggBackdropEnabled"));
                // Clipping is on here so the list content stays inside the panel's bounds.
                popupBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                // AutoCompleteBox looks up the suggestion list by the name
                // PART_SelectingItemsControl. Its background and border are cleared so only the
                // glass panel behind it shows.
                var listBox = new ListBox();
                popupBorder.Child = listBox;
                listBox.Name = "PART_SelectingItemsControl";
                nameScope?.Register("PART_SelectingItemsControl", listBox);
                listBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                listBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
                // The list's MaxHeight is bound to the same MaxDropDownHeight as the popup, so the
                // list cannot grow taller than the popup.
                listBox.Bind(Layoutable.MaxHeightProperty, new TemplateBinding(AutoCompleteBox.MaxDropDownHeightProperty).ProvideValue());
                listBox.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(AutoCompleteBox.ItemTemplateProperty).ProvideValue());
                listBox.Bind(Layoutable.MarginProperty, listBox.GetResourceObservable("ComboBoxDropdownContentMargin"));
                // The ScrollViewer scroll-bar visibility values set on the AutoCompleteBox are
                // passed on to the list through these attached properties.
                listBox.Bind(ScrollViewer.HorizontalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.HorizontalScrollBarVisibilityProperty).ProvideValue());
                listBox.Bind(ScrollViewer.VerticalScrollBarVisibilityProperty, new TemplateBinding(ScrollViewer.VerticalScrollBarVisibilityProperty).ProvideValue());

                return root;
            }
        }
    }
}
