/*
 * Runs interactive rebases of the feature branch onto main through RebaseWorkbenchViewModel, with
 * the real services and git. OpenAsync builds the workbench and loads the four feature commits as
 * plan rows. Set picks a row's action by its subject, StartCommand runs the plan, and Phase
 * reports Completed or ConflictStop. Conflicts come from dropping feat 1: feat 2 then changes
 * a.txt from "one" while the base holds "base". Stopped sessions are then continued, skipped or
 * aborted.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The rebase workbench's jobs through RebaseWorkbenchViewModel and RebaseSessionService as
/// ServiceRegistration.Build joins them, on a feature branch of four commits over main
/// (feat 1 and feat 2 both change a.txt, feat 3 and feat 4 add files).
/// </summary>
public sealed class RebaseWorkbenchTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _repo = new();
    private readonly ServiceProvider _services;

    public RebaseWorkbenchTests()
    {
        _repo.Write("a.txt", "base\n");
        _repo.Commit("base");
        _repo.Git("checkout", "-q", "-b", "feature");
        _repo.Write("a.txt", "one\n");
        _repo.Commit("feat 1");
        _repo.Write("a.txt", "two\n");
        _repo.Commit("feat 2");
        _repo.Write("f3.txt", "three\n");
        _repo.Commit("feat 3");
        _repo.Write("f4.txt", "four\n");
        _repo.Commit("feat 4");
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        // The scripted dialogs replace the dialog service, so any dialog the workbench asks for
        // goes to ScriptedDialogs.
        _services = ServiceRegistration.Build(storage, services => services.AddSingleton<IDialogService>(new ScriptedDialogs()));
    }

    public void Dispose()
    {
        // Dispose is synchronous here, so it blocks on the container's async disposal.
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _repo.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Plan_replays_to_the_expected_commits()
    {
        var workbench = await OpenAsync();
        // Fixup folds feat 4 into feat 3 without its message, and reword renames feat 2; newest
        // first, that gives feat 3, feat two, feat 1, base.
        Set(workbench, "feat 4", RebaseTodoAction.Fixup);
        Set(workbench, "feat 2", RebaseTodoAction.Reword).NewMessage = "feat two";
        await workbench.StartCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.Completed, workbench.Phase);
        Assert.Equal("feat 3\nfeat two\nfeat 1\nbase", _repo.Git("log", "--format=%s").Trim());
        // f4.txt still exists with its content, so feat 4's change was kept inside feat 3.
        Assert.Equal("four\n", File.ReadAllText(Path.Combine(_repo.Path, "f4.txt")));
    }

    [Fact]
    public async Task Squash_joins_the_group_head_message_with_the_squashed_rows_message_and_takes_the_chosen_date()
    {
        // Sets the tip commit, feat 4, to a fixed author date that the squash date check looks
        // for.
        _repo.Git("commit", "--amend", "--no-edit", "--date=2020-01-02T03:04:05+00:00");
        var workbench = await OpenAsync();
        // Squash joins feat 4 into feat 3; its NewMessage "four" follows the head's "feat 3" after
        // a blank line.
        Set(workbench, "feat 4", RebaseTodoAction.Squash).NewMessage = "four";
        // With Latest, the result takes feat 4's author date, the 2020 one set above, even though
        // feat 3's date is newer.
        workbench.SelectedSquashDate = workbench.SquashDateChoices.Single(c => c.Value == SquashDatePolicy.Latest);
        await workbench.StartCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.Completed, workbench.Phase);
        Assert.Equal("feat 3\n\nfour", _repo.Git("log", "-1", "--format=%B").Trim());
        Assert.Equal("2020-01-02T03:04:05+00:00", _repo.Git("log", "-1", "--format=%aI").Trim());
    }

    [Fact]
    public async Task A_conflict_stops_the_session_and_continue_finishes_it()
    {
        var workbench = await OpenAsync();
        Set(workbench, "feat 1", RebaseTodoAction.Drop);
        Set(workbench, "feat 2", RebaseTodoAction.Reword).NewMessage = "feat two";
        await workbench.StartCommand.ExecuteAsync(null);
        // Dropping feat 1 makes feat 2 conflict on a.txt, which still holds "base" instead of feat
        // 1's "one".
        Assert.Equal(RebaseWorkbenchPhase.ConflictStop, workbench.Phase);
        // The next start finds the stopped session again (the interrupt banner opens it).
        Assert.True(await _services.GetRequiredService<RebaseWorkbenchHost>().HasRestorableSessionAsync(_repo.Path));

        // Writing feat 2's content and staging it resolves the conflict; after continue the reword
        // still applies, giving feat two under feat 3 and feat 4.
        _repo.Write("a.txt", "two\n");
        _repo.Git("add", "a.txt");
        await workbench.ContinueCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.Completed, workbench.Phase);
        Assert.Equal("feat 4\nfeat 3\nfeat two\nbase", _repo.Git("log", "--format=%s").Trim());
    }

    [Fact]
    public async Task Skip_passes_a_conflicted_squash_row()
    {
        var workbench = await OpenAsync();
        Set(workbench, "feat 1", RebaseTodoAction.Drop);
        Set(workbench, "feat 2", RebaseTodoAction.Squash);
        await workbench.StartCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.ConflictStop, workbench.Phase);

        // Skipping drops the conflicted squash row, feat 2, so neither feat 1 nor feat 2 remains.
        await workbench.SkipCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.Completed, workbench.Phase);
        Assert.Equal("feat 4\nfeat 3\nbase", _repo.Git("log", "--format=%s").Trim());
    }

    [Fact]
    public async Task Abort_restores_the_original_head()
    {
        // The tip is recorded before the rebase for comparison after the abort.
        var head = _repo.Git("rev-parse", "HEAD").Trim();
        var workbench = await OpenAsync();
        Set(workbench, "feat 1", RebaseTodoAction.Drop);
        await workbench.StartCommand.ExecuteAsync(null);
        Assert.Equal(RebaseWorkbenchPhase.ConflictStop, workbench.Phase);

        await workbench.AbortCommand.ExecuteAsync(null);
        // Abort brings back the original tip, the feature branch and the working tree, where a.txt
        // again holds feat 2's "two".
        Assert.Equal(head, _repo.Git("rev-parse", "HEAD").Trim());
        Assert.Equal("feature", _repo.Git("branch", "--show-current").Trim());
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(_repo.Path, "a.txt")));
    }

    private async Task<RebaseWorkbenchViewModel> OpenAsync()
    {
        // Uses the static Loc.Instance for localization rather than the container's service.
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = _repo.Path }, "project", Loc.Instance);
        // main is the base given to Interactive, and TargetBranch is set to feature, the branch
        // whose commits are replanned.
        var request = RebaseWorkbenchOpenRequest.Interactive("main") with { TargetBranch = "feature" };
        var workbench = new RebaseWorkbenchViewModel(row, request, _services.GetRequiredService<IRebaseSessionService>(),
            _services.GetRequiredService<IGitHistoryService>(), _services.GetRequiredService<IGitQueryService>(),
            _services.GetRequiredService<IRepositoryOperationScheduler>(), _services.GetRequiredService<IGitEnvironment>(),
            _services.GetRequiredService<IGitProcessRunner>(), Loc.Instance);
        // After loading, the plan must be startable and list one row per feature commit, four in
        // all.
        await workbench.InitializeAsync();
        Assert.True(workbench.CanStart);
        Assert.Equal(4, workbench.Rows.Count);
        return workbench;
    }

    private static RebasePlanRowViewModel Set(RebaseWorkbenchViewModel workbench, string subject, RebaseTodoAction action)
    {
        // Rows are matched by commit subject, so subjects must stay unique in the fixture.
        var row = workbench.Rows.Single(r => r.Commit.Summary == subject);
        row.SelectedAction = workbench.ActionChoices.Single(c => c.Action == action);
        return row;
    }
}
