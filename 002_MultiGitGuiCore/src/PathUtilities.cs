namespace MultiGitGui.Core;

/// <summary>
/// Path comparison and normalization shared by storage, the workspace and the git layer. Paths
/// compare case-insensitively where the file system usually is (Windows, macOS).
/// </summary>
public static class PathUtilities
{
    public static bool IsCaseInsensitiveFileSystem { get; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    public static StringComparison PathComparison { get; } =
        IsCaseInsensitiveFileSystem ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static StringComparer PathComparer { get; } =
        IsCaseInsensitiveFileSystem ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The full path without a trailing separator; blank input gives an empty string.</summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return TrimTrailingSeparator(Path.GetFullPath(path.Trim()));
    }

    public static bool AreSame(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), PathComparison);

    /// <summary>True when <paramref name="child"/> is <paramref name="parent"/> or lies below it.</summary>
    public static bool IsInside(string parent, string child)
    {
        var normalizedParent = Normalize(parent);
        var normalizedChild = Normalize(child);
        if (normalizedParent.Length == 0 || normalizedChild.Length == 0)
        {
            return false;
        }

        if (string.Equals(normalizedParent, normalizedChild, PathComparison))
        {
            return true;
        }

        var prefix = Path.EndsInDirectorySeparator(normalizedParent)
            ? normalizedParent
            : normalizedParent + Path.DirectorySeparatorChar;
        return normalizedChild.StartsWith(prefix, PathComparison);
    }

    /// <summary>Replaces a leading <c>~</c> with the user's home directory.</summary>
    public static string ExpandHome(string path)
    {
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }

        return path;
    }

    /// <summary>The last segment of a path, ignoring a trailing separator.</summary>
    public static string LeafName(string path)
    {
        var trimmed = TrimTrailingSeparator(path);
        var name = Path.GetFileName(trimmed);
        return name.Length > 0 ? name : trimmed;
    }

    /// <summary>Removes trailing separators but keeps a root such as <c>/</c> or <c>C:\</c>.</summary>
    public static string TrimTrailingSeparator(string path)
    {
        var root = Path.GetPathRoot(path) ?? string.Empty;
        var end = path.Length;
        while (end > root.Length && (path[end - 1] == '/' || path[end - 1] == '\\'))
        {
            end--;
        }

        return path[..end];
    }

    /// <summary>A path as git writes it, with forward slashes.</summary>
    public static string ToGitPath(string path) => path.Replace('\\', '/');
}
