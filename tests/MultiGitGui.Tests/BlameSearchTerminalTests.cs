/*
 * Tests blame, search across repositories and the terminal panel on view models resolved from the
 * container that ServiceRegistration.Build assembles over a temp data folder, without showing a
 * window. The constructor gives alpha two commits, where the second adds a third line, and gives
 * beta one commit; "needle" appears in both files and in the messages of alpha's second commit and
 * beta's commit. Scope wraps the repositories in status rows for SetScope and SetRepositories,
 * with the first as primary, and SearchAsync sets a mode and query and runs the search.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>Blame, search across repositories and the terminal panel as ServiceRegistration joins them, on two repositories.</summary>
public sealed class BlameSearchTerminalTests : IAsyncLifetime
{
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _alpha = new();
    private readonly GitRepoFixture _beta = new();
    private readonly ServiceProvider _services;
    /// <summary>
    /// Commit ids returned when alpha's commits are made, used to check which commit each blamed
    /// line belongs to.
    /// </summary>
    private readonly string _first;
    private readonly string _second;

    public BlameSearchTerminalTests()
    {
        _services = ServiceRegistration.Build(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])));
        _alpha.Write("main.txt", "one\nneedle in alpha\n");
        _first = _alpha.Commit("first");
        _alpha.Write("main.txt", "one\nneedle in alpha\nthree\n");
        _second = _alpha.Commit("second: more needle");
        _beta.Write("main.txt", "needle in beta\n");
        _beta.Commit("needle in beta");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The container is disposed before the repositories and the folder it was built over.
        await _services.DisposeAsync();
        _alpha.Dispose();
        _beta.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Blame_shows_each_line_with_its_commit_and_author_and_opens_the_commit()
    {
        var blame = _services.GetRequiredService<BlameViewModel>();
        CommitInfo? shown = null;
        blame.CommitRequested += (_, commit) => shown = commit;

        await blame.LoadAsync(_alpha.Path, "main.txt", null);
        blame.SelectedRow = blame.Rows[2];
        blame.ShowCommitCommand.Execute(null);

        Assert.Equal([_first, _first, _second], blame.Rows.Select(r => r.Line.CommitId));
        // Each line's author is the one the repository fixture commits as.
        Assert.All(blame.Rows, row => Assert.Equal("Test User", row.Author));
        Assert.Equal(_second, shown!.Id);
    }

    [Fact]
    public async Task Back_after_blaming_another_repository_does_not_blame_the_old_file_there()
    {
        var blame = _services.GetRequiredService<BlameViewModel>();
        // Alpha is blamed at the older revision _first, then beta at its working state, so going
        // back has two entries to choose between.
        await blame.LoadAsync(_alpha.Path, "main.txt", _first);
        await blame.LoadAsync(_beta.Path, "main.txt", null);

        await blame.GoBackCommand.ExecuteAsync(null);

        // No notice and beta's single line mean the back step did not try to blame alpha's file at
        // _first inside beta.
        Assert.Null(blame.Notice);
        Assert.Equal("needle in beta", blame.Rows.Single().Line.Text);
    }

    [Fact]
    public async Task Search_finds_file_content_in_both_repositories_grouped_by_repository()
    {
        var groups = await SearchAsync(SearchMode.Content, "needle");

        Assert.Equal([("needle in alpha", 2), ("needle in beta", 1)],
            groups.OrderBy(g => g.RepositoryName == PathLeaf(_beta.Path)).Select(g => (g.Hits.Single().Title.Trim(), g.Hits.Single().LineNumber ?? 0)));
    }

    /// <summary>Commit search runs inside the batch's hold on each repository (it once waited on itself there).</summary>
    [Fact(Timeout = 60_000)]
    public async Task Search_finds_commits_by_message_in_each_repository()
    {
        // Alpha's first message lacks "needle", so each repository yields exactly one matching
        // commit: _second in alpha and beta's only commit.
        var groups = await SearchAsync(SearchMode.CommitMessage, "needle");

        Assert.Equal([_second, _beta.Git("rev-parse", "HEAD").Trim()],
            groups.OrderBy(g => g.RepositoryName == PathLeaf(_beta.Path)).Select(g => g.Hits.Single().CommitId));
    }

    [Fact]
    public async Task An_empty_search_asks_for_a_query()
    {
        var search = _services.GetRequiredService<SearchViewModel>();
        search.SetScope(Scope(_alpha, _beta));
        // A whitespace-only query counts as empty: no groups are produced, and the notice is set
        // to the localized "query required" text.
        search.Query = "  ";

        await search.SearchCommand.ExecuteAsync(null);

        Assert.Empty(search.Groups);
        Assert.Equal(_services.GetRequiredService<ILocalizationService>().Get("SearchQueryRequired"), search.Notice);
    }

    [Fact]
    public async Task The_terminal_runs_a_command_in_each_selected_repository_and_recalls_it()
    {
        var terminal = _services.GetRequiredService<TerminalPanelViewModel>();
        terminal.SetRepositories(Scope(_alpha, _beta).Repositories);
        terminal.CommandText = "git log --oneline -1";

        await terminal.RunCommand.ExecuteAsync(null);
        // Stepping the history by -1 puts the command just run back into the command box.
        terminal.RecallHistory(-1);

        // git log --oneline prints the abbreviated hash and subject. The test expects alpha's
        // 7-character prefix, which shows the command ran in alpha and not only in beta.
        Assert.Contains($"{_second[..7]} second: more needle", terminal.Output);
        Assert.Contains("needle in beta", terminal.Output);
        Assert.Equal("git log --oneline -1", terminal.CommandText);
    }

    private async Task<IReadOnlyList<SearchGroupViewModel>> SearchAsync(SearchMode mode, string query)
    {
        var search = _services.GetRequiredService<SearchViewModel>();
        search.SetScope(Scope(_alpha, _beta));
        search.SelectedMode = mode;
        search.Query = query;
        await search.SearchCommand.ExecuteAsync(null);
        return search.Groups.ToList();
    }

    private static string PathLeaf(string path) => Path.GetFileName(path);

    private RepositoryScope Scope(params GitRepoFixture[] repositories)
    {
        var localization = _services.GetRequiredService<ILocalizationService>();
        // Each row is built from a bare entry with only the path set, under the project name
        // "project".
        var rows = repositories.Select(r => new RepositoryStatusViewModel(new RepositoryEntry { Path = r.Path }, "project", localization)).ToList();
        return new RepositoryScope { Repositories = rows, PrimaryRepository = rows[0] };
    }
}
