using System.Collections.Generic;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// Chooses which Git remote to cherry-pick from: configured name, then exact
/// Gerrit host+project match, then the only remote in the list.
/// </summary>
public static class GerritCherryPickRemote
{
    /// <summary>Returns the remote name, or <c>null</c> when there is no remote.</summary>
    public static string? Resolve(
        string? configuredName,
        IReadOnlyList<RemoteInfo> remotes,
        string? gerritProject)
    {
        // With no remotes there is nothing to choose from, even when a name is configured.
        if (remotes.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(configuredName))
        {
            foreach (RemoteInfo remote in remotes)
            {
                // The configured name must match exactly, with case. If it is not among the
                // remotes, resolution falls through to the URL match instead of failing.
                if (remote.Name.Equals(configuredName, System.StringComparison.Ordinal))
                {
                    return remote.Name;
                }
            }
        }

        foreach (RemoteInfo remote in remotes)
        {
            // The first remote in list order whose fetch URL matches wins.
            if (GerritRepositoryMatcher.IsExactRemoteMatch(gerritProject, remote.FetchUrl))
            {
                return remote.Name;
            }
        }

        // Only a single remote is used as the last fallback. With several remotes and no match the
        // result is null instead of a guess.
        return remotes.Count == 1 ? remotes[0].Name : null;
    }
}
