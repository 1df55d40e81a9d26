namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// A configured repository considered when matching Gerrit project paths.
/// </summary>
public sealed record GerritRepositoryCandidate
{
    public required string Id { get; init; }
    public required string EffectiveName { get; init; }
    public IReadOnlyList<string> FetchUrls { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A matched repository candidate with the evidence that qualified it.
/// Higher <see cref="Score"/> sorts first; remote hits are always best.
/// </summary>
public sealed record GerritRepositoryRecommendation
{
    public required string Id { get; init; }
    public required GerritRepositoryMatchKind Kind { get; init; }
    public int Score { get; init; }
}

/// <summary>
/// Matches Gerrit project paths against configured repositories without any
/// remote network I/O: remote fetch URLs first, then fuzzy names.
/// </summary>
public static class GerritRepositoryMatcher
{
    /// <summary>
    /// Maximum number of name-only (non remote-confirmed) recommendations.
    /// Remote-confirmed repositories are always included in full.
    /// </summary>
    public const int NameMatchLimit = 5;

    /// <summary>
    /// Strips the first path segment when Gerrit project paths are prefixed
    /// with an access tree, e.g. foo/bar/repo-name -> bar/repo-name.
    /// A single-segment path is returned unchanged.
    /// </summary>
    public static string StripLeadingSegment(string gerritProject)
    {
        // A trailing-slash path such as "foo/" is returned whole instead of becoming empty.
        var trimmed = gerritProject.Trim();
        var slash = trimmed.IndexOf('/');
        return slash < 0 || slash == trimmed.Length - 1
            ? trimmed
            : trimmed[(slash + 1)..];
    }

    /// <summary>
    /// Final path segment of a Gerrit project path.
    /// </summary>
    public static string ProjectLeaf(string gerritProject)
    {
        var trimmed = gerritProject.Trim();
        var slash = trimmed.LastIndexOf('/');
        return slash < 0 || slash == trimmed.Length - 1
            ? trimmed
            : trimmed[(slash + 1)..];
    }

    /// <summary>
    /// The repository project path embedded in a git fetch URL, normalised
    /// to a forward-slash path with any ".git" suffix, credentials, host,
    /// port and a leading access-tree "a/" or "r/" segment removed
    /// (e.g. platform/core). Returns <c>null</c> for unrecognised URLs.
    /// </summary>
    public static string? TryParseRemoteProjectPath(string? fetchUrl)
    {
        if (string.IsNullOrWhiteSpace(fetchUrl))
            return null;
        var url = fetchUrl.Trim();
        string pathPart;

        // Uri.TryCreate also accepts schemes like file, and some scp-style strings, as absolute;
        // those fall through to the scp-style branch below.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "ssh" or "git")
        {
            pathPart = uri.AbsolutePath;
        }
        else
        {
            // A URL with an unsupported scheme is rejected here instead of being read as
            // user@host:path.
            if (url.Contains("://", StringComparison.Ordinal))
                return null;
            var at = url.IndexOf('@');
            // The last colon is used so that a colon in the user part before '@' does not end the
            // host; with no '@' before it the string is not treated as scp-style.
            var colon = url.LastIndexOf(':');
            if (at < 0 || colon < 0 || colon < at)
                return null;
            pathPart = url[(colon + 1)..];
        }

        var path = pathPart.Replace('\\', '/').Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            path = path[..^4];
        if (path.StartsWith("a/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("r/", StringComparison.OrdinalIgnoreCase))
        {
            path = path[2..];
        }
        return path.Length == 0 ? null : path;
    }

    /// <summary>
    /// True when the fetch URL's repository path is the Gerrit project path
    /// itself or ends with <c>/</c> followed by it (case-insensitive).
    /// </summary>
    public static bool IsExactRemoteMatch(string gerritProject, string? fetchUrl)
    {
        var repoPath = TryParseRemoteProjectPath(fetchUrl);
        if (repoPath is null)
            return false;
        var project = gerritProject.Trim().Trim('/');
        if (project.Length == 0)
            return false;
        // The "/" guard stops "core" from matching "platform/hardcore", while "platform/core"
        // matches "mirror/platform/core".
        return repoPath.Equals(project, StringComparison.OrdinalIgnoreCase) ||
               repoPath.EndsWith("/" + project, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recommends candidates for a Gerrit project path: remote fetch-URL
    /// matches first, then fuzzy name matches using the full project path
    /// and its leaf segment as needles. Name-only matches are capped at
    /// <see cref="NameMatchLimit"/> after sorting by best score descending
    /// and id ascending; remote-confirmed matches are always included.
    /// </summary>
    public static IReadOnlyList<GerritRepositoryRecommendation> Recommend(
        string gerritProject,
        IReadOnlyList<GerritRepositoryCandidate> candidates)
    {
        var result = new List<GerritRepositoryRecommendation>();
        var remoteIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            // One matching fetch URL among several is enough to count the repository as
            // remote-confirmed.
            var exact = candidate.FetchUrls.Any(url =>
                IsExactRemoteMatch(gerritProject, url));
            if (!exact)
                continue;
            result.Add(new GerritRepositoryRecommendation
            {
                Id = candidate.Id,
                Kind = GerritRepositoryMatchKind.Remote,
                Score = int.MaxValue
            });
            remoteIds.Add(candidate.Id);
        }

        var scored = new List<(string Id, int Score)>();
        foreach (var candidate in candidates)
        {
            // Repositories already recommended by remote are not listed a second time as name
            // matches.
            if (remoteIds.Contains(candidate.Id))
                continue;
            if (!TryNameScore(candidate.EffectiveName, gerritProject, out var score))
                continue;
            scored.Add((candidate.Id, score));
        }

        var nameMatches = scored
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .Take(NameMatchLimit)
            .Select(item => new GerritRepositoryRecommendation
            {
                Id = item.Id,
                Kind = GerritRepositoryMatchKind.Name,
                Score = item.Score
            });

        var ordered = new List<GerritRepositoryRecommendation>();
        ordered.AddRange(result);
        ordered.AddRange(nameMatches);
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// Fuzzy-match <paramref name="effectiveName"/> against the project
    /// path (and its leaf segment) using a real substring pre-filter:
    /// <see cref="FuzzyMatcher.TryMatch(string, string, out int)"/> can match a
    /// scattered subsequence, so it must never run on its own. Returns the
    /// best score across needles; <paramref name="score"/> is the strongest
    /// single-needle score.
    /// </summary>
    public static bool TryNameScore(string effectiveName, string gerritProject, out int score)
    {
        score = 0;
        if (string.IsNullOrWhiteSpace(effectiveName))
            return false;
        var best = 0;
        var matched = false;
        foreach (var needle in NameNeedles(gerritProject))
        {
            // The substring check rejects names that contain the needle's letters only scattered,
            // which the fuzzy matcher alone would accept.
            if (effectiveName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            if (!FuzzyMatcher.TryMatch(effectiveName, needle, out var needleScore))
                continue;
            matched = true;
            if (needleScore > best)
                best = needleScore;
        }
        score = best;
        return matched;
    }

    private static IEnumerable<string> NameNeedles(string gerritProject)
    {
        // The set is case-insensitive, so a single-segment project, where the stripped path and
        // the leaf are the same, is scored once. Needles shorter than 2 characters are left out
        // because they would match almost any name.
        var needles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stripped = StripLeadingSegment(gerritProject);
        var leaf = ProjectLeaf(gerritProject);
        if (stripped.Length >= 2)
            needles.Add(stripped);
        if (leaf.Length >= 2)
            needles.Add(leaf);
        return needles;
    }
}
