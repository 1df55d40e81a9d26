namespace MultiGitGui.Core.Models;

/// <summary>
/// Formats a byte count for the blob preview header in binary steps (powers of 1024),
/// with the unit names Windows Explorer shows for file sizes ("KB", "MB", "GB" rather
/// than "KiB" et al.).
/// </summary>
public static class ByteSizeText
{
    /// <summary>
    /// Negative counts yield an empty string. Example: 1536 gives "1.5 KB", 5_242_880 gives "5 MB",
    /// 1023 gives "1023 B".
    /// </summary>
    public static string Format(long bytes)
    {
        if (bytes < 0)
        {
            return string.Empty;
        }

        if (bytes < 1_024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1_048_576)
        {
            // One decimal for KB but up to two for MB and GB; trailing zeros are dropped by the
            // "#" placeholders.
            return $"{bytes / 1_024d:0.#} KB";
        }

        if (bytes < 1_073_741_824)
        {
            return $"{bytes / 1_048_576d:0.##} MB";
        }

        return $"{bytes / 1_073_741_824d:0.##} GB";
    }

    /// <summary>
    /// A null size shows as an empty string, the same as a negative one.
    /// </summary>
    public static string Format(long? bytes) => bytes is { } n ? Format(n) : string.Empty;
}
