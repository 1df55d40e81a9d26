namespace MultiGitGui.Core.Git;

/// <summary>
/// Pure parser for the Checkout branch field (spec:
/// <c>multi-checkout-target-branch-name</c>). The field's input grammar is the
/// multi-branch-ref-picker composed pick grammar — a plain entry or a <c>Remote/Branch</c>
/// entry — so this reuses that precedent: a verbatim <see cref="BranchName"/> match is
/// what makes a slash-containing local branch name round-trip as a local name, and after
/// <c>git fetch --all</c> the same remote-qualified name means the remote-tracking ref a
/// per-remote candidate chip inserts. No file IO; callers supply the known-name snapshots.
/// </summary>
public readonly record struct CheckoutTargetName(string BranchName, string? ExplicitRemote)
{
    /// <summary>
    /// Parses the field input; trims it before comparing, so surrounding whitespace cannot
    /// defeat a slash-bearing name's verbatim match.
    /// </summary>
    public static CheckoutTargetName Parse(
        string raw,
        IReadOnlySet<string> knownLocalBranchNames,
        IReadOnlySet<string> knownRemoteNames)
    {
        // An empty or whitespace-only field yields an empty branch name with no remote.
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return new CheckoutTargetName(string.Empty, null);
        }

        // A verbatim local match wins before any slash splitting, so a local "team/x" stays local
        // even if "team" is a remote.
        if (knownLocalBranchNames.Contains(trimmed))
        {
            return new CheckoutTargetName(trimmed, null);
        }

        var slash = trimmed.IndexOf('/');
        // Splits at the first slash only, so "origin/a/b" becomes remote "origin" and branch
        // "a/b"; a leading slash never splits.
        if (slash > 0)
        {
            var remote = trimmed[..slash];
            var branch = trimmed[(slash + 1)..];
            // Unknown remotes or a trailing slash fall through, keeping the whole text as a local
            // name.
            if (branch.Length > 0 && knownRemoteNames.Contains(remote))
            {
                return new CheckoutTargetName(branch, remote);
            }
        }

        return new CheckoutTargetName(trimmed, null);
    }
}
