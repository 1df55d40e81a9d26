using System.Text;

namespace MultiGitGui.Core.Git
{
    /// <summary>
    /// Detects Git LFS pointer files.
    /// </summary>
    public static class GitLfsPointer
    {
        public const string SpecPrefix = "version https://git-lfs.github.com/spec/";

        public static bool IsPointer(System.ReadOnlySpan<byte> content)
        {
            if (content.IsEmpty)
                return false;

            // a pointer is tiny; don't bother decoding megabytes of binary
            if (content.Length > 1024)
                content = content[..1024];

            return IsPointer(Encoding.UTF8.GetString(content));
        }

        public static bool IsPointer(string? content)
        {
            // Leading whitespace is skipped before the ordinal prefix check; null or empty content
            // is never treated as a pointer.
            return content is { Length: > 0 } && content.TrimStart().StartsWith(SpecPrefix, System.StringComparison.Ordinal);
        }
    }
}
