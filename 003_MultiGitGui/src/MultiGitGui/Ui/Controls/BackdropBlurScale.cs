namespace MultiGitGui.Ui.Controls;

/// <summary>How far a backdrop is downsampled before it is blurred.</summary>
internal static class BackdropBlurScale
{
    /// <summary>
    /// 1 for a light blur, where downsampling would show; 4 for a strong blur or a crop over two
    /// million pixels; 2 otherwise. The blur hides the lost detail at the chosen factor.
    /// </summary>
    public static int ResolveDialogCaptureFactor(float sigma, int width, int height)
    {
        if (sigma < 4f)
            return 1;

        var pixels = (long)Math.Max(0, width) * Math.Max(0, height);
        return sigma >= 12f || pixels > 2_000_000 ? 4 : 2;
    }
}
