using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace MultiGitGui.App.Views;

public partial class RefsView : UserControl
{
    private partial class XamlViewBuilders
    {
        public static object BuildBoundPathIcon(IServiceProvider provider)
        {
            var icon = new PathIcon
            {
                Theme = new StaticResourceExtension("MggIcon").ProvideValue(provider) as ControlTheme,
                Data = new StaticResourceExtension("MggIconCheck").ProvideValue(provider) as Geometry,
                Margin = new Thickness(6, 0, 6, 0),
            };
            icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("MggAddedBrush"));
            icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsMain"));
            return icon;
        }

        public static object BuildAttributesBorder(IServiceProvider provider)
        {
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            border.Bind(ToolTip.TipProperty, new ReflectionBinding("Attributes"));

            var text = new TextBlock
            {
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.Classes.Add("mono");
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Pattern"));
            border.Child = text;

            return border;
        }

        public static object BuildPathBorder2(IServiceProvider provider)
        {
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            border.Bind(ToolTip.TipProperty, new ReflectionBinding("Path"));

            var text = new TextBlock
            {
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.Classes.Add("mono");
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
            border.Child = text;

            return border;
        }

        public static object BuildDownloadedIcon(IServiceProvider provider)
        {
            var icon = new PathIcon
            {
                Theme = new StaticResourceExtension("MggIcon").ProvideValue(provider) as ControlTheme,
                Data = new StaticResourceExtension("MggIconCheck").ProvideValue(provider) as Geometry,
                Margin = new Thickness(6, 0, 6, 0),
            };
            icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("MggAddedBrush"));
            icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDownloaded"));
            return icon;
        }
    }
}
