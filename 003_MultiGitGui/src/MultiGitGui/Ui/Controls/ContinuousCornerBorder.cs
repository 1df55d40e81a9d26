/*
 * Lays out one child inside padding and border thickness, paints a shadow, background and border
 * with continuous-corner shapes, and clips itself and its child to matching shapes when
 * ClipToBounds is set. Rendering and clipping both take their shapes from one private
 * GeometryCache, which rebuilds a shape only when its rectangle or corner radius changes.
 * ArrangeOverride must place the child before the child clip is computed, because that clip is
 * sized from the child's new bounds. Detaching from the visual tree removes both clips and empties
 * the cache.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Draws SwiftUI-like continuous-corner rounded rectangles while preserving a normal
/// bordered container. Uniform borders are stroked along a path inset by half the stroke
/// width so the stroke stays within the bounds. Brush changes stay paint-only.
/// </summary>
public class ContinuousCornerBorder : Decorator
{
    /// <summary>
    /// Each property reuses Border's definition through AddOwner, so the same property identifiers
    /// and defaults apply here.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        Border.BackgroundProperty.AddOwner<ContinuousCornerBorder>();

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        Border.BorderBrushProperty.AddOwner<ContinuousCornerBorder>();

    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        Border.BorderThicknessProperty.AddOwner<ContinuousCornerBorder>();

    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        Border.CornerRadiusProperty.AddOwner<ContinuousCornerBorder>();

    public static readonly StyledProperty<BoxShadows> BoxShadowProperty =
        Border.BoxShadowProperty.AddOwner<ContinuousCornerBorder>();

    static ContinuousCornerBorder()
    {
        AffectsRender<ContinuousCornerBorder>(
            BackgroundProperty,
            BorderBrushProperty,
            BorderThicknessProperty,
            CornerRadiusProperty,
            BoxShadowProperty,
            ClipToBoundsProperty);
        // Thickness and padding both shrink the space offered to the child, so changing either
        // must remeasure.
        AffectsMeasure<ContinuousCornerBorder>(BorderThicknessProperty, PaddingProperty);
        // UpdateChildClip runs only from ArrangeOverride, so radius and clip-flag changes must
        // trigger arrange for the clips to follow.
        AffectsArrange<ContinuousCornerBorder>(CornerRadiusProperty, ClipToBoundsProperty);
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public BoxShadows BoxShadow
    {
        get => GetValue(BoxShadowProperty);
        set => SetValue(BoxShadowProperty, value);
    }

    /// <summary>
    /// The child is offered the available size minus padding and border thickness on each side.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        LayoutHelper.MeasureChild(Child, availableSize, Padding, BorderThickness);

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arranging first matters: UpdateChildClip reads Child.Bounds, which holds the new size
        // only after this call.
        var result = LayoutHelper.ArrangeChild(Child, finalSize, Padding, BorderThickness);
        UpdateChildClip(finalSize);
        return result;
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        var outerRect = new Rect(size);
        var outer = _geometryCache.GetOuter(outerRect, CornerRadius);
        // The shadow uses a standard RoundedRect with the same four radii, drawn with no brush or
        // pen so only the BoxShadow shows beneath the background.
        if (BoxShadow.Count > 0)
        {
            context.DrawRectangle(
                brush: null,
                pen: null,
                new RoundedRect(
                    new Rect(size),
                    CornerRadius.TopLeft,
                    CornerRadius.TopRight,
                    CornerRadius.BottomRight,
                    CornerRadius.BottomLeft),
                BoxShadow);
        }

        // The background fills the whole outer shape; the border is painted over its edge
        // afterwards.
        context.DrawGeometry(Background, null, outer);

        // A null brush or a thickness with no positive side skips the border; negative sides count
        // as zero.
        if (BorderBrush is null || !HasBorder(BorderThickness))
            return;

        // Example: a 10-wide control with left and right thickness 6 deflates to width 0, so the
        // border would cover everything and the outer shape is filled with the border brush
        // instead.
        var innerRect = Deflate(new Rect(size), BorderThickness);
        if (innerRect.Width <= 0 || innerRect.Height <= 0)
        {
            context.DrawGeometry(BorderBrush, null, outer);
            return;
        }

        // A uniform border is exactly centered by an inset half-width path. Non-uniform
        // borders still render their band; only the rare per-edge case needs two paths.
        if (BorderThickness.IsUniform)
        {
            // Example: 100x40 with uniform thickness 2 gives strokeRect (1,1,98,38); a 2-wide pen
            // centered on it covers x 0 to 2 on the left edge, staying inside the bounds, and the
            // radius is inset by the same half-width.
            var strokeRect = Deflate(outerRect, new Thickness(BorderThickness.Left / 2));
            var strokeRadius = ContinuousCornerGeometry.InsetRadius(
                CornerRadius,
                new Thickness(BorderThickness.Left / 2));
            var pen = new Pen(BorderBrush, BorderThickness.Left);
            context.DrawGeometry(
                null,
                pen,
                _geometryCache.GetCenterline(strokeRect, strokeRadius));
            return;
        }

        // For per-edge thickness the band is the Xor of the outer shape and the deflated inner
        // shape; because the inner lies within the outer, only the region between them is filled.
        var innerRadius = ContinuousCornerGeometry.InsetRadius(CornerRadius, BorderThickness);
        var ring = _geometryCache.GetRing(outerRect, CornerRadius, innerRect, innerRadius);
        context.DrawGeometry(BorderBrush, null, ring);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Clip = null;
        if (Child is not null)
            Child.Clip = null;
        _geometryCache.Clear();
        base.OnDetachedFromVisualTree(e);
    }

    private void UpdateChildClip(Size size)
    {
        // Without ClipToBounds, or with an empty size, earlier clips are removed rather than left
        // in place.
        if (!ClipToBounds || size.Width <= 0 || size.Height <= 0)
        {
            Clip = null;
            if (Child is not null)
                Child.Clip = null;
            return;
        }

        // The control clips to its own outer shape, reusing the cached geometry Render uses for
        // the same rectangle and radius.
        Clip = _geometryCache.GetOuter(new Rect(size), CornerRadius);
        if (Child is null) return;
        var childSize = Child.Bounds.Size;
        // The child clip is in the child's own coordinates, so it starts at the origin with the
        // child's size; with no border the outer radius is used unchanged.
        if (childSize.Width <= 0 || childSize.Height <= 0 || !HasBorder(BorderThickness))
        {
            Child.Clip = _geometryCache.GetChild(new Rect(childSize), CornerRadius);
            return;
        }

        // With a border, the child's corners follow the inner edge, so the radius is inset by the
        // full border thickness.
        var innerRadius = ContinuousCornerGeometry.InsetRadius(CornerRadius, BorderThickness);
        Child.Clip = _geometryCache.GetChild(new Rect(childSize), innerRadius);
    }

    private readonly GeometryCache _geometryCache = new();

    /// <summary>
    /// Keeps one geometry per use, each keyed by the rectangle and radius it was built from; a
    /// getter returns the stored instance while both keys match and rebuilds it otherwise.
    /// </summary>
    private sealed class GeometryCache
    {
        private Rect _outerRect;
        private CornerRadius _outerRadius;
        private StreamGeometry? _outer;

        private Rect _innerRect;
        private CornerRadius _innerRadius;
        private StreamGeometry? _inner;

        private Rect _ringOuterRect;
        private CornerRadius _ringOuterRadius;
        private Rect _ringInnerRect;
        private CornerRadius _ringInnerRadius;
        private CombinedGeometry? _ring;

        private Rect _centerRect;
        private CornerRadius _centerRadius;
        private StreamGeometry? _centerline;

        private Rect _childRect;
        private CornerRadius _childRadius;
        private StreamGeometry? _child;

        public StreamGeometry GetOuter(Rect rect, CornerRadius radius)
        {
            if (_outer is null || _outerRect != rect || _outerRadius != radius)
            {
                _outerRect = rect;
                _outerRadius = radius;
                _outer = ContinuousCornerGeometry.CreateAvaloniaPath(rect, radius);
            }
            return _outer;
        }

        public StreamGeometry GetInner(Rect rect, CornerRadius radius)
        {
            if (_inner is null || _innerRect != rect || _innerRadius != radius)
            {
                _innerRect = rect;
                _innerRadius = radius;
                _inner = ContinuousCornerGeometry.CreateAvaloniaPath(rect, radius);
            }
            return _inner;
        }

        public StreamGeometry GetChild(Rect rect, CornerRadius radius)
        {
            if (_child is null || _childRect != rect || _childRadius != radius)
            {
                _childRect = rect;
                _childRadius = radius;
                _child = ContinuousCornerGeometry.CreateAvaloniaPath(rect, radius);
            }
            return _child;
        }

        /// <summary>
        /// Keyed on all four inputs; its operands come from GetOuter and GetInner, so the outer
        /// shape is shared with Render and the control clip when rectangle and radius match.
        /// </summary>
        public CombinedGeometry GetRing(
            Rect outerRect,
            CornerRadius outerRadius,
            Rect innerRect,
            CornerRadius innerRadius)
        {
            if (_ring is null
                || _ringOuterRect != outerRect
                || _ringOuterRadius != outerRadius
                || _ringInnerRect != innerRect
                || _ringInnerRadius != innerRadius)
            {
                _ringOuterRect = outerRect;
                _ringOuterRadius = outerRadius;
                _ringInnerRect = innerRect;
                _ringInnerRadius = innerRadius;
                _ring = new CombinedGeometry(
                    GeometryCombineMode.Xor,
                    GetOuter(outerRect, outerRadius),
                    GetInner(innerRect, innerRadius));
            }
            return _ring;
        }

        public StreamGeometry GetCenterline(Rect rect, CornerRadius radius)
        {
            if (_centerline is null || _centerRect != rect || _centerRadius != radius)
            {
                _centerRect = rect;
                _centerRadius = radius;
                _centerline = ContinuousCornerGeometry.CreateAvaloniaPath(rect, radius);
            }
            return _centerline;
        }

        /// <summary>
        /// Only the geometries are dropped; the keys remain, but each null slot forces a rebuild on
        /// the next request.
        /// </summary>
        public void Clear()
        {
            _outer = null;
            _inner = null;
            _ring = null;
            _centerline = null;
            _child = null;
        }
    }

    private static bool HasBorder(Thickness thickness) =>
        thickness.Left > 0 || thickness.Top > 0 || thickness.Right > 0 || thickness.Bottom > 0;

    /// <summary>
    /// Negative sides are clamped to zero, so a left of -3 shifts nothing, and width and height
    /// never go below zero.
    /// </summary>
    private static Rect Deflate(Rect rect, Thickness thickness)
    {
        var left = Math.Max(0, thickness.Left);
        var top = Math.Max(0, thickness.Top);
        var right = Math.Max(0, thickness.Right);
        var bottom = Math.Max(0, thickness.Bottom);
        var width = Math.Max(0, rect.Width - left - right);
        var height = Math.Max(0, rect.Height - top - bottom);
        return new Rect(rect.Left + left, rect.Top + top, width, height);
    }
}
