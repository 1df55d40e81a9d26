/*
 * Builds the visual tree of a combo box template and returns it. The root is a
 * DataValidationErrors host wrapping a grid with two columns: a star-sized column 0 and a 32-pixel
 * column 1. Column 0 holds the selected-item view, the placeholder and the editable text box.
 * Column 1 holds a drop-down overlay and glyph. Both background borders span the two columns, and
 * a Popup carries the item list. Most property values are either template bindings to the ComboBox
 * being templated or dynamic resource lookups through serviceProvider. Named parts are registered
 * in the INameScope taken from the same provider, so they can be looked up by name after the
 * template is applied.
 */
#pragma warning disable 1591

using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Converters;

namespace CompiledAvaloniaXaml
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class bh
    {
        private partial class XamlClosure_2
        {
            /// <summary>
            /// Shared by every element that needs an invisible but present fill. The top byte of
            /// the ARGB value is zero, so the brush is fully transparent.
            /// </summary>
            private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

            /// <summary>
            /// Each call creates a fresh tree, so every templated ComboBox gets its own elements.
            /// Only the static TransparentBrush is shared between instances.
            /// </summary>
            public static unsafe object Build_230(IServiceProvider serviceProvider)
            {
                // The cast yields null if the provider has no INameScope. Register tolerates this:
                // it still names elements but skips registration.
                INameScope nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                var root = new DataValidationErrors();
                // For example, with a 200-pixel-wide control, column 0 gets 168 pixels and column
                // 1 keeps 32.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(32d, GridUnitType.Pixel))
                    }
                };
                // Children are added in drawing order, so later elements paint over earlier ones
                // in the same cell.
                root.Content = grid;

                var background = new ContinuousCornerBorder();
                grid.Children.Add(background);
                // Besides being named, this border is the popup's PlacementTarget further down, so
                // it anchors where the drop-down opens.
                Register(background, "Background", nameScope);
                SetTemplated(background, Grid.ColumnProperty, 0);
                SetTemplated(background, Grid.ColumnSpanProperty, 2);
                BindTemplate(background, ContinuousCornerBorder.BackgroundProperty, TemplatedControl.BackgroundProperty);
                BindTemplate(background, ContinuousCornerBorder.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                BindTemplate(background, ContinuousCornerBorder.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                BindTemplate(background, ContinuousCornerBorder.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
                BindTemplate(background, Layoutable.MinHeightProperty, Layoutable.MinHeightProperty);
                BindTemplate(background, Layoutable.MinWidthProperty, Layoutable.MinWidthProperty);
                // Clipping keeps content inside the rounded corners supplied by the CornerRadius
                // binding.
                SetTemplated(background, Visual.ClipToBoundsProperty, true);

                var highlightBackground = new ContinuousCornerBorder();
                grid.Children.Add(highlightBackground);
                Register(highlightBackground, "HighlightBackground", nameScope);
                SetTemplated(highlightBackground, Grid.ColumnProperty, 0);
                SetTemplated(highlightBackground, Grid.ColumnSpanProperty, 2);
                // The fill is transparent, so this layer only contributes its border stroke over
                // the main background. It starts hidden and ignores hit testing, so it never
                // steals pointer input from the controls beneath it.
                SetTemplated(highlightBackground, ContinuousCornerBorder.BackgroundProperty, TransparentBrush);
                BindResource(highlightBackground, ContinuousCornerBorder.BorderBrushProperty, "ComboBoxBackgroundBorderBrushUnfocused", serviceProvider);
                BindTemplate(highlightBackground, ContinuousCornerBorder.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                BindTemplate(highlightBackground, ContinuousCornerBorder.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
                BindTemplate(highlightBackground, Layoutable.MinHeightProperty, Layoutable.MinHeightProperty);
                SetTemplated(highlightBackground, Visual.IsVisibleProperty, false);
                SetTemplated(highlightBackground, InputElement.IsHitTestVisibleProperty, false);

                var placeholderTextBlock = new TextBlock();
                grid.Children.Add(placeholderTextBlock);
                Register(placeholderTextBlock, "PlaceholderTextBlock", nameScope);
                SetTemplated(placeholderTextBlock, Grid.ColumnProperty, 0);
                // The placeholder follows the ComboBox content alignment and padding. It therefore
                // sits where the selected item's content would appear.
                BindTemplate(placeholderTextBlock, Layoutable.HorizontalAlignmentProperty, ComboBox.HorizontalContentAlignmentProperty);
                BindTemplate(placeholderTextBlock, Layoutable.VerticalAlignmentProperty, ComboBox.VerticalContentAlignmentProperty);
                BindResource(placeholderTextBlock, Visual.OpacityProperty, "TextControlPlaceholderOpacity", serviceProvider);
                BindTemplate(placeholderTextBlock, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);
                BindTemplate(placeholderTextBlock, TextBlock.TextProperty, ComboBox.PlaceholderTextProperty);
                BindTemplate(placeholderTextBlock, TextBlock.ForegroundProperty, ComboBox.PlaceholderForegroundProperty);
                // Visibility is derived from SelectionBoxItem through UiConverters.IsNull rather
                // than through a plain template binding, because the source is an object and not a
                // bool.
                placeholderTextBlock.Bind(Visual.IsVisibleProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty)
                {
                    Converter = UiConverters.IsNull
                });

                var contentPresenter = new ContentControl();
                grid.Children.Add(contentPresenter);
                Register(contentPresenter, "ContentPresenter", nameScope);
                BindTemplate(contentPresenter, ContentControl.ContentProperty, ComboBox.SelectionBoxItemProperty);
                BindTemplate(contentPresenter, ContentControl.ContentTemplateProperty, ComboBox.SelectionBoxItemTemplateProperty);
                SetTemplated(contentPresenter, Grid.ColumnProperty, 0);
                BindTemplate(contentPresenter, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);
                BindTemplate(contentPresenter, ContentControl.HorizontalContentAlignmentProperty, ComboBox.HorizontalContentAlignmentProperty);
                BindTemplate(contentPresenter, ContentControl.VerticalContentAlignmentProperty, ComboBox.VerticalContentAlignmentProperty);
                // BoolConverters.Not inverts IsEditable. This presenter is therefore shown exactly
                // when the text box below, bound directly to IsEditable, is hidden, so only one of
                // the two is visible at a time.
                contentPresenter.Bind(Visual.IsVisibleProperty, new TemplateBinding(ComboBox.IsEditableProperty)
                {
                    Converter = BoolConverters.Not
                });

                // The PART_ prefix follows the naming that Avalonia's ComboBox uses to find
                // template parts. Renaming this element would stop the control from finding the
                // text box.
                var editableTextBox = new TextBox();
                grid.Children.Add(editableTextBox);
                Register(editableTextBox, "PART_EditableTextBox", nameScope);
                SetTemplated(editableTextBox, Grid.ColumnProperty, 0);
                // The static resource is resolved once, when the tree is built. The "as" cast
                // leaves the theme null if the resource is not a ControlTheme.
                SetTemplated(editableTextBox, StyledElement.ThemeProperty,
                    new StaticResourceExtension("MggBareTextBoxTheme").ProvideValue(serviceProvider) as ControlTheme);
                BindResource(editableTextBox, TemplatedControl.PaddingProperty, "TextControlThemePadding", serviceProvider);
                SetTemplated(editableTextBox, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                BindTemplate(editableTextBox, Layoutable.VerticalAlignmentProperty, ComboBox.VerticalContentAlignmentProperty);
                BindTemplate(editableTextBox, TemplatedControl.ForegroundProperty, TemplatedControl.ForegroundProperty);
                // The text box's own background, border and corner radius are neutralised, so the
                // chrome drawn by the Background border shows through unchanged.
                SetTemplated(editableTextBox, TemplatedControl.BackgroundProperty, TransparentBrush);
                // A ReflectionBinding resolves the "Text" path at runtime against the templated
                // parent. TwoWay mode pushes typed text back to the ComboBox and pushes its Text
                // changes into the box.
                editableTextBox.Bind(TextBox.TextProperty, new ReflectionBinding("Text")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Mode = BindingMode.TwoWay
                });
                BindTemplate(editableTextBox, TextBox.PlaceholderTextProperty, ComboBox.PlaceholderTextProperty);
                SetTemplated(editableTextBox, TemplatedControl.BorderThicknessProperty, new Thickness(0d));
                SetTemplated(editableTextBox, TemplatedControl.CornerRadiusProperty, new CornerRadius(0d));
                SetTemplated(editableTextBox, Visual.ClipToBoundsProperty, false);
                BindTemplate(editableTextBox, Visual.IsVisibleProperty, ComboBox.IsEditableProperty);
                // Resources added here sit on the text box itself, so lookups from its theme find
                // these keys before any app-level ones.
                var textBoxResources = (ResourceDictionary)editableTextBox.Resources;
                // AddDeferred postpones running Build_231 and Build_232 until a key is first
                // requested. The closure keeps serviceProvider alive for that later call.
                textBoxResources.AddDeferred("TextControlBackgroundFocused", _ => Build_231(serviceProvider));
                textBoxResources.AddDeferred("TextControlBackgroundPointerOver", _ => Build_232(serviceProvider));
                // A zero focused border thickness stops the text box from drawing its own focus
                // frame inside the combo box.
                textBoxResources.Add("TextControlBorderThemeThicknessFocused", new Thickness(0d));

                var dropDownOverlay = new Border();
                grid.Children.Add(dropDownOverlay);
                Register(dropDownOverlay, "DropDownOverlay", nameScope);
                SetTemplated(dropDownOverlay, Grid.ColumnProperty, 1);
                SetTemplated(dropDownOverlay, Border.BackgroundProperty, TransparentBrush);
                // It is 30 wide with a right margin of 1, so it fills 31 of the 32 pixels in
                // column 1. The top and bottom margins of 1 keep it inside the outer border
                // stroke.
                SetTemplated(dropDownOverlay, Layoutable.MarginProperty, new Thickness(0d, 1d, 1d, 1d));
                SetTemplated(dropDownOverlay, Layoutable.WidthProperty, 30d);
                SetTemplated(dropDownOverlay, Visual.IsVisibleProperty, false);
                SetTemplated(dropDownOverlay, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right);

                var dropDownGlyph = new PathIcon();
                grid.Children.Add(dropDownGlyph);
                Register(dropDownGlyph, "DropDownGlyph", nameScope);
                SetTemplated(dropDownGlyph, Grid.ColumnProperty, 1);
                SetTemplated(dropDownGlyph, Layoutable.UseLayoutRoundingProperty, false);
                // Turning off hit testing lets clicks on the glyph fall through to the elements
                // beneath it.
                SetTemplated(dropDownGlyph, InputElement.IsHitTestVisibleProperty, false);
                SetTemplated(dropDownGlyph, Layoutable.HeightProperty, 12d);
                SetTemplated(dropDownGlyph, Layoutable.WidthProperty, 12d);
                // A 12-pixel glyph with a 10-pixel right margin spans 10 to 22 pixels from the
                // control's right edge, inside the 32-pixel column.
                SetTemplated(dropDownGlyph, Layoutable.MarginProperty, new Thickness(0d, 0d, 10d, 0d));
                SetTemplated(dropDownGlyph, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                SetTemplated(dropDownGlyph, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
                BindResource(dropDownGlyph, TemplatedControl.ForegroundProperty, "ComboBoxDropDownGlyphForeground", serviceProvider);
                SetTemplated(dropDownGlyph, PathIcon.DataProperty, Geometry.Parse("M1939 486L2029 576L1024 1581L19 576L109 486L1024 1401L1939 486Z"));

                var popup = new Popup();
                grid.Children.Add(popup);
                Register(popup, "PART_Popup", nameScope);
                SetTemplated(popup, Popup.WindowManagerAddShadowHintProperty, false);
                // TwoWay mode lets a light-dismiss close, enabled below, write false back into
                // IsDropDownOpen. Opening is also driven from the ComboBox side.
                popup.Bind(Popup.IsOpenProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty)
                {
                    Mode = BindingMode.TwoWay
                });
                // MaxDropDownHeight caps the popup height. Longer lists scroll in the ScrollViewer
                // inside it.
                BindTemplate(popup, Layoutable.MaxHeightProperty, ComboBox.MaxDropDownHeightProperty);
                // Combined with PlacementTarget, the popup opens below the Background border with
                // its left edge aligned to that border's left edge.
                SetTemplated(popup, Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft);
                SetTemplated<Control>(popup, Popup.PlacementTargetProperty, background);
                SetTemplated(popup, Popup.IsLightDismissEnabledProperty, true);
                SetTemplated(popup, Popup.InheritsTransformProperty, true);
                // The popup's minimum width is computed from the templated ComboBox's current
                // width by UiConverters.PopupShadowSpace. It is re-evaluated whenever Bounds.Width
                // changes.
                popup.Bind(Layoutable.MinWidthProperty, new MultiBinding
                {
                    Converter = UiConverters.PopupShadowSpace,
                    Bindings =
                    {
                        new ReflectionBinding("Bounds.Width")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                        }
                    }
                });

                var shadowBorder = new ContinuousCornerBorder();
                popup.Child = shadowBorder;
                SetTemplated(shadowBorder, ContinuousCornerBorder.BackgroundProperty, TransparentBrush);
                SetTemplated(shadowBorder, ContinuousCornerBorder.BorderThicknessProperty, new Thickness(0d));
                // The right and bottom margins of 12 reserve space inside the popup. With
                // ClipToBounds false, the box shadow can render into that space rather than being
                // cut off.
                SetTemplated(shadowBorder, Layoutable.MarginProperty, new Thickness(0d, 0d, 12d, 12d));
                BindResource(shadowBorder, ContinuousCornerBorder.CornerRadiusProperty, "OverlayCornerRadius", serviceProvider);
                BindResource(shadowBorder, ContinuousCornerBorder.BoxShadowProperty, "MggFlyoutShadow", serviceProvider);
                SetTemplated(shadowBorder, Visual.ClipToBoundsProperty, false);

                // PopupGlassBorder is used through ContinuousCornerBorder and BackdropBlurBorder
                // properties. Its styling is therefore driven by both property sets.
                var popupBorder = new PopupGlassBorder();
                shadowBorder.Child = popupBorder;
                Register(popupBorder, "PopupBorder", nameScope);
                BindResource(popupBorder, ContinuousCornerBorder.BackgroundProperty, "MggPopoverBackgroundBrush", serviceProvider);
                BindResource(popupBorder, ContinuousCornerBorder.BorderBrushProperty, "ComboBoxDropDownBorderBrush", serviceProvider);
                BindResource(popupBorder, ContinuousCornerBorder.BorderThicknessProperty, "ComboBoxDropdownBorderThickness", serviceProvider);
                BindResource(popupBorder, Decorator.PaddingProperty, "ComboBoxDropdownBorderPadding", serviceProvider);
                SetTemplated(popupBorder, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                BindResource(popupBorder, ContinuousCornerBorder.CornerRadiusProperty, "OverlayCornerRadius", serviceProvider);
                // The blur radius is fixed at 20. Whether the backdrop is drawn at all follows the
                // MggBackdropEnabled resource, so it can change at runtime.
                SetTemplated(popupBorder, BackdropBlurBorder.BlurRadiusProperty, 20d);
                BindResource(popupBorder, BackdropBlurBorder.IsBackdropEnabledProperty, "MggBackdropEnabled", serviceProvider);
                // Clipping here keeps the scrolled item list within the rounded popup corners.
                SetTemplated(popupBorder, Visual.ClipToBoundsProperty, true);

                var scrollViewer = new ScrollViewer();
                popupBorder.Child = scrollViewer;
                // These bindings resolve against the templated ComboBox, so scroll bar settings
                // applied to the ComboBox reach this inner viewer.
                BindTemplate(scrollViewer, ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollViewer.HorizontalScrollBarVisibilityProperty);
                // With chaining off, scrolling that reaches the end of the list does not pass on
                // to scrollable ancestors.
                SetTemplated(scrollViewer, ScrollViewer.IsScrollChainingEnabledProperty, false);
                BindTemplate(scrollViewer, ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollViewer.VerticalScrollBarVisibilityProperty);
                BindTemplate(scrollViewer, ScrollViewer.IsDeferredScrollingEnabledProperty, ScrollViewer.IsDeferredScrollingEnabledProperty);

                var itemsPresenter = new ItemsPresenter();
                scrollViewer.Content = itemsPresenter;
                // PART_ItemsPresenter is the part through which the ComboBox hosts its item
                // containers.
                Register(itemsPresenter, "PART_ItemsPresenter", nameScope);
                BindResource(itemsPresenter, Layoutable.MarginProperty, "ComboBoxDropdownContentMargin", serviceProvider);
                // Binding ItemsPanel lets a custom panel set on the ComboBox replace the default
                // layout of the list.
                BindTemplate(itemsPresenter, ItemsPresenter.ItemsPanelProperty, ItemsControl.ItemsPanelProperty);

                return root;
            }

            /// <summary>
            /// The element is named even when nameScope is null. Registering a name twice in the
            /// same scope is left to the INameScope implementation.
            /// </summary>
            private static void Register(StyledElement element, string name, INameScope nameScope)
            {
                element.Name = name;
                nameScope?.Register(name, element);
            }

            private static void SetTemplated<T>(AvaloniaObject target, StyledProperty<T> property, T value)
            {
                // Template priority places these values above plain style setters but below local
                // values and triggered style setters. Those can therefore still override them at
                // runtime.
                target.SetValue(property, value, BindingPriority.Template);
            }

            private static void BindTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source)
            {
                // A TemplateBinding reads the given property from the templated parent. These
                // bindings work only once the tree is attached to a ComboBox.
                target.Bind(property, new TemplateBinding(source));
            }

            private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                // A dynamic resource lookup follows the key through the logical tree and
                // application resources. The bound value therefore updates when the resource is
                // replaced, for example on a theme switch.
                target.Bind(property, new DynamicResourceExtension(key).ProvideValue(serviceProvider));
            }
        }
    }
}

#pragma warning restore 1591
