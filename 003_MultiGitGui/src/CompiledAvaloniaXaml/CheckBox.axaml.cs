/*
 * Two static builders each return an Avalonia object for a themed control. Build_248 assembles the
 * visual tree of a check-box-style template: a two-column root grid, a background border across
 * both columns, a 16-pixel check area in the first column and a content presenter in the second.
 * It registers named parts in a shared name scope and binds their brushes and layout to the
 * templated parent or to dynamic theme resources. Build_249 creates a RadioButton ControlTheme
 * that extends the existing RadioButton theme and swaps in a template whose tree is built later by
 * Build_250.
 */
using Avalonia;

namespace CompiledAvaloniaXaml
{
    public partial class bh
    {
        private partial class XamlClosure_2
        {
            public static object Build_248(global::System.IServiceProvider serviceProvider)
            {
                // Uses the provider's name scope if one is offered; otherwise a fresh NameScope is
                // used, so registrations below still succeed when the provider is null or has
                // none.
                var nameScope = serviceProvider?.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope
                    ?? new global::Avalonia.Controls.NameScope();

                // The first column is a fixed 16 pixels, matching the check area's 16-pixel width,
                // and the star column gives the content all remaining width.
                var rootGrid = new global::Avalonia.Controls.Grid
                {
                    Name = "RootGrid",
                    ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions
                    {
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(16d, global::Avalonia.Controls.GridUnitType.Pixel)),
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)),
                    },
                };
                // Registering each named element lets it be looked up by name later, for example
                // the PART_ elements the control expects.
                nameScope.Register("RootGrid", rootGrid);

                var border = new global::MultiGitGui.Ui.Controls.ContinuousCornerBorder { Name = "PART_Border" };
                nameScope.Register("PART_Border", border);
                // ColumnSpan 2 stretches this border behind both the check area and the content.
                // Template priority lets a local value on the element override it.
                border.SetValue(global::Avalonia.Controls.Grid.ColumnSpanProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                // These TemplateBindings tie the border's look to the templated control, so
                // setting Background, BorderBrush, BorderThickness or CornerRadius on the control
                // repaints the whole box.
                border.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                border.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
                border.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
                border.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
                rootGrid.Children.Add(border);

                // No Grid.Column is set, so this grid stays in column 0, the 16-pixel column.
                var checkGrid = new global::Avalonia.Controls.Grid();
                checkGrid.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 16d, global::Avalonia.Data.BindingPriority.Template);
                // Height comes from the CheckBoxMinHeight dynamic resource, so it follows theme
                // changes at runtime.
                checkGrid.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"CheckBoxMinHeight").ProvideValue(serviceProvider));
                checkGrid.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                // Top alignment keeps the box beside the first line of text when wrapped content
                // makes the row taller.
                checkGrid.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Top, global::Avalonia.Data.BindingPriority.Template);
                rootGrid.Children.Add(checkGrid);

                var normalRectangle = new global::MultiGitGui.Ui.Controls.ContinuousCornerBorder { Name = "NormalRectangle" };
                nameScope.Register("NormalRectangle", normalRectangle);
                // A 14×14 box centred in the 16-pixel area leaves a 1-pixel gap on each side,
                // since (16 − 14) / 2 = 1.
                normalRectangle.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 14d, global::Avalonia.Data.BindingPriority.Template);
                normalRectangle.SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 14d, global::Avalonia.Data.BindingPriority.Template);
                normalRectangle.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                normalRectangle.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                // The stroke, fill and thickness come from the "Unchecked" dynamic resources.
                // Because these are dynamic bindings, a theme switch updates the box without
                // rebuilding it.
                normalRectangle.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"CheckBoxCheckBackgroundStrokeUnchecked").ProvideValue(serviceProvider));
                normalRectangle.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"CheckBoxCheckBackgroundFillUnchecked").ProvideValue(serviceProvider));
                normalRectangle.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.BorderThicknessProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"CheckBoxBorderThemeThickness").ProvideValue(serviceProvider));
                normalRectangle.Bind(global::MultiGitGui.Ui.Controls.ContinuousCornerBorder.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
                // Layout rounding is off, so the 14-pixel box is not snapped to device pixels and
                // keeps fractional positions under display scaling.
                normalRectangle.SetValue(global::Avalonia.Layout.Layoutable.UseLayoutRoundingProperty, false, global::Avalonia.Data.BindingPriority.Template);
                checkGrid.Children.Add(normalRectangle);

                // The Viewbox uses its default Uniform stretch, so it scales its 12×12 panel to
                // fill 14×14. That is a factor of 14 / 12 ≈ 1.167.
                var viewbox = new global::Avalonia.Controls.Viewbox();
                viewbox.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 14d, global::Avalonia.Data.BindingPriority.Template);
                viewbox.SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 14d, global::Avalonia.Data.BindingPriority.Template);
                viewbox.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                viewbox.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                viewbox.SetValue(global::Avalonia.Layout.Layoutable.UseLayoutRoundingProperty, false, global::Avalonia.Data.BindingPriority.Template);
                checkGrid.Children.Add(viewbox);

                var glyphPanel = new global::Avalonia.Controls.Panel();
                // The panel is attached as the Viewbox's single child before it is sized. Its
                // 12×12 size is the coordinate space the glyph is scaled from.
                viewbox.Child = glyphPanel;
                glyphPanel.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 12d, global::Avalonia.Data.BindingPriority.Template);
                glyphPanel.SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 12d, global::Avalonia.Data.BindingPriority.Template);

                var checkGlyph = new global::Avalonia.Controls.Shapes.Path { Name = "CheckGlyph" };
                nameScope.Register("CheckGlyph", checkGlyph);
                // Opacity 0 makes the glyph invisible. It appears only if something with higher
                // priority raises the opacity.
                checkGlyph.SetValue(global::Avalonia.Visual.OpacityProperty, 0d, global::Avalonia.Data.BindingPriority.Template);
                checkGlyph.Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"CheckBoxCheckGlyphForegroundUnchecked").ProvideValue(serviceProvider));
                // Uniform stretch scales the path to its 8-unit width while keeping its aspect
                // ratio. After the Viewbox scaling, that is about 8 × 1.167 ≈ 9.3
                // device-independent pixels on screen.
                checkGlyph.SetValue(global::Avalonia.Controls.Shapes.Shape.StretchProperty, global::Avalonia.Media.Stretch.Uniform, global::Avalonia.Data.BindingPriority.Template);
                checkGlyph.SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 8d, global::Avalonia.Data.BindingPriority.Template);
                checkGlyph.SetValue(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                checkGlyph.SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                // Fixing LeftToRight stops the glyph from being mirrored when the control is laid
                // out right to left.
                checkGlyph.SetValue(global::Avalonia.Visual.FlowDirectionProperty, global::Avalonia.Media.FlowDirection.LeftToRight, global::Avalonia.Data.BindingPriority.Template);
                glyphPanel.Children.Add(checkGlyph);

                var contentPresenter = new global::Avalonia.Controls.Presenters.ContentPresenter { Name = "PART_ContentPresenter" };
                nameScope.Register("PART_ContentPresenter", contentPresenter);
                // Column 1 puts the content in the star column, to the right of the check area.
                contentPresenter.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                contentPresenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
                contentPresenter.Bind(global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                // The control's Padding is applied as the presenter's Margin, so padding spaces
                // the content away from the check area and the border.
                contentPresenter.Bind(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
                // HorizontalContentAlignment and VerticalContentAlignment on the control become
                // the presenter's own alignment, so they position the content inside column 1.
                contentPresenter.Bind(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue());
                contentPresenter.Bind(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue());
                // Wrap lets long text break across lines inside the star column instead of being
                // clipped or widening the control.
                contentPresenter.SetValue(global::Avalonia.Controls.Presenters.ContentPresenter.TextWrappingProperty, global::Avalonia.Media.TextWrapping.Wrap, global::Avalonia.Data.BindingPriority.Template);
                rootGrid.Children.Add(contentPresenter);

                // The root grid is returned as object. The name scope is not returned, so named
                // lookups go through the scope obtained above.
                return rootGrid;
            }

            public static unsafe object Build_249(global::System.IServiceProvider serviceProvider)
            {
                // The theme applies to RadioButton. Only the template setter added below is
                // defined here, so every other setter comes from the base theme.
                var controlTheme = new global::Avalonia.Styling.ControlTheme
                {
                    TargetType = typeof(global::Avalonia.Controls.RadioButton),
                };
                // BasedOn resolves the resource keyed by the RadioButton type at build time. The
                // direct cast throws InvalidCastException if that resource is not a ControlTheme.
                controlTheme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)typeof(global::Avalonia.Controls.RadioButton)).ProvideValue(serviceProvider);

                // This setter replaces TemplatedControl.Template, so the RadioButton draws its
                // visuals from the template defined here.
                var templateSetter = new global::Avalonia.Styling.Setter
                {
                    Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                    Value = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
                    {
                        // The template's content is a deferred factory built from a function
                        // pointer to Build_250. That method runs when the template is applied, not
                        // while this theme is being built.
                        TargetType = typeof(global::Avalonia.Controls.RadioButton),
                        Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_250, serviceProvider),
                    },
                };
                // Adding the setter after BasedOn is set leaves the base theme's setters in effect
                // for every property except Template.
                controlTheme.Add(templateSetter);

                // The theme is returned as object for the caller to add to resources or apply.
                return controlTheme;
            }
        }
    }
}
