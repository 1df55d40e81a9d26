/*
 * Pushes commits for review from the GerritStubHost fixture's clone, plans batches on snapshots of
 * those changes with GerritBatchPlanner, runs them with GerritBatchRunner and reads the server
 * state back through the gateway. The fixture is shared by every test in the class, so each test
 * pushes its own changes under distinct subjects and finds them by subject query. RunAsync rereads
 * each change right before planning so its snapshot matches the server, except where a test hands
 * in an older snapshot on purpose. The last test also fetches a patch set and cherry-picks it into
 * a fresh local repository with the git services.
 */
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Tests;

/// <summary>
/// The Gerrit helper's work on changes against the stand-in: batches planned by GerritBatchPlanner and run by
/// GerritBatchRunner over GerritGatewayFactory (as ServiceRegistration joins them), cherry-picks on the server and into a
/// local clone.
/// </summary>
public sealed class GerritBatchTests(GerritStubHost stub) : IClassFixture<GerritStubHost>
{
    /// <summary>
    /// Built once per test instance; every gateway and every batch runner in the test comes from
    /// this one factory.
    /// </summary>
    private readonly GerritGatewayFactory _factory = stub.Factory();

    /// <summary>
    /// A gateway is created on each use; the null-forgiving operator assumes the fixture's factory
    /// is configured to create one.
    /// </summary>
    private IGerritGateway Gateway => _factory.CreateIfConfigured()!;

    [Fact]
    public async Task A_review_votes_the_labels_with_a_message_on_each_change()
    {
        // Each push starts from the server's current main, so the two changes are siblings, not a
        // stack.
        var changes = new[] { await PushChangeAsync("Review one"), await PushChangeAsync("Review two") };

        var summary = await RunAsync(s => GerritBatchPlanner.PlanReview(s, new GerritReviewDraft
        {
            Message = "Looks good",
            RequestedLabels = new Dictionary<string, int> { ["Code-Review"] = 2, ["Verified"] = 1 },
        }), changes);

        // Both changes get the message and both labels, so there are two successes.
        Assert.Equal(2, summary.SucceededCount);
        var detail = await Gateway.GetChangeWithDetailAsync(changes[1].Number, CancellationToken.None);
        Assert.Equal("CR+2 V+1", GerritLabelSummarizer.FormatCompact(detail.Labels));
        // EndsWith lets the server put text in front of the review message.
        Assert.Contains(detail.Messages!, m => m.Message.EndsWith("Looks good"));
    }

    [Fact]
    public async Task A_topic_is_set_on_each_change_then_cleared()
    {
        var changes = new[] { await PushChangeAsync("Topic one"), await PushChangeAsync("Topic two") };

        var set = await RunAsync(s => GerritBatchPlanner.PlanTopic(s, new GerritTopicDraft { Topic = " release-1 " }), changes);
        // Read after the set and before the clear, so the clear below does not affect these
        // values.
        var topics = await Task.WhenAll(changes.Select(c => Gateway.GetChangeAsync(c.Number, CancellationToken.None)));
        // The range [..1] clears the topic on the first change only.
        var clear = await RunAsync(s => GerritBatchPlanner.PlanTopic(s, new GerritTopicDraft { IsClear = true }), changes[..1]);

        Assert.Equal(2, set.SucceededCount);
        Assert.All(topics, c => Assert.Equal("release-1", c.Topic));
        Assert.Equal(1, clear.SucceededCount);
        Assert.Null((await Gateway.GetChangeAsync(changes[0].Number, CancellationToken.None)).Topic);
    }

    [Fact]
    public async Task A_reviewer_and_a_cc_found_by_account_suggest_are_added()
    {
        var change = await PushChangeAsync("Reviewers");
        // Assert.Single requires the search text to match exactly one account on the server.
        var bob = Assert.Single(await Gateway.SearchAccountsAsync("bo", CancellationToken.None));
        var carol = Assert.Single(await Gateway.SearchAccountsAsync("car", CancellationToken.None));

        var summary = await RunAsync(s => GerritBatchPlanner.PlanReviewer(s, new GerritReviewerDraft
        {
            Reviewers =
            [
                new GerritReviewerEntry { AccountId = bob.AccountId, DisplayName = GerritAccountFormatter.Nick(bob), State = "REVIEWER" },
                new GerritReviewerEntry { AccountId = carol.AccountId, DisplayName = GerritAccountFormatter.Nick(carol), State = "CC" },
            ],
        }), change);

        // A single change gives one outcome, so the count is 1 even though two people are added.
        Assert.Equal(1, summary.SucceededCount);
        var reviewers = (await Gateway.GetChangeAsync(change.Number, CancellationToken.None)).Reviewers!;
        Assert.Equal("bob", Assert.Single(reviewers["REVIEWER"]).Username);
        Assert.Equal("carol", Assert.Single(reviewers["CC"]).Username);
    }

    [Fact]
    public async Task Wip_ready_private_and_not_private_flip_the_change_and_a_repeat_is_skipped()
    {
        var change = await PushChangeAsync("Flags");

        await RunAsync(GerritBatchPlanner.PlanSetWip, change);
        // RunAsync rereads the change, so this snapshot already shows IsWip and the repeated set
        // comes out as Skipped.
        var again = await RunAsync(GerritBatchPlanner.PlanSetWip, change);
        await RunAsync(GerritBatchPlanner.PlanSetPrivate, change);
        // Read after both WIP and private are set, before they are cleared below.
        var flagged = await Gateway.GetChangeAsync(change.Number, CancellationToken.None);
        await RunAsync(GerritBatchPlanner.PlanSetReady, change);
        await RunAsync(GerritBatchPlanner.PlanUnsetPrivate, change);
        var cleared = await Gateway.GetChangeAsync(change.Number, CancellationToken.None);

        Assert.Equal(GerritChangeOutcomeKind.Skipped, Assert.Single(again.Outcomes).Kind);
        Assert.True(flagged.IsWip && flagged.IsPrivate);
        Assert.False(cleared.IsWip || cleared.IsPrivate);
    }

    [Fact]
    public async Task An_abandoned_change_is_restored()
    {
        var change = await PushChangeAsync("Abandon me");

        var abandon = await RunAsync(GerritBatchPlanner.PlanAbandon, change);
        var status = (await Gateway.GetChangeAsync(change.Number, CancellationToken.None)).Status;
        var restore = await RunAsync(GerritBatchPlanner.PlanRestore, change);

        Assert.Equal(1, abandon.SucceededCount);
        Assert.Equal("ABANDONED", status);
        Assert.Equal(1, restore.SucceededCount);
        Assert.Equal("NEW", (await Gateway.GetChangeAsync(change.Number, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task A_change_behind_its_branch_is_rebased_and_submitted()
    {
        var first = await PushChangeAsync("Submit first");
        var second = await PushChangeAsync("Submit second");
        // Both sibling changes get Code-Review +2 so that submit is allowed; without it the server
        // refuses, as the next test shows.
        await RunAsync(s => GerritBatchPlanner.PlanReview(s, new GerritReviewDraft { RequestedLabels = new Dictionary<string, int> { ["Code-Review"] = 2 } }), first, second);

        var submitFirst = await RunAsync(GerritBatchPlanner.PlanSubmit, first);
        // Once first is merged, second no longer sits on the tip of main; the asserts below show
        // the server rebased it onto first.
        var submitSecond = await RunAsync(GerritBatchPlanner.PlanSubmit, second);

        Assert.Equal((1, 1), (submitFirst.SucceededCount, submitSecond.SucceededCount));
        var merged = await Gateway.GetChangeAsync(second.Number, CancellationToken.None);
        Assert.Equal("MERGED", merged.Status);
        stub.Clone.Git("fetch", "-q", "origin");
        // After the fetch, origin/main must be the merged revision of second and its parent must
        // be first's revision unchanged.
        Assert.Equal(merged.CurrentRevision, stub.Clone.Git("rev-parse", "origin/main").Trim());
        Assert.Equal(first.CurrentRevision, stub.Clone.Git("rev-parse", "origin/main^").Trim());
    }

    [Fact]
    public async Task A_submit_without_a_code_review_approval_is_refused()
    {
        var change = await PushChangeAsync("Not approved");

        // The change has no Code-Review vote, so submit fails with HTTP 409 and the change stays
        // NEW.
        var outcome = Assert.Single((await RunAsync(GerritBatchPlanner.PlanSubmit, change)).Outcomes);

        Assert.Equal(GerritChangeOutcomeKind.Failed, outcome.Kind);
        Assert.Equal(409, outcome.HttpStatus);
        Assert.Contains("'Code-Review' is unsatisfied", outcome.Message);
        Assert.Equal("NEW", (await Gateway.GetChangeAsync(change.Number, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task A_change_that_moved_on_since_it_was_listed_is_reported_not_voted_or_submitted()
    {
        var listed = await PushChangeAsync("Moves on");
        // Amending keeps the commit's Change-Id, so this push adds patch set 2 to the same change
        // and the listed snapshot is now one patch set behind.
        stub.Clone.Write("Moves on.txt", "second patch set\n");
        stub.Clone.Git("commit", "-q", "-a", "--amend", "--no-edit");
        stub.Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");
        // The +2 goes on the new current patch set, so the end state can show that the -2 below
        // was never applied.
        await Gateway.PostReviewAsync(listed.Number, "current", new GerritReviewInput { Labels = new() { ["Code-Review"] = 2 } }, CancellationToken.None);

        // PlanReview is called directly on a snapshot of the old listing instead of going through
        // RunAsync, whose reread would pick up patch set 2.
        var review = Assert.Single((await RunAsync(GerritBatchPlanner.PlanReview(
            [Snapshot(listed)], new GerritReviewDraft { RequestedLabels = new Dictionary<string, int> { ["Code-Review"] = -2 } }))).Outcomes);
        var submit = Assert.Single((await RunAsync(GerritBatchPlanner.PlanSubmit([Snapshot(listed)]))).Outcomes);

        // The review is skipped with this message, while submit fails with a "not current"
        // message; the change stays NEW with only CR+2.
        Assert.Equal((GerritChangeOutcomeKind.Skipped, "Patch Set updated — skipped"), (review.Kind, review.Message));
        Assert.Equal(GerritChangeOutcomeKind.Failed, submit.Kind);
        Assert.Contains("not current", submit.Message);
        var now = await Gateway.GetChangeAsync(listed.Number, CancellationToken.None);
        Assert.Equal(("NEW", "CR+2"), (now.Status, GerritLabelSummarizer.FormatCompact(now.Labels)));
    }

    [Fact]
    public async Task A_change_is_cherry_picked_to_another_branch_on_the_server_and_into_a_local_clone()
    {
        stub.Clone.Git("fetch", "-q", "origin");
        // release is created at the current server main, before the main-only commit below is
        // pushed.
        stub.Clone.Git("push", "-q", "origin", "origin/main:refs/heads/release");
        stub.Clone.Git("checkout", "-q", "-B", "main", "origin/main");
        stub.Clone.Write("main-only.txt", "main\n");
        stub.Clone.Commit("Only on main");
        stub.Clone.Git("push", "-q", "origin", "HEAD:refs/heads/main");
        // The change is pushed on top of the main-only commit, so its parent holds main-only.txt
        // and release does not.
        var change = await PushChangeAsync("Pick me");

        var picked = await Gateway.CherryPickRevisionAsync(change.Number, change.CurrentRevision!, new GerritCherryPickInput { Destination = "release" }, CancellationToken.None);

        var onBranch = await Gateway.GetChangeAsync(picked.Number, CancellationToken.None);
        Assert.NotEqual(change.Number, picked.Number);
        Assert.Equal(("release", "Pick me"), (onBranch.Branch, onBranch.Subject));
        Assert.True(GerritPatchSetRef.TryResolve(onBranch, out _, out var pickedRef));
        stub.Clone.Git("fetch", "-q", "origin", pickedRef);
        // Only Pick me.txt differs from release, so the server's cherry-pick carried the change's
        // own commit and not its parent.
        Assert.Equal("Pick me.txt", stub.Clone.Git("diff", "--name-only", "origin/release", "FETCH_HEAD").Trim());

        using var local = new GitRepoFixture();
        // The local repository's origin points at the server as bob, so the remote lookup below
        // can match it to the change's project.
        local.Git("remote", "add", "origin", stub.Remote("bob"));
        local.Git("fetch", "-q", "origin");
        local.Git("checkout", "-q", "-b", "work", "origin/release");
        var (queries, commands) = GitServices();
        // With null as first argument, Resolve picks the remote from the local repository's
        // remotes by the change's project.
        var remote = GerritCherryPickRemote.Resolve(null, await queries.GetRemotesAsync(local.Path, CancellationToken.None), change.Project);
        Assert.True(GerritPatchSetRef.TryResolve(change, out _, out var patchSetRef));
        var fetch = await commands.FetchAsync(local.Path, new FetchRequest { Remote = remote, Prune = false, Tags = false, RefSpecs = [patchSetRef] }, CancellationToken.None);
        // Cherry-picks FETCH_HEAD, which the fetch of the patch-set ref just set.
        var pick = await commands.CherryPickAsync(local.Path, ["FETCH_HEAD"], false, CancellationToken.None);

        // The two failure summaries form the assertion message, so a failed fetch or pick shows
        // git's output.
        Assert.True(fetch.Succeeded && pick.Succeeded, fetch.FailureSummary + pick.FailureSummary);
        Assert.Equal("Pick me", local.Git("log", "-1", "--format=%s").Trim());
        Assert.True(File.Exists(Path.Combine(local.Path, "Pick me.txt")));
        // main-only.txt is absent, so only the change's own commit was applied onto release.
        Assert.False(File.Exists(Path.Combine(local.Path, "main-only.txt")));
    }

    /// <summary>Commits a new file on the tip of main in the stand-in's clone and pushes it for review; returns the change as listed.</summary>
    private async Task<GerritChangeInfo> PushChangeAsync(string subject)
    {
        // Resetting main to origin/main each time keeps a change from stacking on a commit pushed
        // by an earlier test.
        stub.Clone.Git("fetch", "-q", "origin");
        stub.Clone.Git("checkout", "-q", "-B", "main", "origin/main");
        stub.Clone.Write(subject + ".txt", subject + "\n");
        stub.Clone.Commit(subject);
        stub.Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");
        // The subject is quoted in the query; Assert.Single then requires each subject to be
        // unique on the shared server.
        var found = await Gateway.QueryChangesAsync($"\"{subject}\" branch:main", 0, CancellationToken.None);
        return Assert.Single(found.Changes);
    }

    /// <summary>Plans on the changes as they are now (as the helper lists them) and runs the batch.</summary>
    private async Task<GerritBatchSummary> RunAsync(Func<IReadOnlyList<GerritChangeSnapshot>, GerritBatchPlan> plan, params GerritChangeInfo[] changes)
    {
        // All changes are reread in parallel, so the snapshots carry the server's current
        // revision, flags and topic.
        var listed = await Task.WhenAll(changes.Select(c => Gateway.GetChangeAsync(c.Number, CancellationToken.None)));
        return await RunAsync(plan([.. listed.Select(Snapshot)]));
    }

    /// <summary>
    /// A new runner is made for each batch, all over the class's single factory.
    /// </summary>
    private Task<GerritBatchSummary> RunAsync(GerritBatchPlan plan) => new GerritBatchRunner(_factory).RunAsync(plan, CancellationToken.None);

    /// <summary>What the helper's list row hands the dialogs (GerritHelperViewModel.SnapshotFromRow).</summary>
    private static GerritChangeSnapshot Snapshot(GerritChangeInfo info) => new()
    {
        Number = info.Number,
        Project = info.Project,
        Branch = info.Branch,
        Subject = info.Subject,
        Status = info.Status,
        CurrentRevision = info.CurrentRevision ?? "",
        Topic = info.Topic,
        PermittedLabels = GerritLabelNormalizer.NormalizePermitted(info.PermittedLabels ?? []),
        IsWip = info.IsWip,
        IsPrivate = info.IsPrivate,
    };

    /// <summary>The git query and command services joined as ServiceRegistration joins them.</summary>
    private (GitQueryService, GitCommandService) GitServices()
    {
        // Settings, the git environment and the operation log all use the fixture's storage.
        var storage = stub.Storage();
        var runner = new GitProcessRunner(new GitEnvironment(new SettingsStore(storage)), new CommandTranscriptRecorder(), new OperationLog(storage));
        return (new GitQueryService(runner), new GitCommandService(runner));
    }
}
