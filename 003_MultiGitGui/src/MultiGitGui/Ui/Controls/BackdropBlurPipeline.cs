using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Blurs a captured backdrop: draws it downsampled by 1, 2 or 4 through a blur whose sigma is scaled
/// to the smaller image, on the GPU context when there is one.
/// </summary>
internal sealed class BackdropBlurPipeline : IDisposable
{
    private SKSurface? _surface;

    /// <summary>The blurred image, owned by the caller; null when no surface could be made.</summary>
    public SKImage? Render(GRRecordingContext? context, SKImage source, float sigma, int factor)
    {
        factor = factor > 1 ? (factor <= 2 ? 2 : 4) : 1;
        var width = Math.Max(1, (source.Width + factor - 1) / factor);
        var height = Math.Max(1, (source.Height + factor - 1) / factor);
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);

        _surface?.Dispose();
        _surface = context is null ? SKSurface.Create(info) : SKSurface.Create(context, false, info);
        if (_surface is null)
            return null;

        var canvas = _surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Sigma is measured in target pixels, so a smaller target takes a smaller sigma for the same
        // blur on screen.
        var scaled = Math.Max(0.01f, sigma / factor);
        using var blur = SKImageFilter.CreateBlur(scaled, scaled, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { ImageFilter = blur, IsAntialias = true };
        canvas.DrawImage(source, SKRect.Create(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear), paint);
        canvas.Flush();
        return _surface.Snapshot();
    }

    public void Dispose()
    {
        _surface?.Dispose();
        _surface = null;
    }
}
