/*
 * Static factories that build, in code, the cell contents for RefsView rows. The public builders
 * receive the IServiceProvider that XAML markup passes in. Each one creates a small control tree
 * and binds it by property name to the row's DataContext through ReflectionBinding. Text cells
 * that can be long sit inside a stretched Border whose tooltip shows the full value. The submodule
 * badges and the lock icon switch their visibility from boolean row properties. Localized badge
 * text comes from TrExtension and goes through SetLocalizedText, which accepts either a binding or
 * a plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Views
{
    public partial class RefsView : UserControl
    {
        private partial class XamlViewBuilders
        {
            /// <summary>
            /// Shows the row's Ref value. The "mono" and "muted" classes let styles defined
            /// elsewhere pick its look. The 6-unit left and right margin matches the other cells
            /// built here.
            /// </summary>
            public static object BuildRefTextBlock(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock
                {
                    Margin = new Thickness(6d, 0d, 6d, 0d)
                };
                textBlock.Classes.Add("mono");
                textBlock.Classes.Add("muted");
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                // ReflectionBinding looks up "Ref" by reflection on the DataContext at runtime, so
                // renaming the model property breaks this cell at runtime rather than at compile
                // time.
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Ref"));
                return textBlock;
            }

            public static object BuildMessageBorder(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // The tooltip repeats the full Message because the text block below trims long
                // text with an ellipsis.
                border.Bind(ToolTip.TipProperty, new ReflectionBinding("Message"));

                var textBlock = new TextBlock();
                border.Child = textBlock;
                textBlock.Margin = new Thickness(6d, 0d, 6d, 0d);
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return border;
            }

            public static object BuildTimeTextBlock(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock
                {
                    Margin = new Thickness(6d, 0d, 6d, 0d)
                };
                textBlock.Classes.Add("mono");
                textBlock.Classes.Add("muted");
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                // The raw Time value passes through AppConverters.RelativeTime before display.
                // That converter decides the string the user sees.
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Time")
                {
                    Converter = AppConverters.RelativeTime
                });
                return textBlock;
            }

            /// <summary>
            /// Builds the same tree as BuildPathBorder: a hit-testable Border with a Path tooltip
            /// around a trimmed "mono" text block also bound to Path.
            /// </summary>
            public static object BuildPathTooltipBorder(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                border.Bind(ToolTip.TipProperty, new ReflectionBinding("Path"));

                var textBlock = new TextBlock();
                border.Child = textBlock;
                textBlock.Margin = new Thickness(6d, 0d, 6d, 0d);
                textBlock.Classes.Add("mono");
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return border;
            }

            /// <summary>
            /// Lays out up to three warning badges side by side, 4 units apart, and each badge is
            /// visible only while its boolean is true. For example, with IsOutOfDate and
            /// HasLocalModifications true and IsUninitialized false, only the SubmoduleStatusStale
            /// and SubmoduleStatusDirty badges show. With all three false the panel shows no
            /// badges, but the Border still carries the Url tooltip.
            /// </summary>
            public static object BuildSubmoduleStatusPanel(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                border.Bind(ToolTip.TipProperty, new ReflectionBinding("Url"));

                var stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Orientation = Orientation.Horizontal;
                stackPanel.Spacing = 4d;
                stackPanel.Margin = new Thickness(6d, 0d, 6d, 0d);

                var uninitializedBadge = new TextBlock();
                stackPanel.Children.Add(uninitializedBadge);
                // ProvideValue may return a binding or a plain value. SetLocalizedText handles
                // both, so the badge works whichever form TrExtension yields.
                SetLocalizedText(uninitializedBadge, new TrExtension("SubmoduleStatusInit").ProvideValue(serviceProvider));
                uninitializedBadge.Classes.Add("badge");
                uninitializedBadge.Classes.Add("warning");
                uninitializedBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsUninitialized"));

                var staleBadge = new TextBlock();
                stackPanel.Children.Add(staleBadge);
                SetLocalizedText(staleBadge, new TrExtension("SubmoduleStatusStale").ProvideValue(serviceProvider));
                staleBadge.Classes.Add("badge");
                staleBadge.Classes.Add("warning");
                staleBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsOutOfDate"));

                var dirtyBadge = new TextBlock();
                stackPanel.Children.Add(dirtyBadge);
                SetLocalizedText(dirtyBadge, new TrExtension("SubmoduleStatusDirty").ProvideValue(serviceProvider));
                dirtyBadge.Classes.Add("badge");
                dirtyBadge.Classes.Add("warning");
                dirtyBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasLocalModifications"));

                return border;
            }

            public static object BuildPathBorder(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                border.Bind(ToolTip.TipProperty, new ReflectionBinding("Path"));

                var textBlock = new TextBlock();
                border.Child = textBlock;
                textBlock.Margin = new Thickness(6d, 0d, 6d, 0d);
                textBlock.Classes.Add("mono");
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return border;
            }

            public static object BuildBranchTextBlock(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock
                {
                    Margin = new Thickness(6d, 0d, 6d, 0d)
                };
                textBlock.Classes.Add("mono");
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Branch"));
                // Long branch names are cut with an ellipsis. Unlike the Path and Message cells,
                // no tooltip shows the full name.
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }

            public static object BuildLockedPathIcon(IServiceProvider serviceProvider)
            {
                var icon = new PathIcon();
                // Both resources are looked up once, at build time. The as-casts give null when a
                // resource is not a ControlTheme or a Geometry, leaving the icon without a theme
                // or shape instead of throwing.
                icon.Theme = new StaticResourceExtension("MggIcon").ProvideValue(serviceProvider) as ControlTheme;
                icon.Data = new StaticResourceExtension("MggIconCheck").ProvideValue(serviceProvider) as Geometry;
                // GetResourceObservable keeps Foreground tied to the MggConflictBrush resource.
                // When that resource changes, for example on a theme switch, the icon colour
                // follows.
                icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("MggConflictBrush"));
                icon.Margin = new Thickness(6d, 0d, 6d, 0d);
                // The icon is visible only while the row's IsLocked is true.
                icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLocked"));
                return icon;
            }

            /// <summary>
            /// Puts a localized value onto a TextBlock, whether or not it can change later.
            /// </summary>
            private static void SetLocalizedText(TextBlock textBlock, object value)
            {
                // A binding is attached with Bind so the text can update later.
                if (value is BindingBase binding)
                {
                    textBlock.Bind(TextBlock.TextProperty, binding);
                }
                else
                {
                    // Any other value is converted once with ToString, so a string such as "Init"
                    // becomes the Text as is. A null value leaves Text null instead of throwing.
                    textBlock.Text = value?.ToString();
                }
            }
        }
    }
}
