/*
 * Builds closed rectangle outlines whose corners are chains of cubic Bézier and line segments
 * rather than circular arcs. The outline can be output as an Avalonia StreamGeometry, a Skia
 * SKPath or a flattened point list. Every public entry clamps the radii with Normalize and then
 * calls Build, which writes one figure through IPathSink; each sink only translates those calls
 * into its own format. One table of radius multiples serves all four corners, mirrored by the
 * TopLeft/TopRight/BottomRight/BottomLeft point helpers.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

public static class ContinuousCornerGeometry
{
    /// <summary>
    /// How many radii a corner's outline reaches along each edge; with radius 10 the curve starts
    /// 15.29 units from the corner. Normalize divides by it so the two corners on one edge cannot
    /// overlap.
    /// </summary>
    public const double CornerExtent = 1.52866483;

    /// <summary>
    /// Like CornerExtent, these are multiples of the radius: x is the distance in from the corner's
    /// left or right edge, y the distance from its top or bottom edge.
    /// </summary>
    private const double FirstCurveEnd = 0.66993427;
    private const double FirstCurveEndOffset = 0.06549600;
    private const double FirstCurveControl1 = 1.08849323;
    private const double FirstCurveControl2 = 0.86840689;
    private const double SecondCurveStart = 0.63149399;
    private const double SecondCurveOffset = 0.07491100;
    private const double SecondCurveEnd = 0.63149399;
    private const double SecondCurveControl1 = 0.37282392;

    /// <summary>
    /// Shrinks all four radii by one shared factor, the smallest edge limit length / (CornerExtent
    /// × sum of that edge's two radii), capped at 1; negative inputs count as 0. Example: width 100
    /// with top radii 40 and 40 gives 100 / 122.29 ≈ 0.818, so every radius becomes about 32.7.
    /// </summary>
    public static CornerRadius Normalize(Size size, CornerRadius radius)
    {
        double width = Math.Max(0d, size.Width);
        double height = Math.Max(0d, size.Height);
        double topLeft = Math.Max(0d, radius.TopLeft);
        double topRight = Math.Max(0d, radius.TopRight);
        double bottomRight = Math.Max(0d, radius.BottomRight);
        double bottomLeft = Math.Max(0d, radius.BottomLeft);

        double scale = 1d;
        scale = LimitScale(scale, width, topLeft + topRight);
        scale = LimitScale(scale, width, bottomLeft + bottomRight);
        scale = LimitScale(scale, height, topLeft + bottomLeft);
        scale = LimitScale(scale, height, topRight + bottomRight);

        return new CornerRadius(
            topLeft * scale,
            topRight * scale,
            bottomRight * scale,
            bottomLeft * scale);
    }

    /// <summary>
    /// Subtracts the larger adjacent border thickness from each radius, floored at 0; radius 12
    /// with Left 2 and Top 4 gives 8 at the top-left.
    /// </summary>
    public static CornerRadius InsetRadius(CornerRadius radius, Thickness thickness)
        => new(
            Math.Max(0d, radius.TopLeft - Math.Max(thickness.Left, thickness.Top)),
            Math.Max(0d, radius.TopRight - Math.Max(thickness.Right, thickness.Top)),
            Math.Max(0d, radius.BottomRight - Math.Max(thickness.Right, thickness.Bottom)),
            Math.Max(0d, radius.BottomLeft - Math.Max(thickness.Left, thickness.Bottom)));

    public static StreamGeometry CreateAvaloniaPath(Rect rect, CornerRadius radius)
    {
        // The using declaration disposes the context on return, after Build has written the
        // figure.
        var geometry = new StreamGeometry();
        using StreamGeometryContext context = geometry.Open();
        Build(new AvaloniaPathSink(context), rect, Normalize(rect.Size, radius));
        return geometry;
    }

    public static SKPath CreateSkiaPath(SKRect rect, CornerRadius radius)
    {
        var path = new SKPath();
        // Converted so Build can be shared; the radius is taken in the rectangle's own units.
        var normalRect = new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        Build(new SkiaPathSink(path), normalRect, Normalize(normalRect.Size, radius));
        return path;
    }

    public static IReadOnlyList<Point> CreateFlattenedPoints(
        Rect rect,
        CornerRadius radius,
        double tolerance = 0.75d)
    {
        // Tolerance is floored at 0.25; the sink also caps samples per curve.
        var sink = new FlatteningPathSink(Math.Max(0.25d, tolerance));
        Build(sink, rect, Normalize(rect.Size, radius));
        return sink.Points;
    }

    /// <summary>
    /// Radii arrive unscaled and are multiplied by dpiScale, and the outline grows by safetyPixels
    /// on every side. Example: 100×50 pixels, radius 8, scale 1.5, safety 1.5 give rectangle (-1.5,
    /// -1.5, 103, 53) with radius 13.5.
    /// </summary>
    public static IReadOnlyList<Point> CreateNativeRegionPoints(
        Size pixelSize,
        CornerRadius dipRadius,
        double dpiScale,
        double safetyPixels = 1.5d,
        double tolerance = 0.65d)
    {
        if (pixelSize.Width <= 0d || pixelSize.Height <= 0d)
        {
            return [];
        }

        // A non-positive dpiScale is treated as 1.
        double scale = dpiScale > 0d ? dpiScale : 1d;
        double expansion = Math.Max(0d, safetyPixels);
        var expandedRect = new Rect(
            -expansion,
            -expansion,
            pixelSize.Width + expansion * 2d,
            pixelSize.Height + expansion * 2d);
        var expandedRadius = new CornerRadius(
            Math.Max(0d, dipRadius.TopLeft) * scale + expansion,
            Math.Max(0d, dipRadius.TopRight) * scale + expansion,
            Math.Max(0d, dipRadius.BottomRight) * scale + expansion,
            Math.Max(0d, dipRadius.BottomLeft) * scale + expansion);
        return CreateFlattenedPoints(expandedRect, expandedRadius, tolerance);
    }

    /// <summary>
    /// A zero radius sum leaves the factor unchanged; a positive sum on a zero-length edge returns
    /// 0, collapsing every corner.
    /// </summary>
    private static double LimitScale(double current, double available, double sum)
    {
        if (sum <= 0d || available <= 0d)
        {
            return sum <= 0d ? current : 0d;
        }

        return Math.Min(current, available / (CornerExtent * sum));
    }

    private static void Build(IPathSink sink, Rect rect, CornerRadius radius)
    {
        // A zero-area rectangle still emits a matched BeginFigure/EndFigure pair around a single
        // point.
        if (rect.Width <= 0d || rect.Height <= 0d)
        {
            sink.BeginFigure(rect.TopLeft);
            sink.EndFigure();
            return;
        }

        if (radius.TopLeft <= 0d && radius.TopRight <= 0d && radius.BottomRight <= 0d && radius.BottomLeft <= 0d)
        {
            sink.BeginFigure(rect.TopLeft);
            sink.LineTo(rect.TopRight);
            sink.LineTo(rect.BottomRight);
            sink.LineTo(rect.BottomLeft);
            sink.EndFigure();
            return;
        }

        // Runs clockwise on screen from the top edge; each LineTo ends where the next corner's
        // curve begins, and each Add* call ends where the following LineTo continues. A single
        // zero radius still emits its curves, collapsed onto the corner point.
        sink.BeginFigure(TopLeft(rect, radius.TopLeft, CornerExtent, 0d));
        sink.LineTo(TopRight(rect, radius.TopRight, CornerExtent, 0d));
        AddTopRight(sink, rect, radius.TopRight);
        sink.LineTo(BottomRight(rect, radius.BottomRight, 0d, CornerExtent));
        AddBottomRight(sink, rect, radius.BottomRight);
        sink.LineTo(BottomLeft(rect, radius.BottomLeft, CornerExtent, 0d));
        AddBottomLeft(sink, rect, radius.BottomLeft);
        sink.LineTo(TopLeft(rect, radius.TopLeft, 0d, CornerExtent));
        AddTopLeft(sink, rect, radius.TopLeft);
        sink.EndFigure();
    }

    /// <summary>
    /// Cubic off the top edge, short line, then two cubics ending on the right edge. CubicTo takes
    /// the end point first. The other corners reuse the values with x and y swapped when they enter
    /// from a vertical edge.
    /// </summary>
    private static void AddTopRight(IPathSink sink, Rect rect, double radius)
    {
        sink.CubicTo(TopRight(rect, radius, FirstCurveEnd, FirstCurveEndOffset), TopRight(rect, radius, FirstCurveControl1, 0d), TopRight(rect, radius, FirstCurveControl2, 0d));
        sink.LineTo(TopRight(rect, radius, SecondCurveStart, SecondCurveOffset));
        sink.CubicTo(TopRight(rect, radius, SecondCurveOffset, SecondCurveEnd), TopRight(rect, radius, SecondCurveControl1, 0.16905899d), TopRight(rect, radius, 0.16906013d, SecondCurveControl1));
        sink.CubicTo(TopRight(rect, radius, 0d, CornerExtent), TopRight(rect, radius, 0d, FirstCurveControl2), TopRight(rect, radius, 0d, FirstCurveControl1));
    }

    private static void AddBottomRight(IPathSink sink, Rect rect, double radius)
    {
        sink.CubicTo(BottomRight(rect, radius, FirstCurveEndOffset, FirstCurveEnd), BottomRight(rect, radius, 0d, FirstCurveControl1), BottomRight(rect, radius, 0d, FirstCurveControl2));
        sink.LineTo(BottomRight(rect, radius, SecondCurveOffset, SecondCurveStart));
        sink.CubicTo(BottomRight(rect, radius, SecondCurveStart, SecondCurveOffset), BottomRight(rect, radius, 0.16905899d, SecondCurveControl1), BottomRight(rect, radius, SecondCurveControl1, 0.16906013d));
        sink.CubicTo(BottomRight(rect, radius, CornerExtent, 0d), BottomRight(rect, radius, FirstCurveControl2, 0d), BottomRight(rect, radius, FirstCurveControl1, 0d));
    }

    private static void AddBottomLeft(IPathSink sink, Rect rect, double radius)
    {
        sink.CubicTo(BottomLeft(rect, radius, FirstCurveEnd, FirstCurveEndOffset), BottomLeft(rect, radius, FirstCurveControl1, 0d), BottomLeft(rect, radius, FirstCurveControl2, 0d));
        sink.LineTo(BottomLeft(rect, radius, SecondCurveStart, SecondCurveOffset));
        sink.CubicTo(BottomLeft(rect, radius, SecondCurveOffset, SecondCurveEnd), BottomLeft(rect, radius, SecondCurveControl1, 0.16905899d), BottomLeft(rect, radius, 0.16906013d, SecondCurveControl1));
        sink.CubicTo(BottomLeft(rect, radius, 0d, CornerExtent), BottomLeft(rect, radius, 0d, FirstCurveControl2), BottomLeft(rect, radius, 0d, FirstCurveControl1));
    }

    private static void AddTopLeft(IPathSink sink, Rect rect, double radius)
    {
        sink.CubicTo(TopLeft(rect, radius, FirstCurveEndOffset, FirstCurveEnd), TopLeft(rect, radius, 0d, FirstCurveControl1), TopLeft(rect, radius, 0d, FirstCurveControl2));
        sink.LineTo(TopLeft(rect, radius, SecondCurveOffset, SecondCurveStart));
        sink.CubicTo(TopLeft(rect, radius, SecondCurveStart, SecondCurveOffset), TopLeft(rect, radius, 0.16905899d, SecondCurveControl1), TopLeft(rect, radius, SecondCurveControl1, 0.16906013d));
        sink.CubicTo(TopLeft(rect, radius, CornerExtent, 0d), TopLeft(rect, radius, FirstCurveControl2, 0d), TopLeft(rect, radius, FirstCurveControl1, 0d));
    }

    private static Point TopLeft(Rect rect, double radius, double x, double y)
        => new(rect.Left + x * radius, rect.Top + y * radius);

    private static Point TopRight(Rect rect, double radius, double x, double y)
        => new(rect.Right - x * radius, rect.Top + y * radius);

    private static Point BottomRight(Rect rect, double radius, double x, double y)
        => new(rect.Right - x * radius, rect.Bottom - y * radius);

    private static Point BottomLeft(Rect rect, double radius, double x, double y)
        => new(rect.Left + x * radius, rect.Bottom - y * radius);

    /// <summary>
    /// CubicTo's argument order is end, control1, control2; each sink reorders for its own API.
    /// </summary>
    private interface IPathSink
    {
        void BeginFigure(Point point);
        void LineTo(Point point);
        void CubicTo(Point end, Point control1, Point control2);
        void EndFigure();
    }

    private sealed class AvaloniaPathSink(StreamGeometryContext context) : IPathSink
    {
        public void BeginFigure(Point point) => context.BeginFigure(point, isFilled: true);
        public void LineTo(Point point) => context.LineTo(point, isStroked: true);

        public void CubicTo(Point end, Point control1, Point control2)
            => context.CubicBezierTo(control1, control2, end, isStroked: true);

        public void EndFigure() => context.EndFigure(isClosed: true);
    }

    private sealed class SkiaPathSink(SKPath path) : IPathSink
    {
        public void BeginFigure(Point point) => path.MoveTo((float)point.X, (float)point.Y);
        public void LineTo(Point point) => path.LineTo((float)point.X, (float)point.Y);

        public void CubicTo(Point end, Point control1, Point control2)
            => path.CubicTo((float)control1.X, (float)control1.Y, (float)control2.X, (float)control2.Y, (float)end.X, (float)end.Y);

        public void EndFigure() => path.Close();
    }

    /// <summary>
    /// The closing edge of the polygon is implied, not stored.
    /// </summary>
    private sealed class FlatteningPathSink(double tolerance) : IPathSink
    {
        public List<Point> Points { get; } = [];

        public void BeginFigure(Point point) => Add(point);
        public void LineTo(Point point) => Add(point);

        public void CubicTo(Point end, Point control1, Point control2)
        {
            // Without a stored point the curve starts at its own end and degenerates to one point.
            Point start = Points.Count == 0 ? end : Points[^1];
            double length = Distance(start, control1) + Distance(control1, control2) + Distance(control2, end);
            // The control polygon's length bounds the curve length; divided by tolerance and
            // clamped to 4–64. Example: length 20 at tolerance 0.75 gives ceil(26.67) = 27
            // samples.
            int steps = Math.Clamp((int)Math.Ceiling(length / tolerance), 4, 64);

            // Starts at 1 because t = 0 is the stored start point.
            for (int step = 1; step <= steps; step++)
            {
                double t = step / (double)steps;
                double inverse = 1d - t;
                Add(new Point(
                    inverse * inverse * inverse * start.X
                    + 3d * inverse * inverse * t * control1.X
                    + 3d * inverse * t * t * control2.X
                    + t * t * t * end.X,
                    inverse * inverse * inverse * start.Y
                    + 3d * inverse * inverse * t * control1.Y
                    + 3d * inverse * t * t * control2.Y
                    + t * t * t * end.Y));
            }
        }

        public void EndFigure()
        {
            // Figures close onto their start, so a last point within 0.01 of the first would
            // duplicate it.
            if (Points.Count > 1 && Distance(Points[0], Points[^1]) < 0.01d)
            {
                Points.RemoveAt(Points.Count - 1);
            }
        }

        private void Add(Point point)
        {
            // Skipping points within 0.01 removes repeats from collapsed corners and segment
            // joins.
            if (Points.Count == 0 || Distance(Points[^1], point) >= 0.01d)
            {
                Points.Add(point);
            }
        }

        private static double Distance(Point first, Point second)
            => Math.Sqrt(Math.Pow(first.X - second.X, 2d) + Math.Pow(first.Y - second.Y, 2d));
    }
}
