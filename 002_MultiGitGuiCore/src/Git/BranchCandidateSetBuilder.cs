using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Aggregates per-repository branch listings into the deduplicated, unfiltered candidate
/// set for one picker (spec: <c>multi-branch-ref-picker</c> "Candidate set"). This is the
/// one place that knows a name is "local somewhere" vs "remote-only somewhere", which is
/// what lets the set grow remote-qualified entries in a mixed selection without
/// duplicating names that some repository has locally. Pure and allocation-bounded by the
/// distinct names across the selection; no git I/O.
/// </summary>
public static class BranchCandidateSetBuilder
{
    /// <summary>
    /// Builds the candidate set from each repository's own listing, e.g.
    /// <c>Build([("A", localsA + remotes), ("B", localsB + remotes)])</c>. Every distinct
    /// name, whether local on a repository or only a remote-tracking branch there, gets
    /// exactly ONE plain entry counting every repository having it, split into local and
    /// remote-only counts. A name tracked under more than one remote also gets one
    /// <c>Remote/Branch</c> entry per remote, counting only repositories having that
    /// remote. Plain entries are ordered by relevance (count) descending, ties by name
    /// ordinal ignoring case, each followed by its remote-qualified entries.
    /// </summary>
    public static IReadOnlyList<BranchCandidate> Build(
        IReadOnlyList<(string Repository, IReadOnlyList<BranchInfo> Branches)> perRepository)
    {
        // Name → per-name tallies. Ordinal-case name comparison everywhere (spec:
        // "exact-name comparison, no cleverness" — refs under refs/heads "pat" and
        // "Pat" are distinct refs).
        var statsByName = new Dictionary<string, NameStats>(StringComparer.Ordinal);

        // Repository labels are ignored; only each listing's branch names matter, so two entries
        // for the same repository would be counted twice.
        foreach (var (_, branches) in perRepository)
        {
            // Per-repository sets make each name count at most once per repository, even when
            // several remotes track it.
            var localNames = new HashSet<string>(StringComparer.Ordinal);
            var remoteBranchRemotes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var branch in branches)
            {
                if (branch.IsRemote)
                {
                    var nameWithoutRemote = branch.NameWithoutRemote;
                    var remote = branch.RemoteName;
                    // Remote-tracking refs lacking a remote or a branch part are dropped rather
                    // than tallied under an empty name.
                    if (nameWithoutRemote is { Length: > 0 } && remote is { Length: > 0 })
                    {
                        if (!remoteBranchRemotes.TryGetValue(nameWithoutRemote, out var remotesOfName))
                        {
                            remotesOfName = [];
                            remoteBranchRemotes[nameWithoutRemote] = remotesOfName;
                        }

                        remotesOfName.Add(remote);
                    }
                }
                else
                {
                    localNames.Add(branch.Name);
                }
            }

            // Union over local and remote-only names: a name local here counts as local, never
            // also as remote-only, so LocalCount + RemoteOnlyCount equals the repositories having
            // the name.
            foreach (var name in localNames.Union(remoteBranchRemotes.Keys, StringComparer.Ordinal))
            {
                var stats = GetOrAdd(statsByName, name);
                var isLocal = localNames.Contains(name);
                remoteBranchRemotes.TryGetValue(name, out var remotes);
                remotes ??= [];

                if (isLocal)
                {
                    stats.LocalCount++;
                }
                else
                {
                    stats.RemoteOnlyCount++;
                }

                foreach (var remote in remotes)
                {
                    // Counts repositories where this remote tracks the name, whether or not the
                    // name is also local there.
                    stats.RemoteCounts[remote] = stats.RemoteCounts.GetValueOrDefault(remote) + 1;
                    if (isLocal)
                    {
                        // Kept per remote so a remote-qualified entry can split its count into
                        // local and remote-only, e.g. remote count 3 with 1 local gives
                        // RemoteOnlyCount 2.
                        stats.RemoteLocalCounts[remote] = stats.RemoteLocalCounts.GetValueOrDefault(remote) + 1;
                    }
                }
            }
        }

        var unsorted = new List<BranchCandidate>(statsByName.Count);
        foreach (var (name, stats) in statsByName)
        {
            unsorted.Add(new BranchCandidate
            {
                DisplayName = name,
                RepositoryCount = stats.LocalCount + stats.RemoteOnlyCount,
                LocalCount = stats.LocalCount,
                RemoteOnlyCount = stats.RemoteOnlyCount,
            });
            // A name tracked under a single remote gets no qualified entry, since the plain entry
            // already identifies it.
            if (stats.RemoteCounts.Count > 1)
            {
                foreach (var (remote, remoteCount) in stats.RemoteCounts)
                {
                    var remoteLocalCount = stats.RemoteLocalCounts.GetValueOrDefault(remote);
                    unsorted.Add(new BranchCandidate
                    {
                        DisplayName = remote + "/" + name,
                        PinnedRemote = remote,
                        RepositoryCount = remoteCount,
                        LocalCount = remoteLocalCount,
                        RemoteOnlyCount = remoteCount - remoteLocalCount,
                    });
                }
            }
        }

        // Global sort first; the regroup below keeps this plain-entry order and re-sorts each
        // name's qualified entries by display name.
        var sorted = unsorted
            .OrderByDescending(static c => c.RepositoryCount)
            .ThenBy(static c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Spec: each remote-qualified entry immediately follows its plain entry, for the
        // same distinct local OR remote-only name — not only when a name is in both lists.
        var ordered = new List<BranchCandidate>(sorted.Count);
        // Qualified entries are matched by rebuilding "remote/name"; each plain entry pulls only
        // its own, so none appear twice or orphaned.
        foreach (var candidate in sorted.Where(static c => c.PinnedRemote is null))
        {
            ordered.Add(candidate);
            ordered.AddRange(sorted
                .Where(c => c.PinnedRemote is not null
                            && c.DisplayName == c.PinnedRemote + "/" + candidate.DisplayName)
                .OrderBy(static c => c.DisplayName, StringComparer.OrdinalIgnoreCase));
        }

        return ordered;
    }

    private static NameStats GetOrAdd(Dictionary<string, NameStats> statsByName, string name)
    {
        if (!statsByName.TryGetValue(name, out var stats))
        {
            stats = new NameStats();
            statsByName[name] = stats;
        }

        return stats;
    }

    private sealed class NameStats
    {
        public int LocalCount;
        public int RemoteOnlyCount;
        public Dictionary<string, int> RemoteCounts { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, int> RemoteLocalCounts { get; } = new(StringComparer.Ordinal);
    }
}
