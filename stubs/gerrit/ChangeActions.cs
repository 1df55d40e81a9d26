// Stand-in for a Gerrit code-review server, for local runs and tests.
// Rebase, cherry-pick and submit, done with git on the bare repositories: merge-tree --write-tree for
// the three-way merges, hash-object for the new commits and update-ref to move the refs.
namespace GerritStub;

/// <summary>A request the stand-in refuses; served with <see cref="Status"/> and the message as text, as Gerrit does.</summary>
public sealed class StubRefusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed partial class StubStore
{
    /// <summary>Rebases the current patch set onto its branch tip as a new patch set; the votes stay (a trivial rebase).</summary>
    public Change Rebase(Change change, string revision, Account user)
    {
        RequireOpen(change);
        var patchSet = PatchSetOf(change, revision);
        if (patchSet != change.Current)
        {
            throw new StubRefusal(409, $"Cannot rebase: patch set {patchSet.Number} is not current");
        }

        var path = RepositoryPath(change.Project);
        var tip = BranchTip(path, change.Branch)!;
        if (patchSet.Parents.FirstOrDefault() == tip)
        {
            throw new StubRefusal(409, "Change is already up to date.");
        }

        var tree = PickTree(path, patchSet, tip) ?? throw new StubRefusal(409, "The change could not be rebased due to a conflict during merge.");
        var commit = ReadCommits(path, WriteCommit(path, tree, [tip], Ident(patchSet), Ident(user), patchSet.Message), change.Branch)[0];
        AddPatchSet(change, commit, user, $"Patch Set {change.PatchSets.Count + 1}: Patch Set {patchSet.Number} was rebased");
        Git(path, null, "update-ref", PatchSetRef(change.Number, commit.Number), commit.Revision);
        return change;
    }

    /// <summary>Cherry-picks a patch set onto <paramref name="destination"/>: a new patch set of the open change with its Change-Id there, else a new change.</summary>
    public Change CherryPick(Change change, string revision, string destination, Account user)
    {
        var patchSet = PatchSetOf(change, revision);
        var path = RepositoryPath(change.Project);
        var branch = destination.StartsWith("refs/heads/", StringComparison.Ordinal) ? destination["refs/heads/".Length..] : destination;
        var tip = BranchTip(path, branch) ?? throw new StubRefusal(400, $"Branch {branch} does not exist.");
        var tree = PickTree(path, patchSet, tip) ?? throw new StubRefusal(409, "Cherry pick failed: merge conflict");
        var commit = ReadCommits(path, WriteCommit(path, tree, [tip], Ident(patchSet), Ident(user), patchSet.Message), branch)[0];
        var target = Changes.FirstOrDefault(c => c.Project == change.Project && c.Branch == branch && c.ChangeId == change.ChangeId && c.Status == "NEW");
        target = AddPatchSet(target ?? NewChange(change.Project, branch, change.ChangeId, user), commit, user, $"Cherry Picked from branch {change.Branch}.");
        Git(path, null, "update-ref", PatchSetRef(target.Number, commit.Number), commit.Revision);
        change.AddMessage(user.Id, $"Patch Set {patchSet.Number}: Cherry Picked\n\nThis patchset was cherry picked to branch {branch} as commit {commit.Revision}");
        return target;
    }

    /// <summary>
    /// Submits an open, ready change that has a Code-Review +2 and no -2: its branch fast-forwards to the
    /// current patch set, or takes a merge commit when it moved on (merge if necessary).
    /// </summary>
    public Change Submit(Change change, Account user)
    {
        RequireOpen(change);
        if (change.Wip)
        {
            throw new StubRefusal(409, "Change is work in progress");
        }

        var (_, min, max) = Labels.First(l => l.Name == "Code-Review");
        var votes = change.Votes.GetValueOrDefault("Code-Review") ?? [];
        if (votes.ContainsValue(min) || !votes.ContainsValue(max))
        {
            throw SubmitRefusal(change, "submit requirement 'Code-Review' is unsatisfied.");
        }

        var path = RepositoryPath(change.Project);
        var tip = BranchTip(path, change.Branch)!;
        var merged = change.Current.Revision;
        if (RunGit(path, null, "merge-base", "--is-ancestor", tip, merged).Code != 0)
        {
            var tree = MergeTree(path, tip, merged) ?? throw SubmitRefusal(change,
                "Change could not be merged due to a path conflict. Please rebase the change locally and upload the rebased commit for review.");
            merged = WriteCommit(path, tree, [tip, merged], Ident(user), Ident(user), $"Merge \"{change.Subject}\"\n");
        }

        Git(path, null, "update-ref", "refs/heads/" + change.Branch, merged, tip);
        change.Status = "MERGED";
        change.AddMessage(user.Id, $"Change has been successfully merged by {user.Name}");
        return change;
    }

    private static StubRefusal SubmitRefusal(Change change, string problem) =>
        new(409, $"Failed to submit 1 change due to the following problems:\nChange {change.Number}: {problem}");

    private static void RequireOpen(Change change)
    {
        if (change.Status != "NEW")
        {
            throw new StubRefusal(409, $"change is {change.Status.ToLowerInvariant()}");
        }
    }

    /// <summary>"current", a patch set's commit or its number.</summary>
    private static PatchSet PatchSetOf(Change change, string revision) => revision == "current" ? change.Current
        : change.PatchSets.FirstOrDefault(p => p.Revision == revision || p.Number.ToString() == revision) ?? throw new StubRefusal(404, "Not found: " + revision);

    private static string? BranchTip(string path, string branch) =>
        RunGit(path, null, "rev-parse", "-q", "--verify", $"refs/heads/{branch}^{{commit}}") is (0, var sha, _) ? sha.Trim() : null;

    /// <summary>
    /// The tree of <paramref name="commit"/>'s own change laid onto <paramref name="onto"/>, or null on a conflict. git 2.39's
    /// merge-tree takes no --merge-base, so a throwaway commit with onto's tree on the commit's parent makes that parent the base.
    /// </summary>
    private static string? PickTree(string path, PatchSet commit, string onto)
    {
        var standIn = WriteCommit(path, Git(path, null, "rev-parse", onto + "^{tree}").Trim(), commit.Parents.Take(1), Ident(commit), Ident(commit), "pick base\n");
        return MergeTree(path, standIn, commit.Revision);
    }

    private static string? MergeTree(string path, string ours, string theirs) =>
        RunGit(path, null, "merge-tree", "--write-tree", ours, theirs) switch
        {
            (0, var tree, _) => tree.Trim(),
            (1, _, _) => null,
            (_, _, var error) => throw new InvalidOperationException("git merge-tree: " + error),
        };

    private static string Ident(PatchSet author) => Ident(author.AuthorName, author.AuthorEmail, author.AuthorDate);

    private static string Ident(Account user) => Ident(user.Name, user.Email, DateTime.UtcNow);

    private static string Ident(string name, string email, DateTime utc) => $"{name} <{email}> {(long)(utc - DateTime.UnixEpoch).TotalSeconds} +0000";

    private static string WriteCommit(string path, string tree, IEnumerable<string> parents, string author, string committer, string message) =>
        Git(path, $"tree {tree}\n{string.Concat(parents.Select(p => $"parent {p}\n"))}author {author}\ncommitter {committer}\n\n{message}",
            "hash-object", "-t", "commit", "-w", "--stdin").Trim();
}
