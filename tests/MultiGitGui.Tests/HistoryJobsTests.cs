/*
 * Drives the history tab's view models, the dialog view models and the operations controller
 * through the service container, with IDialogService replaced by ScriptedDialogs. Tests queue a
 * dialog answer with Next or PromptAnswer before running the command that opens the dialog. The
 * constructor builds main as Initial commit, Add lib and Main work, with a feature branch of three
 * commits forked at Add lib, and leaves main checked out. It wraps the repository in one
 * RepositoryStatusViewModel row and sets that row as the history scope. Tests load the log, pick
 * rows by their summary, run commands, and then check the repository's state with git directly.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The history tab's jobs through HistoryViewModel and the dialogs' view models, as
/// ServiceRegistration.Build joins them on a temp data folder, against a repository whose main
/// branch has a feature branch of three commits beside it.
/// </summary>
public sealed class HistoryJobsTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _repo = new();
    /// <summary>
    /// Answers every dialog the commands open. A test must queue a handler for each dialog it
    /// expects, before it runs the command.
    /// </summary>
    private readonly ScriptedDialogs _dialogs = new();
    private readonly ServiceProvider _services;
    private readonly HistoryViewModel _history;
    /// <summary>
    /// The single row for the repository under test. Checkout tests build their own scopes around
    /// it.
    /// </summary>
    private readonly RepositoryStatusViewModel _row;

    public HistoryJobsTests()
    {
        _repo.Write("readme.txt", "hello\n");
        _repo.Commit("Initial commit");
        _repo.Write("lib.txt", "one\n");
        _repo.Commit("Add lib");
        // The feature branch forks at "Add lib". Its third commit edits lib.txt, the file the
        // path-filter and conflict tests depend on.
        _repo.Git("checkout", "-q", "-b", "feature");
        _repo.Write("feature1.txt", "f1\n");
        _repo.Commit("Feature part 1");
        _repo.Write("feature2.txt", "f2\n");
        _repo.Commit("Feature part 2");
        _repo.Write("lib.txt", "one\ntwo\n");
        _repo.Commit("Feature part 3 touches lib");
        // Back on main, which then gets its own commit, so the two branches have diverged: six
        // commits in all, three of them on main.
        _repo.Git("checkout", "-q", "main");
        _repo.Write("main.txt", "main\n");
        _repo.Commit("Main work");

        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        // The callback registers the scripted dialogs as IDialogService alongside the program's
        // own registrations.
        _services = ServiceRegistration.Build(storage, services => services.AddSingleton<IDialogService>(_dialogs));
        _history = _services.GetRequiredService<HistoryViewModel>();
        _row = new RepositoryStatusViewModel(new RepositoryEntry { Path = _repo.Path }, "project", Loc.Instance);
        _history.SetScope(new RepositoryScope { Repositories = [_row] });
    }

    public void Dispose()
    {
        // Disposes the container before deleting the folders its services use.
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _repo.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Log_draws_the_graph_and_filters_by_message_path_and_file()
    {
        // AllRefs brings in the feature branch: 3 main commits plus 3 feature commits make 6.
        await LoadAsync(allRefs: true);
        Assert.Equal(6, _history.Commits.Count);
        // The feature branch runs in a second lane and joins main's lane at its fork.
        Assert.Equal(1, Row("Feature part 1").Graph!.NodeLane);
        Assert.Contains(Row("Feature part 1").Graph!.Segments, s => s.Kind == GraphSegmentKind.ToNode && s.ToLane == 0);

        _history.TextFilter = "part 2";
        await _history.ApplyFilterCommand.ExecuteAsync(null);
        Assert.Equal(["Feature part 2"], Summaries());

        _history.TextFilter = string.Empty;
        // With AllRefs still set, only "Add lib" and "Feature part 3 touches lib" touch lib.txt,
        // listed newest first.
        _history.PathFilter = "lib.txt";
        await _history.ApplyFilterCommand.ExecuteAsync(null);
        Assert.Equal(["Feature part 3 touches lib", "Add lib"], Summaries());

        await _history.ClearFilterCommand.ExecuteAsync(null);
        // Switches to file history. Only "Feature part 1" touches feature1.txt.
        await _history.ShowPathHistoryAsync("feature1.txt");
        Assert.True(_history.IsFileHistory);
        Assert.Equal(["Feature part 1"], Summaries());
    }

    [Fact]
    public async Task Merged_timeline_joins_two_repositories_newest_first_without_a_graph()
    {
        using var second = new GitRepoFixture();
        second.Write("b.txt", "b\n");
        second.Commit("Beta start");
        var secondRow = new RepositoryStatusViewModel(new RepositoryEntry { Path = second.Path }, "project", Loc.Instance);
        _history.SetScope(new RepositoryScope { Repositories = [_row, secondRow] });

        await _history.EnsureLoadedAsync();

        Assert.True(_history.IsMergedTimelineActive);
        // Main's three commits plus "Beta start". The feature commits do not appear, so this load
        // covers only each repository's current branch.
        Assert.Equal(4, _history.Commits.Count);
        Assert.Contains(_history.Commits, c => c.Summary == "Beta start" && c.RepositoryPath == second.Path);
        Assert.All(_history.Commits, c => Assert.Null(c.Graph));
        // The merged list must already be in descending commit-time order.
        Assert.Equal(_history.Commits.OrderByDescending(c => c.When).Select(c => c.Commit.Id), _history.Commits.Select(c => c.Commit.Id));
    }

    [Fact]
    public async Task Commit_details_show_files_stats_and_the_diff_also_of_the_root_commit()
    {
        await LoadAsync();
        // The root commit has no parent, yet its files and diff must still load.
        _history.SelectedCommit = Row("Initial commit");
        await _history.ReloadSelectedDetailsAsync();

        var file = Assert.Single(_history.DetailFiles);
        Assert.Equal(("readme.txt", 1, 0), (file.Path, file.Additions, file.Deletions));
        // The diff arrives after the details, so the test polls for it.
        await Eventually(() => _history.Diff.Document is not null);
        Assert.Equal("readme.txt", Assert.Single(_history.Diff.Document!.Files).Path);
    }

    [Fact]
    public async Task Edit_message_rewords_an_older_commit_and_compare_with_shows_the_range()
    {
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Feature part 3 touches lib");
        // The selection's own diff loads first, so it cannot land over the compare's.
        await _history.ReloadSelectedDetailsAsync();
        await Eventually(() => _history.Diff.Document is not null);
        // The pick dialog chooses "Add lib" as the other end of the compare.
        _dialogs.Next<PickCommitDialogViewModel>(pick =>
        {
            pick.SelectedCommit = pick.Commits.Single(c => c.Summary == "Add lib");
            pick.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _history.CompareWithCommitCommand.ExecuteAsync(null);
        // From "Add lib" to the feature tip: the two new feature files plus the lib.txt edit.
        Assert.Equal(["feature1.txt", "feature2.txt", "lib.txt"], _history.Diff.Document!.Files.Select(f => f.Path));

        _history.SelectedCommit = Row("Add lib");
        // Rewording "Add lib" rewrites main from that commit up. The check reads only main's
        // subjects.
        _dialogs.Next<EditCommitMessageDialogViewModel>(edit =>
        {
            edit.Message = "Add the lib module";
            edit.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _history.EditCommitMessageCommand.ExecuteAsync(null);
        Assert.Equal(["Main work", "Add the lib module", "Initial commit"], Log("main"));
    }

    [Fact]
    public async Task Commit_details_dialog_shows_the_files_and_rewords_head()
    {
        await LoadAsync();
        // A details dialog for main's tip. OnShownAsync loads its files before the dialog is used.
        var dialog = _services.GetRequiredService<DialogViewModelFactory>().CommitDetails(_row, Row("Main work").Commit);
        await dialog.OnShownAsync(CancellationToken.None);
        Assert.Equal(("main.txt", 1), (Assert.Single(dialog.Files).Path, dialog.Files[0].Additions));

        await dialog.EditMessageCommand.ExecuteAsync(null);
        dialog.EditableMessage = "Main work, amended";
        // Saving the edited message rewrites HEAD's message, as the log check shows.
        await dialog.SaveMessageCommand.ExecuteAsync(null);
        Assert.Equal(["Main work, amended", "Add lib", "Initial commit"], Log("main"));
    }

    [Fact]
    public async Task Checkout_a_commit_create_a_branch_and_a_tag_there_and_check_out_main_again()
    {
        await LoadAsync();
        // Captured before the checkout so later refs can be compared with it.
        var addLib = Row("Add lib").Commit.Id;
        _history.SelectedCommit = Row("Add lib");

        await _history.CheckoutCommitCommand.ExecuteAsync(null);
        Assert.Equal(addLib, _repo.Git("rev-parse", "HEAD").Trim());
        // With a detached HEAD, --abbrev-ref prints "HEAD" instead of a branch name.
        Assert.Equal("HEAD", _repo.Git("rev-parse", "--abbrev-ref", "HEAD").Trim());

        // PromptAnswer answers the name prompt of the next command that asks for one: "topic" for
        // the branch, then "v1" for the tag.
        _dialogs.PromptAnswer = "topic";
        await _history.CreateBranchHereCommand.ExecuteAsync(null);
        _dialogs.PromptAnswer = "v1";
        await _history.CreateTagHereCommand.ExecuteAsync(null);
        Assert.Equal(addLib, _repo.Git("rev-parse", "topic").Trim());
        // ^{commit} peels the tag down to the commit it names.
        Assert.Equal(addLib, _repo.Git("rev-parse", "v1^{commit}").Trim());

        // The toolbar's checkout dialog takes the branch back.
        var controller = _services.GetRequiredService<RepositoryOperationsController>();
        // The controller reads its scope through this function. The second argument is a name
        // function, here the identity.
        controller.Attach(() => new RepositoryScope { Repositories = [_row] }, name => name);
        _dialogs.Next<CheckoutDialogViewModel>(async checkout =>
        {
            checkout.Branch = "main";
            await checkout.CheckoutCommand.ExecuteAsync(null);
        });
        await controller.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal("main", _repo.Git("rev-parse", "--abbrev-ref", "HEAD").Trim());
    }

    [Fact]
    public async Task Checkout_runs_on_a_repository_listed_in_two_selected_projects()
    {
        // Same path as _row, listed under another project. The test expects the checkout to switch
        // the repository.
        var twice = new RepositoryStatusViewModel(new RepositoryEntry { Path = _repo.Path }, "other", Loc.Instance);
        var controller = _services.GetRequiredService<RepositoryOperationsController>();
        controller.Attach(() => new RepositoryScope { Repositories = [_row, twice] }, name => name);
        _dialogs.Next<CheckoutDialogViewModel>(async checkout =>
        {
            checkout.Branch = "feature";
            await checkout.CheckoutCommand.ExecuteAsync(null);
        });
        await controller.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal("feature", _repo.Git("rev-parse", "--abbrev-ref", "HEAD").Trim());
    }

    [Fact]
    public async Task Checkout_leaves_a_repository_the_user_skipped_in_the_preview()
    {
        using var second = new GitRepoFixture();
        second.Write("b.txt", "b\n");
        second.Commit("Beta start");
        second.Git("branch", "feature");
        var secondRow = new RepositoryStatusViewModel(new RepositoryEntry { Path = second.Path }, "project", Loc.Instance);
        var controller = _services.GetRequiredService<RepositoryOperationsController>();
        controller.Attach(() => new RepositoryScope { Repositories = [_row, secondRow] }, name => name);
        // InspectCommand fills the preview. Entry 1 is then skipped, and only the first repository
        // is expected to move to feature.
        _dialogs.Next<CheckoutDialogViewModel>(async checkout =>
        {
            checkout.Branch = "feature";
            await checkout.InspectCommand.ExecuteAsync(null);
            checkout.Preview[1].Skip = true;
            await checkout.CheckoutCommand.ExecuteAsync(null);
        });
        await controller.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal("feature", _repo.Git("rev-parse", "--abbrev-ref", "HEAD").Trim());
        Assert.Equal("main", second.Git("rev-parse", "--abbrev-ref", "HEAD").Trim());
    }

    [Fact]
    public async Task Cherry_pick_a_feature_commit_to_main_revert_it_and_reset_to_a_commit()
    {
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Feature part 1");
        // The cherry-pick lands on main, the checked-out branch, as its new tip.
        await _history.CherryPickCommitCommand.ExecuteAsync(null);
        Assert.Equal(["Feature part 1", "Main work"], Log("main").Take(2));

        // Reloaded without AllRefs: after the cherry-pick, an all-refs log holds two commits named
        // "Feature part 1", and Row's Single would throw.
        await LoadAsync();
        _history.SelectedCommit = Row("Feature part 1");
        await _history.RevertCommitCommand.ExecuteAsync(null);
        // The revert undoes the picked commit, so feature1.txt leaves the work tree.
        Assert.Equal("Revert \"Feature part 1\"", Log("main")[0]);
        Assert.False(File.Exists(Path.Combine(_repo.Path, "feature1.txt")));

        await LoadAsync();
        _history.SelectedCommit = Row("Add lib");
        _dialogs.Next<ResetDialogViewModel>(reset =>
        {
            // A hard reset moves main back to "Add lib" and removes main.txt from the work tree.
            reset.Hard = true;
            reset.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _history.ResetToCommitCommand.ExecuteAsync(null);
        Assert.Equal(["Add lib", "Initial commit"], Log("main"));
        Assert.False(File.Exists(Path.Combine(_repo.Path, "main.txt")));
    }

    [Fact]
    public async Task Merge_a_branch_after_its_preview()
    {
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Feature part 3 touches lib");
        _dialogs.Next<MergeDialogViewModel>(async merge =>
        {
            // Main has no merge in progress, so the preview has one actionable entry.
            Assert.True(Assert.Single(merge.Preview).IsActionable);
            merge.NoFastForward = true;
            await merge.MergeCommand.ExecuteAsync(null);
        });
        await _history.MergeCommitCommand.ExecuteAsync(null);

        // %P lists the parents. A no-fast-forward merge gives two, the second being the merged
        // feature tip.
        var parents = _repo.Git("log", "-1", "--format=%P", "main").Split(' ', StringSplitOptions.TrimEntries);
        Assert.Equal(2, parents.Length);
        Assert.Equal(Row("Feature part 3 touches lib").Commit.Id, parents[1]);
    }

    [Fact]
    public async Task Merge_keeps_a_dirty_repository_the_user_included()
    {
        // Makes main dirty in a file the feature branch does not touch.
        _repo.Write("main.txt", "main, edited\n");
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Feature part 3 touches lib");
        _dialogs.Next<MergeDialogViewModel>(async merge =>
        {
            // Including the dirty repository: the merge is still expected to go ahead.
            Assert.Single(merge.Preview).Skip = false;
            await merge.MergeCommand.ExecuteAsync(null);
        });
        await _history.MergeCommitCommand.ExecuteAsync(null);

        Assert.Equal(Row("Feature part 3 touches lib").Commit.Id, _repo.Git("log", "-1", "--format=%P", "main").Split(' ', StringSplitOptions.TrimEntries)[^1]);
    }

    [Fact]
    public async Task Rebase_the_branch_onto_main()
    {
        // Feature is checked out, so the rebase replays its three commits onto "Main work", giving
        // a linear six-commit history.
        _repo.Git("checkout", "-q", "feature");
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Main work");
        _dialogs.Next<RebaseDialogViewModel>(rebase => { rebase.RebaseCommand.Execute(null); return Task.CompletedTask; });
        await _history.RebaseOntoCommitCommand.ExecuteAsync(null);

        Assert.Equal(["Feature part 3 touches lib", "Feature part 2", "Feature part 1", "Main work", "Add lib", "Initial commit"], Log("feature"));
    }

    [Fact]
    public async Task A_conflict_stops_the_rebase_and_the_changes_tab_lists_it()
    {
        // Main now changes lib.txt's second line differently from feature's third commit, so
        // replaying that commit conflicts.
        _repo.Write("lib.txt", "one\nmain's two\n");
        _repo.Commit("Main touches lib");
        _repo.Git("checkout", "-q", "feature");
        await LoadAsync(allRefs: true);
        _history.SelectedCommit = Row("Main touches lib");
        _dialogs.Next<RebaseDialogViewModel>(rebase => { rebase.RebaseCommand.Execute(null); return Task.CompletedTask; });
        await _history.RebaseOntoCommitCommand.ExecuteAsync(null);

        // git keeps a rebase-merge folder in .git while the rebase is stopped.
        Assert.True(Directory.Exists(Path.Combine(_repo.Path, ".git", "rebase-merge")));
        // The refresh that follows every operation; the window applies its snapshot to the row.
        await _services.GetRequiredService<RefreshCoordinator>().RefreshNodesAsync([_row]);
        _row.Apply(_services.GetRequiredService<IRepositoryStateService>().TryGet(_repo.Path)!);
        Assert.True(_row.Snapshot!.Interrupt.HasFlag(RepositoryInterruptState.Rebase));
        var changes = _services.GetRequiredService<ChangesViewModel>();
        changes.SetScope(new RepositoryScope { Repositories = [_row] });
        Assert.Equal("lib.txt", Assert.Single(Assert.Single(changes.Groups).Conflicts).Path);
    }

    [Fact]
    public async Task Autosquash_from_here_folds_a_fixup_commit_into_its_target()
    {
        _repo.Git("checkout", "-q", "feature");
        _repo.Write("feature1.txt", "f1 fixed\n");
        // The fixup! subject names "Feature part 1" as the commit to fold into.
        _repo.Commit("fixup! Feature part 1");
        // HEAD is feature, so the log without AllRefs shows the feature commits, each summary
        // once.
        await LoadAsync();
        _history.SelectedCommit = Row("Feature part 1");
        await _history.AutosquashFromHereCommand.ExecuteAsync(null);

        Assert.Equal(["Feature part 3 touches lib", "Feature part 2", "Feature part 1", "Add lib"], Log("feature").Take(4));
        // After the fold, feature~2 is "Feature part 1", and it now holds the fixup's content.
        Assert.Equal("f1 fixed\n", _repo.Git("show", "feature~2:feature1.txt"));
    }

    [Fact]
    public async Task Interactive_rebase_reorders_squashes_drops_fixes_up_and_rewords()
    {
        _repo.Git("checkout", "-q", "feature");
        _repo.Write("feature4.txt", "f4\n");
        _repo.Commit("Feature part 4");
        // main~1 is "Add lib", so the to-do list is feature's four commits.
        var dialog = _services.GetRequiredService<DialogViewModelFactory>().InteractiveRebase(_repo.Path, "repo", Loc.Instance, "main~1");
        _dialogs.Next<InteractiveRebaseDialogViewModel>(async rebase =>
        {
            await rebase.LoadCommitsCommand.ExecuteAsync(null);
            // Oldest first: parts 1, 2, 3, 4. Part 3 moves up before part 2 and is dropped, part 2
            // is squashed into part 1 with a new message, and part 4 is reworded.
            rebase.SelectedItem = rebase.Items[2];
            // Items start as parts 1, 2, 3, 4. Moving index 2 up gives 1, 3, 2, 4, so Items[1] is
            // part 3, Items[2] part 2 and Items[3] part 4.
            rebase.MoveUpCommand.Execute(null);
            Action(rebase.Items[1], RebaseTodoAction.Drop);
            Action(rebase.Items[2], RebaseTodoAction.Squash).NewMessage = "Feature parts 1 and 2";
            Action(rebase.Items[3], RebaseTodoAction.Reword).NewMessage = "Feature part four";
            rebase.AcceptCommand.Execute(null);
        });
        // The scripted handler accepts, and the dialog's result is the rebase request that the
        // service then runs.
        var request = (await _dialogs.ShowAsync<RebaseRequest>(dialog))!;
        await _services.GetRequiredService<RepositoryOperationsService>().RebaseAsync([_row.ToTarget()], request, null, CancellationToken.None);

        Assert.Equal(["Feature part four", "Feature parts 1 and 2", "Add lib", "Initial commit"], Log("feature"));
        // Part 3, the commit that changed lib.txt, was dropped, so the file is back to one line.
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(_repo.Path, "lib.txt")));

        // A fixup keeps the first message and folds in the content.
        dialog = _services.GetRequiredService<DialogViewModelFactory>().InteractiveRebase(_repo.Path, "repo", Loc.Instance, "main~1");
        _dialogs.Next<InteractiveRebaseDialogViewModel>(async rebase =>
        {
            await rebase.LoadCommitsCommand.ExecuteAsync(null);
            // The list is now "Feature parts 1 and 2" and "Feature part four". Fixing up the
            // second keeps the first message but not its own.
            Action(rebase.Items[1], RebaseTodoAction.Fixup);
            rebase.AcceptCommand.Execute(null);
        });
        request = (await _dialogs.ShowAsync<RebaseRequest>(dialog))!;
        await _services.GetRequiredService<RepositoryOperationsService>().RebaseAsync([_row.ToTarget()], request, null, CancellationToken.None);
        Assert.Equal(["Feature parts 1 and 2", "Add lib", "Initial commit"], Log("feature"));
        // The folded commit's file stays in the tree.
        Assert.True(File.Exists(Path.Combine(_repo.Path, "feature4.txt")));
    }

    [Fact]
    public async Task Interactive_rebase_lists_every_commit_of_a_long_branch()
    {
        _repo.Git("checkout", "-q", "feature");
        // A shell alias makes 500 empty commits on feature.
        _repo.Git("-c", "alias.many=!for i in $(seq 500); do git commit -q --allow-empty -m more$i; done", "many");
        var rebase = _services.GetRequiredService<DialogViewModelFactory>().InteractiveRebase(_repo.Path, "repo", Loc.Instance, "main~1");
        await rebase.LoadCommitsCommand.ExecuteAsync(null);
        // The 500 empty commits plus feature's three commits above "Add lib" make 503.
        Assert.Equal(503, rebase.Items.Count);
    }

    [Fact]
    public void The_history_dialogs_show_in_the_dialog_host_with_their_templates() => HeadlessUi.Run(() =>
    {
        // Each dialog view model is put into a DialogHost in a headless window. RunJobs and
        // UpdateLayout build its template, and a Grid with the dialogPanel class shows the
        // template was found.
        var target = new[] { _row.ToTarget() };
        var queries = _services.GetRequiredService<IGitQueryService>();
        var scheduler = _services.GetRequiredService<IRepositoryOperationScheduler>();
        object[] dialogs =
        [
            new MergeDialogViewModel(_services.GetRequiredService<RepositoryOperationsService>(), queries, scheduler, target, "feature", Loc.Instance, _dialogs),
            new RebaseDialogViewModel(queries, scheduler, _services.GetRequiredService<IRepositoryStateService>(), target, "main", Loc.Instance, _dialogs),
            _services.GetRequiredService<DialogViewModelFactory>().InteractiveRebase(_repo.Path, "repo", Loc.Instance, "main"),
            new EditCommitMessageDialogViewModel(Loc.Instance, "abc1234", "Message", "Message"),
            new PickCommitDialogViewModel([], Loc.Instance, "HistoryCompareWith"),
        ];
        var host = new DialogHost();
        var window = new Window { Content = host, Width = 1200, Height = 900 };
        window.Show();
        foreach (var dialog in dialogs)
        {
            host.DialogContent = dialog;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Assert.Contains(host.GetVisualDescendants().OfType<Grid>(), g => g.Classes.Contains("dialogPanel"));
        }

        window.Close();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Returns the row so a test can set NewMessage in the same expression.
    /// </summary>
    private static InteractiveRebaseTodoRowViewModel Action(InteractiveRebaseTodoRowViewModel row, RebaseTodoAction action)
    {
        row.SelectedAction = row.ActionChoices.Single(c => c.Action == action);
        return row;
    }

    private async Task LoadAsync(bool allRefs = false)
    {
        // Sets AllRefs before the reload so the load uses it.
        _history.AllRefs = allRefs;
        await _history.ReloadAsync();
    }

    /// <summary>
    /// Single fails the test when a summary is missing or appears twice.
    /// </summary>
    private CommitRowViewModel Row(string summary) => _history.Commits.Single(c => c.Summary == summary);

    private string[] Summaries() => _history.Commits.Select(c => c.Summary).ToArray();

    /// <summary>
    /// The subjects of the revision's history, newest first.
    /// </summary>
    private string[] Log(string revision) =>
        _repo.Git("log", "--format=%s", revision).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms intervals, about five seconds. The final assertion fails
        // the test if the condition never became true.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
