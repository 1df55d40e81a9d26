/*
 * Queries a GerritStubHost server through GerritQueryService, made by Server.Connect over a
 * factory that stores a given password. The nested Server fixture seeds the server once for the
 * class: 100 chained commits, each with its own Change-Id, plus one commit with the hooked
 * subject, all pushed for review as alice, then one change pushed as bob from a side branch. The
 * tests check the CreatedByMe result and its detail, paging at 100 changes, and the failure kind
 * on a wrong password.
 */
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Query;

namespace MultiGitGui.Tests;

/// <summary>
/// The Gerrit helper's queries through GerritQueryService and GerritRestGateway, joined by GerritGatewayFactory as
/// ServiceRegistration joins them, against the Gerrit stand-in on 127.0.0.1 with changes pushed for review from a clone.
/// </summary>
public sealed class GerritQueryTests(GerritQueryTests.Server server) : IClassFixture<GerritQueryTests.Server>
{
    private const string HookedSubject = "Fix the frobnicator";

    /// <summary>The stand-in, where alice pushed 101 changes and bob one.</summary>
    public sealed class Server : GerritStubHost
    {
        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // commit-tree makes each commit from HEAD's tree with the previous commit as parent,
            // so the worktree stays as it is.
            var head = Clone.Git("rev-parse", "HEAD").Trim();
            for (var i = 1; i <= 100; i++)
            {
                head = Clone.Git("commit-tree", "HEAD^{tree}", "-p", head, "-m", $"Change {i}\n\nChange-Id: I{i:x40}").Trim();
            }

            // Moves the branch to the chain's tip; the trees are equal, so the worktree is
            // unaffected.
            Clone.Git("reset", "-q", head);
            Clone.Write("a.txt", "frobnicator\n");
            Clone.Commit(HookedSubject);
            // One push sends all 101 commits, giving alice 101 changes.
            Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");

            Clone.Git("checkout", "-q", "-b", "side", "origin/main");
            Clone.Write("b.txt", "bob\n");
            Clone.Commit("Bob's change");
            // Pushed through bob's remote URL, so this change is owned by bob.
            Clone.Git("push", "-q", Remote("bob"), "HEAD:refs/for/main");
        }

        /// <summary>The query service of a program whose settings point at the stand-in as alice, with this password stored.</summary>
        public GerritQueryService Connect(string password) => new(Factory(password));
    }

    [Fact]
    public async Task A_change_pushed_for_review_is_found_by_the_mine_preset_with_its_detail()
    {
        var queries = server.Connect("alice-pw");
        await queries.ProbeCapabilitiesAsync(CancellationToken.None);

        var (changes, _) = await queries.QueryAsync(GerritPreset.CreatedByMe, null, 0, CancellationToken.None);

        var change = Assert.Single(changes, c => c.Subject == HookedSubject);
        Assert.Equal("alice", change.Owner?.Username);
        Assert.DoesNotContain(changes, c => c.Subject == "Bob's change");
        // GetDetailAsync takes a generation from NextGeneration together with the change number.
        var detail = await queries.GetDetailAsync(change.Number, queries.NextGeneration(), CancellationToken.None);
        // The current revision's commit message carries the Change-Id line made by the push.
        Assert.Matches("Change-Id: I[0-9a-f]{40}", detail.Revisions![detail.CurrentRevision!].Commit!.Message);
        Assert.Equal("Uploaded patch set 1.", Assert.Single(detail.Messages!).Message);
    }

    [Fact]
    public async Task The_next_page_returns_the_rest()
    {
        var queries = server.Connect("alice-pw");

        var first = await queries.QueryAsync(GerritPreset.CreatedByMe, null, 0, CancellationToken.None);
        // The second page starts at the first page's count, 100.
        var rest = await queries.QueryAsync(GerritPreset.CreatedByMe, null, first.Changes.Count, CancellationToken.None);

        Assert.Equal(100, first.Changes.Count);
        Assert.True(first.More);
        Assert.False(rest.More);
        // 100 on the first page plus 1 on the second gives alice's 101 changes, each number once.
        Assert.Equal(101, first.Changes.Concat(rest.Changes).Select(c => c.Number).Distinct().Count());
    }

    [Fact]
    public async Task A_wrong_password_gives_the_authentication_failure()
    {
        var queries = server.Connect("wrong-password");

        var failure = await Assert.ThrowsAsync<GerritException>(() => queries.QueryAsync(GerritPreset.CreatedByMe, null, 0, CancellationToken.None));

        // The wrong password surfaces as a GerritException whose failure kind is Authentication.
        Assert.Equal(GerritFailureKind.Authentication, failure.Failure.Kind);
    }
}
