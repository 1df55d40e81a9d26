/*
 * Builds in code the visual trees for two Gerrit helper item templates: a change-message entry and
 * a reviewer vote row. Each call returns a fresh control tree, and its ReflectionBindings resolve
 * by property name against whatever DataContext the item has at runtime, so the bound names must
 * match the item's properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MultiGitGui.App.ViewModels.Gerrit;

namespace MultiGitGui.App.Views.Gerrit;

public partial class GerritHelperView : UserControl
{
    private partial class GerritHelperBuilders
    {
        /// <summary>
        /// Stacks a header row of author and date above the message body, which wraps instead of
        /// widening the panel.
        /// </summary>
        public static object BuildMessageHistory(IServiceProvider serviceProvider) => new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Spacing = 2,
            Children =
            {
                new StackPanel
                {
                    // Author and date sit side by side on one line.
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Classes = { "inlineRow" },
                    Children =
                    {
                        new TextBlock
                        {
                            // Author and Date are not shown raw; each passes through its converter
                            // to get display text.
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new ReflectionBinding("Author") { Converter = GerritAccountNickConverter.Instance },
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new ReflectionBinding("Date") { Converter = GerritSecondsConverter.Instance },
                        },
                    },
                },
                new TextBlock { [!TextBlock.TextProperty] = new ReflectionBinding("Message"), TextWrapping = TextWrapping.Wrap },
            },
        };

        /// <summary>
        /// The name column takes all leftover width, while the Auto score column joins the
        /// "GerritVoteScore" shared size group, so scores line up across rows when an ancestor sets
        /// Grid.IsSharedSizeScope.
        /// </summary>
        public static object BuildVoteRow(IServiceProvider serviceProvider) => new Grid
        {
            Classes = { "inlineRow" },
            Margin = new Thickness(0, 1, 0, 1),
            ColumnDefinitions =
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto), SharedSizeGroup = "GerritVoteScore" },
            },
            Children =
            {
                new TextBlock
                {
                    // Long nicks are cut with an ellipsis, and the tooltip binds the same Nick so
                    // the full name shows on hover.
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new ReflectionBinding("Nick"),
                    [!ToolTip.TipProperty] = new ReflectionBinding("Nick"),
                },
                new Panel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(8, 0, 0, 0),
                    Children =
                    {
                        new TextBlock
                        {
                            // Three stacked TextBlocks show the same ScoreText, and the
                            // IsPositive, IsNegative and IsZero bindings pick which one is
                            // visible; an item with only IsPositive true shows the score in
                            // MggAddedBrush, which DynamicResource re-reads when the theme's
                            // resources change.
                            [!TextBlock.TextProperty] = new ReflectionBinding("ScoreText"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MggAddedBrush"),
                            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsPositive"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new ReflectionBinding("ScoreText"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MggRemovedBrush"),
                            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsNegative"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new ReflectionBinding("ScoreText"),
                            Classes = { "muted" },
                            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsZero"),
                        },
                    },
                },
            },
        };
    }
}
