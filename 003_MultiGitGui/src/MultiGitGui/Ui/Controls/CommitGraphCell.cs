using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Draws one history row's part of the commit graph: a line per occupied lane, the lines from the
/// commit to its parents' lanes, and the commit's dot. An empty row (no graph) draws nothing.
/// </summary>
public sealed class CommitGraphCell : Control
{
    public static readonly StyledProperty<CommitGraphRow?> RowProperty =
        AvaloniaProperty.Register<CommitGraphCell, CommitGraphRow?>(nameof(Row));

    public static readonly StyledProperty<double> LaneWidthProperty =
        AvaloniaProperty.Register<CommitGraphCell, double>(nameof(LaneWidth), 14d);

    private static readonly IBrush[] LaneBrushes =
    [
        new SolidColorBrush(Color.FromRgb(0x1F, 0x77, 0xB4)),
        new SolidColorBrush(Color.FromRgb(0xD6, 0x27, 0x28)),
        new SolidColorBrush(Color.FromRgb(0x2C, 0xA0, 0x2C)),
        new SolidColorBrush(Color.FromRgb(0xFF, 0x7F, 0x0E)),
        new SolidColorBrush(Color.FromRgb(0x94, 0x67, 0xBD)),
        new SolidColorBrush(Color.FromRgb(0x17, 0xBE, 0xCF)),
        new SolidColorBrush(Color.FromRgb(0xE3, 0x77, 0xC2)),
        new SolidColorBrush(Color.FromRgb(0x8C, 0x56, 0x4B)),
    ];

    static CommitGraphCell()
    {
        AffectsRender<CommitGraphCell>(RowProperty, LaneWidthProperty);
        AffectsMeasure<CommitGraphCell>(RowProperty, LaneWidthProperty);
    }

    public CommitGraphRow? Row
    {
        get => GetValue(RowProperty);
        set => SetValue(RowProperty, value);
    }

    public double LaneWidth
    {
        get => GetValue(LaneWidthProperty);
        set => SetValue(LaneWidthProperty, value);
    }

    /// <summary>Takes the row's whole height, so lane lines join the rows above and below.</summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Row is { } row ? row.LaneCount * LaneWidth : 0, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);

    public override void Render(DrawingContext context)
    {
        if (Row is not { } row)
            return;

        var height = Bounds.Height;
        var middle = height / 2;
        double X(int lane) => lane * LaneWidth + LaneWidth / 2;
        // A first parent already waiting in another lane is joined in the node's colour: the
        // node's own lane then ends at the dot.
        var laneEndsAtNode = row.Segments.Any(s => s.Kind == GraphSegmentKind.ToNode && s.ColorIndex == row.ColorIndex);
        foreach (var segment in row.Segments)
        {
            var pen = new Pen(LaneBrushes[segment.ColorIndex % LaneBrushes.Length], 1.5);
            switch (segment.Kind)
            {
                case GraphSegmentKind.Vertical:
                    var bottom = segment.FromLane == row.NodeLane && laneEndsAtNode ? middle : height;
                    context.DrawLine(pen, new Point(X(segment.FromLane), 0), new Point(X(segment.FromLane), bottom));
                    break;
                default:
                    // ToNode joins a lane already waiting for the parent, FromNode opens a new one:
                    // both run from the dot down to the parent's lane.
                    context.DrawLine(pen, new Point(X(segment.FromLane), middle), new Point(X(segment.ToLane), height));
                    break;
            }
        }

        var brush = LaneBrushes[row.ColorIndex % LaneBrushes.Length];
        var radius = row.IsMerge ? LaneWidth / 4 : LaneWidth / 3.5;
        context.DrawEllipse(brush, null, new Point(X(row.NodeLane), middle), radius, radius);
    }
}
