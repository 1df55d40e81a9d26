/*
 * Builds a control theme for CheckBox that inherits the theme found under the CheckBox type key,
 * installs a template whose content is built later by Build_248, and adds state styles that
 * recolor the template's NormalRectangle border and CheckGlyph path. The theme and then the
 * template are pushed as parents on one shared context so that resource lookups resolve against
 * them, which means each push must be matched by a pop. Most brushes are dynamic resource
 * references, so they follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;

namespace CompiledAvaloniaXaml
{
    partial class bh
    {
        private partial class XamlClosure_2
        {
            public static unsafe object Build_247(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<Styles> context = CreateContext(serviceProvider);
                var theme = new ControlTheme { TargetType = typeof(CheckBox) };
                context.PushParent(theme);
                // The base theme is a static lookup keyed by the CheckBox type, so it is resolved
                // once here while the theme is the current parent.
                theme.BasedOn = (ControlTheme)new StaticResourceExtension(typeof(CheckBox)).ProvideValue(context);

                // Every brush setter goes through this helper with the same shared context, so it
                // yields a dynamic reference that updates when the keyed resource changes instead
                // of a fixed brush.
                object Resource(string key) => new DynamicResourceExtension(key).ProvideValue(context);

                // For pseudoClasses {":checked", ":pointerover"} and the name "NormalRectangle",
                // this chains both classes onto the nesting selector, so the style applies only
                // when the templated CheckBox has both classes. The style then reaches into the
                // template for a part of partType with that name.
                static Style PartStyle(Type partType, string partName, string[] pseudoClasses, params Setter[] setters)
                {
                    // Nesting(null) anchors the selector to the control the theme targets.
                    Selector selector = Selectors.Nesting(null);
                    foreach (string pseudoClass in pseudoClasses)
                    {
                        selector = Selectors.Class(selector, pseudoClass);
                    }

                    var style = new Style
                    {
                        Selector = Selectors.Name(Selectors.OfType(Selectors.Template(selector), partType), partName),
                    };
                    foreach (Setter setter in setters)
                    {
                        style.Add(setter);
                    }

                    return style;
                }

                var template = new ControlTemplate();
                // The template is the parent only while the deferred factory captures the context,
                // and Build_248 runs when the template is applied, not here. Popping restores the
                // theme as parent for the styles below.
                context.PushParent(template);
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_248), context);
                context.PopParent();
                theme.Add(new Setter(TemplatedControl.TemplateProperty, template));

                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":checked" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("CheckBoxCheckBackgroundFillChecked")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("CheckBoxCheckBackgroundStrokeChecked"))));

                // The glyph is given opacity 1 and a fill only in the checked state.
                theme.Add(PartStyle(typeof(Avalonia.Controls.Shapes.Path), "CheckGlyph", new[] { ":checked" },
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(Avalonia.Controls.Shapes.Shape.FillProperty, Resource("CheckBoxCheckGlyphForegroundChecked"))));

                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":pointerover" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("MggAccentSubtleBrush")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggAccentBrush"))));

                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":pressed" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("MggSelectionHoverBrush")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggAccentPressedBrush"))));

                // This background is a literal brush rather than a resource key, so it does not
                // follow resource changes.
                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":disabled" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggMutedBrush"))));

                // The combined-state styles come after the single-state ones, so where both match,
                // these later styles supply the values.
                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":checked", ":pointerover" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("MggAccentHoverBrush")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggAccentHoverBrush"))));

                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":checked", ":pressed" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("MggAccentPressedBrush")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggAccentPressedBrush"))));

                theme.Add(PartStyle(typeof(ContinuousCornerBorder), "NormalRectangle", new[] { ":checked", ":disabled" },
                    new Setter(ContinuousCornerBorder.BackgroundProperty, Resource("MggMutedBrush")),
                    new Setter(ContinuousCornerBorder.BorderBrushProperty, Resource("MggMutedBrush"))));

                // Popping the theme leaves the shared context's parent stack as it was before this
                // method ran.
                context.PopParent();
                return theme;
            }
        }
    }
}
