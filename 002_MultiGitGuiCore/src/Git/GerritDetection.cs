using System.Text.RegularExpressions;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Gerrit availability spine. Detection is an additive mode toggle, never a gate;
/// hook presence only pre-checks the Change-Id checkbox, it never blocks.
/// </summary>
public static partial class GerritDetection
{
    /// <summary>
    /// Only "direct" and "review", in any case, count as remembered modes; anything else falls
    /// through to the next source.
    /// </summary>
    private static bool IsKnownMode(string? mode) =>
        string.Equals(mode, "direct", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mode, "review", StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string? mode) =>
        string.Equals(mode, "review", StringComparison.OrdinalIgnoreCase)
            ? "review"
            : "direct";

    public static bool LooksLikeGerritRemote(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();
        // 29418 is the conventional Gerrit SSH port; any URL containing it counts as Gerrit.
        if (trimmed.Contains(":29418", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches an "/a/" or ":a/" path segment, as in Gerrit authenticated HTTP URLs.
        if (SlashAPath().IsMatch(trimmed))
        {
            return true;
        }

        // Last resort: any occurrence of "gerrit" in the URL, in any case.
        return trimmed.Contains("gerrit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the shared commit-msg hook body directly for a Change-Id reference
    /// rather than bare file existence. Whether a real hook runs is a spawn-time
    /// filesystem question, not a preference read.
    /// </summary>
    public static bool HasChangeIdHook(string? gitCommonDir)
    {
        if (string.IsNullOrWhiteSpace(gitCommonDir))
        {
            return false;
        }

        var hookPath = Path.Combine(gitCommonDir, "hooks", "commit-msg");
        if (!File.Exists(hookPath))
        {
            return false;
        }

        try
        {
            using var reader = new StreamReader(hookPath);
            var buffer = new char[8192];
            // Only the first 8192 characters are read, so a Change-Id mention beyond them is not
            // seen.
            var read = reader.Read(buffer, 0, buffer.Length);
            var content = new string(buffer, 0, read);
            return content.Contains("Change-Id", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Panel-open resolution order: remembered per-project mode when a valid one
    /// exists, otherwise remembered global mode when "remember last used" is on,
    /// otherwise Direct.
    /// </summary>
    public static string ResolveInitialMode(
        string? projectLastPushMode,
        bool rememberLastUsed,
        string? globalLastMode,
        IEnumerable<string>? remoteUrls = null,
        IEnumerable<string>? gitCommonDirs = null)
    {
        if (IsKnownMode(projectLastPushMode))
        {
            return Normalize(projectLastPushMode);
        }

        if (rememberLastUsed && IsKnownMode(globalLastMode))
        {
            return Normalize(globalLastMode);
        }

        return "direct";
    }

    [GeneratedRegex(@"[/:]a/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SlashAPath();
}
