using GerritStub;
using Microsoft.AspNetCore.Builder;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Query;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

/// <summary>
/// The Gerrit helper's queries through GerritQueryService and GerritRestGateway, joined by GerritGatewayFactory as
/// ServiceRegistration joins them, against the Gerrit stand-in on 127.0.0.1 with changes pushed for review from a clone.
/// </summary>
public sealed class GerritQueryTests(GerritQueryTests.Server server) : IClassFixture<GerritQueryTests.Server>
{
    private const string HookedSubject = "Fix the frobnicator";

    /// <summary>The stand-in with accounts alice and bob and project demo; alice pushed 101 changes, bob one.</summary>
    public sealed class Server : IAsyncLifetime
    {
        private readonly TempFolder _stubData = new();
        private readonly List<TempFolder> _appData = [];
        private readonly GitRepoFixture _clone = new();
        private WebApplication? _app;

        public string BaseUrl { get; private set; } = "";

        public async Task InitializeAsync()
        {
            var options = new StubOptions { DataDir = _stubData.Path };
            options.Accounts.AddRange(["alice:alice-pw", "bob:bob-pw"]);
            options.Projects.Add("demo");
            _app = await StubServer.StartAsync(options);
            BaseUrl = StubServer.BaseUrl(_app);
            string Remote(string user) => BaseUrl.Replace("http://", $"http://{user}:{user}-pw@") + "a/demo";

            _clone.Git("remote", "add", "origin", Remote("alice"));
            _clone.Git("fetch", "-q", "origin");
            _clone.Git("reset", "-q", "--hard", "origin/main");
            var settings = new SettingsStore(Storage());
            var hook = await new GerritHookService(new LibGitRepositoryFactory(settings)).InstallAsync(_clone.Path, null, Remote("alice"), CancellationToken.None);
            Assert.True(hook.Succeeded, hook.Message);

            var head = _clone.Git("rev-parse", "HEAD").Trim();
            for (var i = 1; i <= 100; i++)
            {
                head = _clone.Git("commit-tree", "HEAD^{tree}", "-p", head, "-m", $"Change {i}\n\nChange-Id: I{i:x40}").Trim();
            }

            _clone.Git("reset", "-q", head);
            _clone.Write("a.txt", "frobnicator\n");
            _clone.Commit(HookedSubject);
            _clone.Git("push", "-q", "origin", "HEAD:refs/for/main");

            _clone.Git("checkout", "-q", "-b", "side", "origin/main");
            _clone.Write("b.txt", "bob\n");
            _clone.Commit("Bob's change");
            _clone.Git("push", "-q", Remote("bob"), "HEAD:refs/for/main");
        }

        /// <summary>The query service of a program whose settings point at the stand-in as alice, with this password stored.</summary>
        public GerritQueryService Connect(string password)
        {
            var storage = Storage();
            var settings = new SettingsStore(storage);
            settings.Update(s =>
            {
                s.Gerrit.BaseUrl = BaseUrl;
                s.Gerrit.Username = "alice";
            });
            var credentials = new MachineBoundGerritCredentialStore(storage, new MachineFingerprintProvider());
            Assert.True(credentials.TrySave(password, out var error), error);
            return new GerritQueryService(new GerritGatewayFactory(settings, credentials));
        }

        private StorageLocationService Storage()
        {
            var folder = new TempFolder();
            _appData.Add(folder);
            return StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", folder.Path]));
        }

        public async Task DisposeAsync()
        {
            await _app!.StopAsync();
            _clone.Dispose();
            _stubData.Dispose();
            _appData.ForEach(f => f.Dispose());
        }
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
        var detail = await queries.GetDetailAsync(change.Number, queries.NextGeneration(), CancellationToken.None);
        Assert.Matches("Change-Id: I[0-9a-f]{40}", detail.Revisions![detail.CurrentRevision!].Commit!.Message);
        Assert.Equal("Uploaded patch set 1.", Assert.Single(detail.Messages!).Message);
    }

    [Fact]
    public async Task The_next_page_returns_the_rest()
    {
        var queries = server.Connect("alice-pw");

        var first = await queries.QueryAsync(GerritPreset.CreatedByMe, null, 0, CancellationToken.None);
        var rest = await queries.QueryAsync(GerritPreset.CreatedByMe, null, first.Changes.Count, CancellationToken.None);

        Assert.Equal(100, first.Changes.Count);
        Assert.True(first.More);
        Assert.False(rest.More);
        Assert.Equal(101, first.Changes.Concat(rest.Changes).Select(c => c.Number).Distinct().Count());
    }

    [Fact]
    public async Task A_wrong_password_gives_the_authentication_failure()
    {
        var queries = server.Connect("wrong-password");

        var failure = await Assert.ThrowsAsync<GerritException>(() => queries.QueryAsync(GerritPreset.CreatedByMe, null, 0, CancellationToken.None));

        Assert.Equal(GerritFailureKind.Authentication, failure.Failure.Kind);
    }
}
