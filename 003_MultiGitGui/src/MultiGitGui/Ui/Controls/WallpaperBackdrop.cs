using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Holds a decoded wallpaper and hands blurred sheets (crops) of it to the glass pipeline.
/// <see cref="RenderBlurred(SKRectI, int, int, float, int)"/> renders such a sheet from the
/// decoded wallpaper, either at full crop resolution or downsampled by a factor.
/// </summary>
public static class WallpaperBackdrop
{
    /// <summary>
    /// Longest decoded edge. Larger wallpapers are scaled down on decode.
    /// </summary>
    private const int MaxDecodeEdge = 2048;

    /// <summary>
    /// Guards _source so a swap in Install cannot dispose the image while RenderBlurred is drawing
    /// from it.
    /// </summary>
    private static readonly Lock Gate = new();
    private static WallpaperBackdropSource? _source;

    /// <summary>
    /// Whether a decoded wallpaper is installed.
    /// </summary>
    public static bool HasSource
    {
        get
        {
            using (Gate.EnterScope())
            {
                return _source is not null;
            }
        }
    }

    /// <summary>
    /// Decodes encoded image bytes (PNG/JPEG/WebP/…) into a
    /// <see cref="WallpaperBackdropSource"/>. The caller owns the stream and must
    /// dispose it after this returns. Returns null when the bytes are not an
    /// image.
    /// </summary>
    public static WallpaperBackdropSource? Decode(Stream? encoded)
    {
        if (encoded is null)
        {
            return null;
        }

        try
        {
            using var data = SKData.Create(encoded);
            if (data is null)
            {
                return null;
            }

            using var decoded = SKImage.FromEncodedData(data);
            if (decoded is null)
            {
                return null;
            }

            var width = decoded.Width;
            var height = decoded.Height;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            var longest = Math.Max(width, height);
            if (longest > MaxDecodeEdge)
            {
                // Example: 4000 × 3000 gives ratio 0.512, so the result is 2048 × 1536 and the
                // aspect ratio is kept.
                var ratio = (float)MaxDecodeEdge / longest;
                // Max(1, …) keeps a very thin image from rounding an edge to zero, which would
                // make the surface invalid.
                width = Math.Max(1, (int)MathF.Round(width * ratio));
                height = Math.Max(1, (int)MathF.Round(height * ratio));
            }

            using var surface = SKSurface.Create(
                new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (surface is null)
            {
                return null;
            }

            surface.Canvas.Clear(SKColors.Transparent);
            var destination = SKRect.Create(0, 0, width, height);
            using var paint = new SKPaint { IsAntialias = true };
            surface.Canvas.DrawImage(
                decoded,
                destination,
                new SKSamplingOptions(SKFilterMode.Linear),
                paint);

            // The snapshot stays valid after the surface is disposed, so the surface can be
            // released by using.
            var resized = surface.Snapshot();
            return resized is null ? null : new WallpaperBackdropSource(resized);
        }
        catch (Exception)
        {
            // Corrupt, truncated or unsupported media. A wallpaper file must never crash the UI.
            return null;
        }
    }

    /// <summary>
    /// Installs the decoded wallpaper as the backdrop source, disposing any
    /// source it replaces. Passing null clears it.
    /// </summary>
    public static void Install(WallpaperBackdropSource? source)
    {
        using (Gate.EnterScope())
        {
            // Replacing the source disposes the old image; installing the same instance twice
            // would dispose the image that is now installed.
            _source?.Dispose();
            _source = source;
        }
    }

    /// <summary>Removes the wallpaper backdrop.</summary>
    public static void Clear() => Install(null);

    /// <summary>
    /// Renders one backdrop sheet from the installed wallpaper: filled to
    /// <paramref name="surfaceWidth"/> × <paramref name="surfaceHeight"/>, cropped to
    /// <paramref name="crop"/>, blurred by <paramref name="deviceSigma"/>,
    /// downsampled by <paramref name="factor"/>.
    /// </summary>
    internal static SKImage? RenderBlurred(
        SKRectI crop,
        int surfaceWidth,
        int surfaceHeight,
        float deviceSigma,
        int factor)
    {
        using (Gate.EnterScope())
        {
            var source = _source?.Image;
            return source is null ? null : RenderBlurred(source, crop, surfaceWidth, surfaceHeight, deviceSigma, factor);
        }
    }

    /// <summary>
    /// Takes the source explicitly so it can render without the installed wallpaper; callers of the
    /// parameterless overload hold Gate for the whole draw.
    /// </summary>
    internal static SKImage? RenderBlurred(
        SKImage source,
        SKRectI crop,
        int surfaceWidth,
        int surfaceHeight,
        float deviceSigma,
        int factor)
    {
        static int CeilDiv(int value, int divisor) => (value + divisor - 1) / divisor;

        if (source is null || crop.Width <= 0 || crop.Height <= 0 || surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return null;
        }

        // Snaps any factor to 1, 2 or 4: zero and negatives become 1, 2 stays 2, and 3 or more
        // become 4.
        factor = factor > 1 ? (factor <= 2 ? 2 : 4) : 1;

        // Uniform-to-fill the wallpaper into the surface; the crop then selects
        // the sheet's part of that placement.
        var fit = WallpaperStretch.UniformToFill(source.Width, source.Height, surfaceWidth, surfaceHeight);
        if (fit.IsEmpty)
        {
            return null;
        }

        var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

        if (factor == 1)
        {
            // Full resolution: crop and blur at the true radius.
            var surfaceWidthPx = Math.Max(1, crop.Width);
            var surfaceHeightPx = Math.Max(1, crop.Height);
            using var fullSurface = SKSurface.Create(new SKImageInfo(
                surfaceWidthPx,
                surfaceHeightPx,
                SKColorType.Rgba8888,
                SKAlphaType.Premul));
            if (fullSurface is null)
            {
                return null;
            }

            var fullCanvas = fullSurface.Canvas;
            fullCanvas.Clear(SKColors.Transparent);
            // The crop is in surface coordinates, so shifting by its origin puts the crop's
            // top-left at pixel 0,0.
            fullCanvas.Translate(-crop.Left, -crop.Top);
            // The floor keeps the blur filter's sigma positive when the caller passes zero or a
            // negative value.
            var fullSigma = Math.Max(0.01f, deviceSigma);
            using var fullBlur = SKImageFilter.CreateBlur(fullSigma, fullSigma, SKShaderTileMode.Clamp);
            using var fullPaint = new SKPaint
            {
                ImageFilter = fullBlur,
                IsAntialias = true,
            };
            fullCanvas.DrawImage(source, fit, sampling, fullPaint);
            fullCanvas.Flush();
            return fullSurface.Snapshot();
        }

        if (factor == 2)
        {
            // Half resolution: draw the crop scaled down to half size and blur it
            // in the same pass with half the sigma.
            var surfaceWidthPx = Math.Max(1, CeilDiv(crop.Width, 2));
            var surfaceHeightPx = Math.Max(1, CeilDiv(crop.Height, 2));
            using var halfSurface = SKSurface.Create(new SKImageInfo(
                surfaceWidthPx,
                surfaceHeightPx,
                SKColorType.Rgba8888,
                SKAlphaType.Premul));
            if (halfSurface is null)
            {
                return null;
            }

            var halfCanvas = halfSurface.Canvas;
            halfCanvas.Clear(SKColors.Transparent);
            // Map crop space into surface space by (sw/cw, sh/ch).
            var sx = (float)surfaceWidthPx / crop.Width;
            var sy = (float)surfaceHeightPx / crop.Height;
            // Scale is applied before the translate, so the crop offset is measured in crop pixels
            // and then shrunk.
            halfCanvas.Scale(sx, sy);
            halfCanvas.Translate(-crop.Left, -crop.Top);
            // Sigma is measured in target pixels, so halving the resolution halves it to keep the
            // same blur on screen.
            var halfSigma = Math.Max(0.01f, deviceSigma / 2f);
            using var halfBlur = SKImageFilter.CreateBlur(halfSigma / sx, halfSigma / sy, SKShaderTileMode.Clamp);
            using var halfPaint = new SKPaint
            {
                ImageFilter = halfBlur,
                IsAntialias = true,
            };
            halfCanvas.DrawImage(source, fit, sampling, halfPaint);
            halfCanvas.Flush();
            return halfSurface.Snapshot();
        }

        // factor == 4: draw the crop unblurred at half resolution, then blur it
        // while downsampling to quarter resolution with a quarter of the sigma.
        var halfSurfaceWidth = Math.Max(1, CeilDiv(crop.Width, 2));
        var halfSurfaceHeight = Math.Max(1, CeilDiv(crop.Height, 2));
        // Despite the "eighth" names these are quarter sizes: a 1001 px crop gives 501 here
        // against 251.
        var eighthSurfaceWidth = Math.Max(1, CeilDiv(crop.Width, 4));
        var eighthSurfaceHeight = Math.Max(1, CeilDiv(crop.Height, 4));

        using var halfFullSurface = SKSurface.Create(new SKImageInfo(
            halfSurfaceWidth,
            halfSurfaceHeight,
            SKColorType.Rgba8888,
            SKAlphaType.Premul));
        if (halfFullSurface is null)
        {
            return null;
        }

        var halfFullCanvas = halfFullSurface.Canvas;
        halfFullCanvas.Clear(SKColors.Transparent);
        var halfSx = (float)halfSurfaceWidth / crop.Width;
        var halfSy = (float)halfSurfaceHeight / crop.Height;
        halfFullCanvas.Scale(halfSx, halfSy);
        halfFullCanvas.Translate(-crop.Left, -crop.Top);
        using (var halfFitFullPaint = new SKPaint { IsAntialias = true })
        {
            // This pass has no blur, so the second pass blurs only once over the smaller image.
            halfFullCanvas.DrawImage(source, fit, sampling, halfFitFullPaint);
        }

        halfFullCanvas.Flush();
        using var halfFullImage = halfFullSurface.Snapshot();
        if (halfFullImage is null)
        {
            return null;
        }

        using var eighthSurface = SKSurface.Create(new SKImageInfo(
            eighthSurfaceWidth,
            eighthSurfaceHeight,
            SKColorType.Rgba8888,
            SKAlphaType.Premul));
        if (eighthSurface is null)
        {
            return null;
        }

        var eighthCanvas = eighthSurface.Canvas;
        eighthCanvas.Clear(SKColors.Transparent);
        // The quarter-size target needs a quarter of the sigma to look like the full-resolution
        // blur.
        var eighthSigma = Math.Max(0.01f, deviceSigma / 4f);
        using var eighthBlur = SKImageFilter.CreateBlur(eighthSigma, eighthSigma, SKShaderTileMode.Clamp);
        using var eighthPaint = new SKPaint
        {
            ImageFilter = eighthBlur,
            IsAntialias = true,
        };
        var eighthRect = SKRect.Create(0, 0, eighthSurfaceWidth, eighthSurfaceHeight);
        // Draws the whole half-size image into the quarter-size surface, so this step downsamples
        // by another 2×.
        eighthCanvas.DrawImage(halfFullImage, eighthRect, sampling, eighthPaint);
        eighthCanvas.Flush();
        return eighthSurface.Snapshot();
    }
}

/// <summary>
/// Decoded wallpaper image used for backdrop rendering. It is disposed when a
/// new wallpaper replaces it.
/// </summary>
public sealed class WallpaperBackdropSource : IDisposable
{
    internal WallpaperBackdropSource(SKImage image)
    {
        Image = image;
    }

    internal SKImage Image { get; }

    public void Dispose() => Image.Dispose();
}
