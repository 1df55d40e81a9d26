using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Shared stretch helper for wallpaper placement and glass blur sheets. No aspect
/// ratio is distorted: the image is scaled by the larger of the two axis ratios
/// and cropped evenly.
/// </summary>
internal static class WallpaperStretch
{
    public static SKRect UniformToFill(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
        {
            return SKRect.Empty;
        }

        // Takes the larger ratio so both target edges are covered. Example: 2000 × 1000 into 800 ×
        // 800 gives scale 0.8 and a size of 1600 × 800.
        var scale = Math.Max(targetWidth / (float)sourceWidth, targetHeight / (float)sourceHeight);
        var width = sourceWidth * scale;
        var height = sourceHeight * scale;
        // A negative offset centres the overflow, so for the example above left is −400 and top is
        // 0.
        var left = (targetWidth - width) / 2;
        var top = (targetHeight - height) / 2;
        return SKRect.Create(left, top, width, height);
    }
}
