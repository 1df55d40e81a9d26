/*
 * Builds a one-line environment description capped at FeedbackRequest.OsMaxLength characters. It
 * joins segments with " | " in a fixed order: OS, architecture, app version, runtime, culture and
 * git version. Blank segments are left out. A segment that would overflow the cap is skipped
 * whole, and a later shorter one may still fit. Only the first segment can be truncated.
 */
using System.Runtime.InteropServices;

namespace MultiGitGui.Core.Feedback;

public static class FeedbackSystemInfo
{
    private const int MaxLength = FeedbackRequest.OsMaxLength;
    private const string Separator = " | ";

    public static string Describe(string? appVersion, string? gitVersionText, string cultureName)
    {
        string[] candidates =
        [
            NormalizeOsDescription(RuntimeInformation.OSDescription),
            RuntimeInformation.OSArchitecture.ToString(),
            Prefix("MultiGitGui", appVersion),
            RuntimeInformation.FrameworkDescription,
            cultureName,
            NormalizeGitVersion(gitVersionText)
        ];

        var result = new System.Text.StringBuilder(MaxLength);
        foreach (var candidate in candidates)
        {
            AppendSegment(result, candidate);
            // Stops only once the cap is reached; an oversize segment alone does not end the loop.
            if (result.Length >= MaxLength)
            {
                break;
            }
        }

        return result.ToString();
    }

    private static void AppendSegment(System.Text.StringBuilder result, string? segment)
    {
        if (string.IsNullOrWhiteSpace(segment) || result.Length >= MaxLength)
        {
            return;
        }

        segment = segment.Trim();
        if (result.Length == 0)
        {
            // Truncating the first segment keeps the result within the cap even for a very long OS
            // string.
            result.Append(segment.AsSpan(0, Math.Min(segment.Length, MaxLength)));
            return;
        }

        // Example: at 120 characters, " | x64" ends at 126 and fits; a 10-character segment would
        // reach 133 and is skipped.
        if (result.Length + Separator.Length + segment.Length > MaxLength)
        {
            return;
        }

        result.Append(Separator);
        result.Append(segment);
    }

    private static string NormalizeOsDescription(string value)
    {
        value = value.Trim();
        const string microsoft = "Microsoft ";
        // Drops this prefix case-insensitively; other descriptions pass through trimmed.
        return value.StartsWith(microsoft, StringComparison.OrdinalIgnoreCase) ? value[microsoft.Length..] : value;
    }

    private static string? NormalizeGitVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        const string prefix = "git version ";
        // Rewrites "git version X" to "git X"; other text passes through trimmed.
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? "git " + value[prefix.Length..]
            : value;
    }

    private static string? Prefix(string prefix, string? value)
    {
        // Null for a blank value, so AppendSegment omits it instead of writing a bare prefix.
        return !string.IsNullOrWhiteSpace(value) ? prefix + " " + value.Trim() : null;
    }
}
