/*
 * Runs the git query, command and history services against a real repository in a temp folder.
 * Each test gets a fresh instance, so each gets its own data folder and repository. The
 * constructor builds the services from a storage location, settings, an operation log and one
 * process runner shared by the query, command and history services. It then commits a three-line
 * a.txt as "first" on main, and every test starts from that commit.
 */
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

/// <summary>The git layer against real repositories, joined with the constructors ServiceRegistration uses.</summary>
public sealed class GitLayerTests : IDisposable
{
    /// <summary>
    /// Holds the settings and the operation log. It is a separate temp folder from the repository.
    /// </summary>
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _repo = new();
    /// <summary>
    /// Kept as a field so tests can read the entries the runner wrote while running their commands.
    /// </summary>
    private readonly OperationLog _log;
    private readonly GitProcessRunner _runner;
    private readonly GitQueryService _queries;
    private readonly GitCommandService _commands;
    private readonly GitHistoryService _history;

    public GitLayerTests()
    {
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        var settings = new SettingsStore(storage);
        _log = new OperationLog(storage);
        // Every git call of the query and command services goes through this runner, which writes
        // to _log.
        _runner = new GitProcessRunner(new GitEnvironment(settings), new CommandTranscriptRecorder(), _log);
        _queries = new GitQueryService(_runner);
        _commands = new GitCommandService(_runner);
        _history = new GitHistoryService(new LibGitRepositoryFactory(settings), _runner);
        // The baseline commit that later tests count on: blame expects line one to come from it,
        // and the author filter expects it to be the only match.
        _repo.Write("a.txt", "one\ntwo\nthree\n");
        _repo.Commit("first");
    }

    public void Dispose()
    {
        _repo.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Status_lists_modified_and_untracked_files_on_the_branch()
    {
        // One tracked change plus one new file, so the unstaged and untracked counts are each
        // expected to be 1.
        _repo.Write("a.txt", "one\nTWO\nthree\n");
        _repo.Write("new.txt", "x\n");

        var status = await _queries.GetStatusAsync(_repo.Path, false, CancellationToken.None);

        Assert.False(status.IsFaulted, status.Error);
        // The fixture runs init with -b main, so the branch is main.
        Assert.Equal("main", status.CurrentBranch);
        Assert.Equal(1, status.UnstagedCount);
        Assert.Equal(1, status.UntrackedCount);
        Assert.Contains(status.Changes, change => change.Path == "new.txt" && change.Area == ChangeArea.Untracked);
    }

    [Fact]
    public async Task Staged_file_is_committed_and_logged()
    {
        _repo.Write("b.txt", "bee\n");

        var stage = await _commands.StagePathsAsync(_repo.Path, ["b.txt"], CancellationToken.None);
        var commit = await _commands.CommitAsync(_repo.Path, new CommitRequest { Message = "add b" }, CancellationToken.None);

        Assert.True(stage.Succeeded, stage.FailureSummary);
        Assert.True(commit.Succeeded, commit.FailureSummary);
        // Reads the commit back through git itself rather than through the services.
        Assert.Equal("add b", _repo.Git("log", "-1", "--format=%s").Trim());
        Assert.Contains(_log.Entries, entry => entry.Level == OperationLogLevel.Command && entry.Header.StartsWith("git commit"));
    }

    [Fact]
    public async Task One_line_of_a_hunk_is_staged_through_PatchBuilder()
    {
        // Adds a first line "zero" and changes line two. The diff has one hunk, and the test
        // stages only the "zero" addition from it.
        _repo.Write("a.txt", "zero\none\nTWO\nthree\n");
        var file = Assert.Single((await _queries.GetDiffAsync(_repo.Path, new DiffRequest { Scope = DiffScope.WorkingTree, Paths = ["a.txt"] }, CancellationToken.None)).Files);
        var hunk = Assert.Single(file.Hunks);
        // The position of that added line within the hunk's Lines, which is the index PatchBuilder
        // takes as the selection.
        var added = hunk.Lines.IndexOf(hunk.Lines.Single(line => line.Kind == DiffLineKind.Added && line.Text == "zero"));

        var patch = PatchBuilder.BuildPartialPatch(file, hunk, new HashSet<int> { added }, PatchBuilder.ApplyDirection.Forward);
        var result = await _commands.ApplyPatchAsync(_repo.Path, patch!, PatchBuilder.ApplyTarget.Index, PatchBuilder.ApplyDirection.Forward, CancellationToken.None);

        Assert.True(result.Succeeded, result.FailureSummary);
        // git show :a.txt prints the index copy: "zero" is staged, but the TWO edit is not. The
        // next assertion shows the work tree still has both edits.
        Assert.Equal("zero\none\ntwo\nthree\n", _repo.Git("show", ":a.txt"));
        Assert.Equal("zero\none\nTWO\nthree\n", File.ReadAllText(Path.Combine(_repo.Path, "a.txt")));
    }

    [Fact]
    public async Task Log_entry_opens_commit_details_with_file_counts()
    {
        // a.txt goes from three lines to one (2 deletions) and c.txt gets two lines (2 additions),
        // which gives the (2, 2) checked below.
        _repo.Write("a.txt", "one\n");
        _repo.Write("c.txt", "see\nsea\n");
        _repo.Commit("second");

        var log = await _history.GetLogAsync(_repo.Path, "repo", new LogQuery(), CancellationToken.None);
        var details = await _queries.GetCommitDetailsAsync(_repo.Path, log[0].Id, CancellationToken.None);

        Assert.Equal(["second", "first"], log.Select(commit => commit.Summary));
        Assert.NotNull(details);
        Assert.Equal("second", details.Commit.Summary);
        // Sorted first, so the file order in the details does not matter.
        Assert.Equal(["a.txt", "c.txt"], details.Files.Select(file => file.Path).Order());
        Assert.Equal((2, 2), (details.Additions, details.Deletions));
    }

    [Fact]
    public async Task Log_decorates_a_commit_with_its_annotated_tag()
    {
        // The tag sits on HEAD, the only commit, so log[0] must carry it.
        _repo.Git("tag", "-a", "v1", "-m", "release");

        var log = await _history.GetLogAsync(_repo.Path, "repo", new LogQuery(), CancellationToken.None);

        Assert.Contains("v1", log[0].Refs);
    }

    [Fact]
    public async Task File_history_author_filter_ignores_case()
    {
        // The filter is lowercase while the fixture's author is "Test User", so a match shows the
        // comparison ignores case.
        var log = await _history.GetLogAsync(_repo.Path, "repo", new LogQuery { Paths = ["a.txt"], AuthorFilter = "test user" }, CancellationToken.None);

        Assert.Equal(["first"], log.Select(commit => commit.Summary));
    }

    [Fact]
    public async Task Blame_attributes_each_line_to_its_commit()
    {
        _repo.Write("a.txt", "one\ntwo\nthree\nfour\n");
        var second = _repo.Commit("append");

        var blame = await _queries.GetBlameAsync(_repo.Path, "a.txt", null, CancellationToken.None);

        // Four lines: the line appended by "append" is attributed to its id, while line one stays
        // with the first commit and carries the fixture's author name.
        Assert.Equal(4, blame.Lines.Length);
        Assert.Equal("four", blame.Lines[3].Text);
        Assert.Equal(second, blame.Lines[3].CommitId);
        Assert.NotEqual(second, blame.Lines[0].CommitId);
        Assert.Equal("Test User", blame.Lines[0].AuthorName);
    }

    [Fact]
    public async Task A_command_outside_any_repository_fails_as_NotARepository()
    {
        // A plain temp folder with no git init.
        using var plain = new TempFolder();

        var result = await _commands.StagePathsAsync(plain.Path, ["x.txt"], CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(GitFailureKind.NotARepository, result.FailureKind);
        // The failed command is also written to the log as a failure entry.
        Assert.Contains(_log.Entries, entry => entry.IsFailure);
    }
}
