/*
 * Entry point for host controls to paint box shadows, using either Avalonia's stock DrawRectangle
 * or a custom Skia draw operation, chosen once per process from an environment variable. Draw
 * drops empty or degenerate input first, then either passes the pass-filtered shadow list to
 * DrawRectangle or records a BoxShadowDrawOperation. At render time that operation takes a Skia
 * lease and skips shadows that cannot reach the current clip. It then draws every outer shadow
 * before any inset shadow, sharing one SKPaint whose color and blur filter Prepare resets for each
 * shadow.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Draws box shadows directly through Skia: an outer shadow is the blurred, spread-expanded
/// shape clipped to outside the host; an inset shadow is the blurred ring between the area
/// casting into the hole and the spread-deflated host, clipped to inside the host.
/// </summary>
internal static class BoxShadowRendering
{
    /// <summary>Diagnostic toggle. <c>avalonia</c> restores stock rendering for A/B comparison.</summary>
    public const string EnvironmentVariableName = "MULTIGITGUI_SHADOW_RENDERER";

    // Hosts larger than this per axis get no shadow from the Skia path.
    private const double MaxShadowedExtent = 8192;

    /// <summary>
    /// Reports the renderer picked at startup, so it follows UsesAvalonia rather than rereading the
    /// environment.
    /// </summary>
    public static string Description => UsesAvalonia ? "avalonia" : "mask";

    /// <summary>
    /// Only "avalonia", ignoring case and surrounding whitespace, selects the stock path; null,
    /// empty or any other value selects the Skia mask path.
    /// </summary>
    internal static bool ParseUsesAvalonia(string? value) =>
        string.Equals(value?.Trim(), "avalonia", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A shadow list with no entries, or a host with zero or negative width or height, draws
    /// nothing on either path.
    /// </summary>
    public static void Draw(DrawingContext context, RoundedRect shape, BoxShadows shadows, BoxShadowPass pass)
    {
        if (shadows.Count == 0 || shape.Rect.Width <= 0 || shape.Rect.Height <= 0)
        {
            return;
        }

        if (UsesAvalonia)
        {
            // Null brush and pen draw only the shadows, and Select keeps just the ones belonging
            // to this pass.
            context.DrawRectangle(null, null, shape, Select(shadows, pass));
            return;
        }

        // This cap applies only to the Skia path; the stock path above has already drawn any size.
        if (shape.Rect.Width > MaxShadowedExtent || shape.Rect.Height > MaxShadowedExtent)
        {
            return;
        }

        // The operation captures shape, shadows and pass by value; drawing waits until Render runs
        // with a Skia lease.
        context.Custom(new BoxShadowDrawOperation(shape, shadows, pass));
    }

    /// <summary>Converts a shadow blur radius to a Skia blur sigma.</summary>
    internal static float ToSigma(double blur) =>
        blur <= 0 ? 0f : (float)blur * 0.288675f + 0.5f;

    /// <summary>
    /// A default (all-zero) shadow is never included. The Default pass, or any other unlisted pass,
    /// takes both inset and outer shadows.
    /// </summary>
    internal static bool Includes(BoxShadowPass pass, BoxShadow shadow) =>
        shadow != default && pass switch
        {
            BoxShadowPass.Outer => !shadow.IsInset,
            BoxShadowPass.Inset => shadow.IsInset,
            _ => true
        };

    /// <summary>
    /// Outer shadows are clipped to outside the host, so if the visible clip lies wholly inside the
    /// host they cannot show. The 1-pixel deflate keeps clips that reach the edge band from being
    /// culled.
    /// </summary>
    internal static bool OuterCanShow(SKRoundRect shape, SKRect localClip)
    {
        using var hole = new SKRoundRect(shape);
        hole.Deflate(1f, 1f);
        return !hole.Contains(localClip);
    }

    /// <summary>
    /// Mirrors DrawInset: the ring cannot reach points deeper than the spread-deflated, offset hole
    /// minus the blur reach. If the clip lies wholly inside that core, nothing would be painted.
    /// Example: blur 10 → sigma ≈ 3.387 → ceil(10.16) + 1 = 12 pixels deflated.
    /// </summary>
    internal static bool InsetCanShow(SKRoundRect shape, BoxShadow shadow, SKRect localClip)
    {
        using var layer = new SKRoundRect(shape);
        var spread = (float)shadow.Spread;
        if (spread != 0)
        {
            layer.Deflate(spread, spread);
        }

        layer.Offset((float)shadow.OffsetX, (float)shadow.OffsetY);
        var extent = MathF.Ceiling(3 * ToSigma(shadow.Blur)) + 1f;
        layer.Deflate(extent, extent);
        return !layer.Contains(localClip);
    }

    internal static Rect GetBounds(RoundedRect shape, BoxShadows shadows, BoxShadowPass pass) =>
        pass == BoxShadowPass.Inset
            ? shape.Rect
            : // An inset shadow lies wholly inside the host, so it must not grow the hit area.
            shadows.TransformBounds(shape.Rect);

    /// <summary>
    /// Skia takes corner radii in upper-left, upper-right, lower-right, lower-left order, which is
    /// the order listed here. The caller owns and disposes the result.
    /// </summary>
    internal static SKRoundRect ToSkia(RoundedRect shape)
    {
        var result = new SKRoundRect();
        result.SetRectRadii(shape.Rect.ToSKRect(),
        [
            shape.RadiiTopLeft.ToSKPoint(),
            shape.RadiiTopRight.ToSKPoint(),
            shape.RadiiBottomRight.ToSKPoint(),
            shape.RadiiBottomLeft.ToSKPoint()
        ]);
        return result;
    }

    /// <summary>
    /// Builds a new BoxShadows from the first match plus the rest as an array. With no matches it
    /// returns default, so DrawRectangle gets an empty list.
    /// </summary>
    private static BoxShadows Select(BoxShadows shadows, BoxShadowPass pass)
    {
        if (pass == BoxShadowPass.Default)
        {
            return shadows;
        }

        var selected = new List<BoxShadow>(shadows.Count);
        foreach (var shadow in shadows)
        {
            if (Includes(pass, shadow))
            {
                selected.Add(shadow);
            }
        }

        return selected.Count switch
        {
            0 => default,
            1 => new BoxShadows(selected[0]),
            _ => new BoxShadows(selected[0], selected.Skip(1).ToArray())
        };
    }

    /// <summary>
    /// The area whose blurred shadow can reach into the hole, covering both the blur and
    /// the shadow's offset.
    /// </summary>
    private static SKRect AreaCastingShadowInHole(SKRect hole, float blur, float spread, float offsetX, float offsetY)
    {
        // Growing the hole by the full blur radius covers the blurred fall-off that can bleed
        // inward.
        var result = hole;
        result.Inflate(blur, blur);

        // A negative spread inflates the hole in DrawInset, so the casting area must grow by the
        // same amount. A positive spread needs no change here.
        if (spread < 0)
        {
            result.Inflate(-spread, -spread);
        }

        // DrawInset translates the canvas by the offset before drawing. This shifted-back copy
        // therefore lands on the untranslated host after translation, so the ring still covers the
        // whole clip. Example: offset (4, 0) unions the rect with a copy 4 pixels to the left.
        var offset = result;
        offset.Offset(-offsetX, -offsetY);
        result.Union(offset);
        return result;
    }

    /// <summary>
    /// Read once at type initialization; changing the variable later has no effect until the
    /// process restarts.
    /// </summary>
    public static bool UsesAvalonia { get; } =
        ParseUsesAvalonia(Environment.GetEnvironmentVariable(EnvironmentVariableName));

    private sealed class BoxShadowDrawOperation : ICustomDrawOperation
    {
        private readonly RoundedRect _shape;
        private readonly BoxShadows _shadows;
        private readonly BoxShadowPass _pass;

        public BoxShadowDrawOperation(RoundedRect shape, BoxShadows shadows, BoxShadowPass pass)
        {
            _shape = shape;
            _shadows = shadows;
            _pass = pass;
            Bounds = GetBounds(shape, shadows, pass);
        }

        public Rect Bounds { get; }

        /// <summary>
        /// Equality covers the pass, the shape and the shadow list, so two operations built from
        /// the same inputs compare equal.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) =>
            other is BoxShadowDrawOperation that && that._pass == _pass
                                                 && that._shape.Equals(_shape) && that._shadows.Equals(_shadows);

        /// <summary>
        /// Shadows never take pointer input, whatever their bounds.
        /// </summary>
        public bool HitTest(Point p) => false;

        public void Dispose()
        {
            // Nothing is retained per operation.
        }

        public void Render(ImmediateDrawingContext context)
        {
            // Backends without the Skia lease feature draw nothing at all; neither shadow kind has
            // a fallback here.
            using var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            if (lease is null)
            {
                return;
            }

            var canvas = lease.SkCanvas;
            // A false result means the clip is empty, so nothing drawn could be visible.
            if (!canvas.GetLocalClipBounds(out var localClip))
            {
                return;
            }

            using var rrect = ToSkia(_shape);
            using var paint = new SKPaint { IsAntialias = true };
            // The lease's opacity is multiplied into each shadow's alpha in Prepare.
            var opacity = lease.CurrentOpacity;

            // The outer cull test depends only on the host, so it runs once for all outer shadows.
            if (_pass != BoxShadowPass.Inset && OuterCanShow(rrect, localClip))
            {
                foreach (var shadow in _shadows)
                {
                    if (Includes(BoxShadowPass.Outer, shadow))
                    {
                        DrawOuter(canvas, rrect, shadow, paint, opacity);
                    }
                }
            }

            // The inset cull test depends on each shadow's spread, offset and blur, so it runs per
            // shadow. Insets draw after outers, so they sit on top.
            if (_pass != BoxShadowPass.Outer)
            {
                foreach (var shadow in _shadows)
                {
                    if (Includes(BoxShadowPass.Inset, shadow) && InsetCanShow(rrect, shadow, localClip))
                    {
                        DrawInset(canvas, rrect, shadow, paint, opacity);
                    }
                }
            }
        }

        private static void DrawOuter(SKCanvas canvas, SKRoundRect shape, BoxShadow shadow, SKPaint paint, double opacity)
        {
            if (!Prepare(paint, shadow, opacity, out var filter))
            {
                return;
            }

            using (filter)
            using (var shadowShape = new SKRoundRect(shape))
            {
                var spread = (float)shadow.Spread;
                if (spread != 0)
                {
                    shadowShape.Inflate(spread, spread);
                }

                canvas.Save();
                // The difference clip is set before the translate, so it stays on the host's real
                // position while the shadow shape moves.
                canvas.ClipRoundRect(shape, SKClipOperation.Difference, true);
                canvas.Translate((float)shadow.OffsetX, (float)shadow.OffsetY);
                canvas.DrawRoundRect(shadowShape, paint);
                // Restore undoes both the clip and the translate, so the next shadow starts from
                // the caller's canvas state.
                canvas.Restore();
            }
        }

        private static void DrawInset(SKCanvas canvas, SKRoundRect shape, BoxShadow shadow, SKPaint paint, double opacity)
        {
            if (!Prepare(paint, shadow, opacity, out var filter))
            {
                return;
            }

            var spread = (float)shadow.Spread;
            var offsetX = (float)shadow.OffsetX;
            var offsetY = (float)shadow.OffsetY;
            var casting = AreaCastingShadowInHole(shape.Rect, (float)shadow.Blur, spread, offsetX, offsetY);

            using (filter)
            using (var hole = new SKRoundRect(shape))
            using (var shadowHole = new SKRoundRect(casting))
            {
                if (spread != 0)
                {
                    hole.Deflate(spread, spread);
                }

                canvas.Save();
                // The intersect clip is set before the translate, so the ring is cut to the host's
                // real area, not to the offset one.
                canvas.ClipRoundRect(shape, SKClipOperation.Intersect, true);
                canvas.Translate(offsetX, offsetY);
                // Paints only the band between the casting rect and the spread-deflated hole. The
                // blur filter then softens its inner edge into the visible inset shadow.
                canvas.DrawRoundRectDifference(shadowHole, hole, paint);
                canvas.Restore();
            }
        }

        private static bool Prepare(SKPaint paint, BoxShadow shadow, double opacity, out SKMaskFilter? filter)
        {
            var color = shadow.Color;
            // The cast truncates the product. Example: A = 128 at opacity 0.5 gives 64, while A =
            // 1 at opacity 0.9 gives 0, which skips the shadow.
            var alpha = (byte)(color.A * opacity);
            filter = null;
            if (alpha == 0)
            {
                return false;
            }

            var sigma = ToSigma(shadow.Blur);
            // With zero sigma the paint carries no mask filter and the shape draws with a hard
            // edge.
            filter = sigma > 0 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma) : null;
            paint.Color = new SKColor(color.R, color.G, color.B, alpha);
            paint.MaskFilter = filter;
            return true;
        }
    }
}
