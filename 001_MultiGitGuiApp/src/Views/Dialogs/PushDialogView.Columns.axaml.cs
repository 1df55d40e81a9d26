/*
 * Builds cell controls for the push dialog's grid, each bound by property name through
 * ReflectionBinding to the row's data context. It also tells the topic and comment columns apart
 * by their sort member path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MultiGitGui.App.Views.Dialogs;

public partial class PushDialogView : UserControl
{
    /// <summary>
    /// Exact, case-sensitive match, so a column whose SortMemberPath is null or differs in case is
    /// not treated as the topic column.
    /// </summary>
    private static bool IsTopicColumn(DataGridTextColumn column) => column.SortMemberPath == "Topic";

    private static bool IsCommentColumn(DataGridTextColumn column) => column.SortMemberPath == "Comment";

    /// <summary>Cell content showing the row's label.</summary>
    private static Control BuildLabel()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        return label;
    }

    /// <summary>Cell content showing the repository name, trimmed, with the full name as tooltip.</summary>
    private static Control BuildRepositoryRow() => BuildTrimmedCell("RepositoryName");

    /// <summary>Cell content showing the notes, trimmed, with the full notes as tooltip.</summary>
    private static Control BuildNotesRow() => BuildTrimmedCell("Notes");

    private static Control BuildTrimmedCell(string path)
    {
        // CharacterEllipsis cuts long text at the cell edge and adds an ellipsis.
        var text = new TextBlock
        {
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));

        // The transparent background lets Avalonia hit-test the whole stretched cell, so hovering
        // anywhere in it shows the tooltip.
        var border = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = text
        };
        // Binds the tooltip to the same path, so the full untrimmed value is visible on hover.
        border.Bind(ToolTip.TipProperty, new ReflectionBinding(path));
        return border;
    }
}
