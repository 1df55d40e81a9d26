/*
 * Builds the cells for the history grid's columns in code, each bound by property name to the
 * row's data context, and populates the view either through a registered load callback or through
 * PopulateXaml. The column builders share two helpers: TextCell wraps a bound TextBlock in a
 * Border that carries a bound tooltip, and Badge returns a right-aligned bound TextBlock styled
 * only by class names.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.App.Views;

public partial class HistoryView : UserControl
{
    static void Populate(HistoryView view)
    {
        // A set callback replaces normal population entirely, and the return keeps PopulateXaml
        // from running after it.
        if (XamlLoadCallback != null)
        {
            XamlLoadCallback(view);
            return;
        }
        PopulateXaml(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private class XamlBuilders
    {
        public static object BuildCommitGraph(IServiceProvider services)
        {
            // Stretching vertically lets the graph drawing span the full row height, and its row
            // data comes from the Graph property.
            var cell = new CommitGraphCell
            {
                LaneWidth = 14d,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            cell.Bind(CommitGraphCell.RowProperty, new Binding("Graph"));
            return cell;
        }

        public static object BuildRepositoryName(IServiceProvider services) =>
            TextCell("RepositoryName", "RepositoryName", mono: false, trim: true);

        public static object BuildSummary(IServiceProvider services) =>
            TextCell("Summary", "Summary", mono: false, trim: true);

        public static object BuildRefs(IServiceProvider services) =>
            TextCell("Refs", "Refs", mono: true, trim: true);

        public static object BuildAuthor(IServiceProvider services) =>
            TextCell("Author", "Author", mono: false, trim: true);

        /// <summary>
        /// The tooltip binds the full Commit.Id while the text shows ShortId, so the complete
        /// identifier is available on hover.
        /// </summary>
        public static object BuildCommitId(IServiceProvider services) =>
            TextCell("Commit.Id", "ShortId", mono: true, trim: false);

        public static object BuildDisplayPath(IServiceProvider services) =>
            TextCell("DisplayPath", "DisplayPath", mono: true, trim: true);

        /// <summary>
        /// Additions and deletions differ only in the last style class, "success" here and
        /// "failure" below.
        /// </summary>
        public static object BuildAdditions(IServiceProvider services) =>
            Badge("Additions", "success");

        public static object BuildDeletions(IServiceProvider services) =>
            Badge("Deletions", "failure");

        // A transparent background keeps the whole cell hit-testable for the tooltip.
        static Border TextCell(string tipPath, string textPath, bool mono, bool trim)
        {
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            border.Bind(ToolTip.TipProperty, new Binding(tipPath));

            var text = new TextBlock
            {
                Margin = new Thickness(6d, 0d, 6d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The "mono" class is added only on request, so the summary, author and repository
            // name keep the default font.
            if (mono) text.Classes.Add("mono");
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            // The commit id cell passes trim as false, so its short id is never cut with an
            // ellipsis.
            if (trim) text.TextTrimming = TextTrimming.CharacterEllipsis;

            border.Child = text;
            return border;
        }

        static TextBlock Badge(string textPath, string kind)
        {
            var text = new TextBlock
            {
                Margin = new Thickness(4d, 0d, 4d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            text.Classes.Add("mono");
            text.Classes.Add("badge");
            text.Classes.Add(kind);
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            return text;
        }
    }
}
