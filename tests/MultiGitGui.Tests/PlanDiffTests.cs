/*
 * Checks OperationPlanDiff.Compare between two plans matched by repository path. A moved
 * SourceCommit counts as a material change, and a blocking issue that newly appears is listed
 * under the repository's display name. An added repository with no issue counts as neither.
 */
using MultiGitGui.Core.Services;

namespace MultiGitGui.Tests;

public class PlanDiffTests
{
    /// <summary>
    /// Builds a plan from (path, commit, issue) tuples; every identity uses branch "main", so only
    /// the commit and the issue can differ.
    /// </summary>
    private static OperationPlan<string> Plan(params (string Path, string Commit, string? Issue)[] repos) => new()
    {
        Plans = repos.Select(r => new RepositoryPlan<string>
        {
            Item = r.Path,
            Identity = new MaterialIdentity { RepositoryPath = r.Path, SourceCommit = r.Commit, CurrentBranch = "main" },
            BlockingIssue = r.Issue
        }).ToArray()
    };

    [Fact]
    public void A_moved_commit_is_a_material_change_and_a_new_blocking_issue_is_listed()
    {
        var commitA = new string('a', 40);
        var commitB = new string('b', 40);
        var previous = Plan(("/w/one", commitA, null), ("/w/two", commitA, null));
        var current = Plan(("/w/one", commitB, null), ("/w/two", commitA, "dirty"), ("/w/new", commitB, null));

        var diff = OperationPlanDiff.Compare(previous, current, Path.GetFileName);

        Assert.True(diff.IsMaterial);
        var change = Assert.Single(diff.MaterialChanges);
        // The display name comes from Path.GetFileName ("/w/one" gives "one"), and commits are
        // shown by their first 12 characters.
        Assert.Equal(new MaterialChange("one", MaterialFactKind.SourceCommit, commitA[..12], commitB[..12]), change);
        Assert.Equal(["two: dirty"], diff.NewBlockingIssues);
        // Compare also runs without a name function, and a plan compared with itself gives no
        // change.
        Assert.Equal(PlanDiffKind.None, OperationPlanDiff.Compare(previous, previous).Kind);
    }
}
