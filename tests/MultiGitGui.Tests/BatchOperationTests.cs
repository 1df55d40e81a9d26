/*
 * Drives the program's batch operations end to end in a headless Avalonia session. Run writes a
 * settings file and a workspace file into a temp data folder, starts the app through its real
 * startup, and waits until the sidebar has a status snapshot for both clones. Each test then
 * triggers a toolbar command, and OpenAsync/DialogAsync poll until that command's dialog is
 * showing in the window's DialogHost. The test answers the dialog, and SummaryAsync opens the
 * newest unseen result toast and checks the per-repository states. WaitAsync pumps the UI
 * dispatcher and layout between polls, because every command runs asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Tests;

/// <summary>
/// The batch operations through the program as it starts (App.StartAsync, ServiceRegistration.Build):
/// the toolbar's commands open their dialogs in the window's DialogHost, the test answers them as a
/// user would, and reads the summary the result toast opens. Two clones of a local bare remote form
/// the workspace's one project, which is selected, so every command runs over both.
/// </summary>
public sealed class BatchOperationTests : IDisposable
{
    /// <summary>
    /// Temp data folder passed to the app as --data-dir; Run writes its config files into it before
    /// the app starts.
    /// </summary>
    private readonly TempFolder _data = new();
    /// <summary>
    /// Bare remote that both clones track as origin/main, so pushes from A can be fetched and
    /// pulled by B.
    /// </summary>
    private readonly GitRepoFixture _remote = new(bare: true);
    private readonly GitRepoFixture _a = new();
    private readonly GitRepoFixture _b = new();
    /// <summary>
    /// Kept as a field so Run's finally block can detach the main window from the lifetime before
    /// closing it.
    /// </summary>
    private ClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Assigned by Run after StartAsync returns, so these two are only usable inside a test body.
    /// </summary>
    private MainWindow _window = null!;
    private MainWindowViewModel _model = null!;
    /// <summary>
    /// Toasts that SummaryAsync has already opened. HashSet.Add returns true only for a new toast,
    /// so a later summary never picks up an earlier batch's toast that is still listed.
    /// </summary>
    private readonly HashSet<ToastItemViewModel> _seenToasts = [];

    public BatchOperationTests()
    {
        // A gets two commits, which gives the Reset test a HEAD~1, and then pushes main with
        // upstream tracking.
        _a.Write("readme.txt", "one\n");
        _a.Commit("first");
        _a.Write("readme.txt", "one\ntwo\n");
        _a.Commit("second");
        _a.Git("remote", "add", "origin", _remote.Path);
        _a.Git("push", "-q", "-u", "origin", "main");
        // B adopts A's history through the remote, ending on the same commit and tracking
        // origin/main, so both clones start level with upstream.
        _b.Git("remote", "add", "origin", _remote.Path);
        _b.Git("fetch", "-q", "origin");
        _b.Git("reset", "-q", "--hard", "origin/main");
        _b.Git("branch", "-q", "-u", "origin/main");
    }

    public void Dispose()
    {
        _a.Dispose();
        _b.Dispose();
        _remote.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// The arrange step commits "from A" before the app starts, so A begins one commit ahead and B
    /// begins level.
    /// </summary>
    [Fact]
    public void Push_then_fetch_and_pull_bring_the_commit_to_the_other_clone() => Run(async () =>
    {
        // This reads A's HEAD after the arrange step has run, so it is the "from A" commit that
        // must reach the remote and then B.
        var pushed = _a.Git("rev-parse", "HEAD").Trim();

        // The push dialog counts as ready once its preview has finished refreshing and lists both
        // repositories.
        var push = await OpenAsync<PushDialogViewModel>(_model.Operations.PushCommand, d => !d.IsRefreshing && d.Preview.Count == 2);
        await push.PushCommand.ExecuteAsync(null);
        // Rows are sorted by name: A pushes its commit (Success), and B, which has nothing to
        // push, is Skipped.
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Skipped);
        Assert.Equal(pushed, _remote.Git("rev-parse", "main").Trim());

        var fetch = await OpenAsync<FetchDialogViewModel>(_model.Operations.FetchCommand, d => !d.IsRefreshing);
        Assert.Equal("origin", fetch.Remote);
        // Turning off AllRemotes limits the fetch to the single remote named in the dialog.
        fetch.AllRemotes = false;
        fetch.AcceptCommand.Execute(null);
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Success);
        // rev-list --left-right --count main...origin/main prints commits only on the left, then
        // commits only on the right. "0\t1" means B is 0 ahead and 1 behind after the fetch.
        Assert.Equal("0\t1", _b.Git("rev-list", "--left-right", "--count", "main...origin/main").Trim());

        var pull = await OpenAsync<PullDialogViewModel>(_model.Operations.PullCommand);
        pull.Rebase = true;
        pull.AcceptCommand.Execute(null);
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Success);
        Assert.Equal(pushed, _b.Git("rev-parse", "HEAD").Trim());
    }, () => Commit(_a, "from A"));

    /// <summary>
    /// The arrange step pushes a commit from A and then commits on B's old base, so B's main
    /// diverges from origin/main before the app starts.
    /// </summary>
    [Fact]
    public void A_push_rejected_as_non_fast_forward_shows_its_classified_failure_in_the_summary() => Run(async () =>
    {
        var push = await OpenAsync<PushDialogViewModel>(_model.Operations.PushCommand, d => !d.IsRefreshing && d.Preview.Count == 2);
        await push.PushCommand.ExecuteAsync(null);

        // Index 1 is B because SummaryAsync sorts rows by name. A has nothing new to push and is
        // Skipped, while B's push is refused.
        var row = (await SummaryAsync(RepositoryOperationState.Skipped, RepositoryOperationState.Failed))[1];
        // Message holds the classified reason, and MessageDetail keeps git's raw "[rejected]"
        // output line.
        Assert.Contains("not a fast-forward", row.Message);
        Assert.Contains("[rejected]", row.MessageDetail);
    }, () =>
    {
        Commit(_a, "from A");
        _a.Git("push", "-q", "origin", "main");
        Commit(_b, "from B");
    });

    [Fact]
    public void Stash_and_pop_through_the_picker_restore_the_change() => Run(async () =>
    {
        // Writing the edit in B and waiting for the Changes tab ensures the change is listed as
        // included before the stash dialog reads the inclusion count.
        await ShowChangeAsync(_b, "readme.txt", "one\ntwo\nlocal\n");

        var stash = await OpenAsync<StashDialogViewModel>(_model.Operations.StashCommand);
        // The expected summary is the localized count text for exactly one included change.
        Assert.Equal(_model.Localization.Format("StashInclusionCount", 1), stash.InclusionSummary);
        stash.Message = "wip";
        stash.AcceptCommand.Execute(null);
        // A has no changes, so its stash is Skipped. B's edit is stashed, leaving a clean working
        // tree and one "wip" stash entry.
        await SummaryAsync(RepositoryOperationState.Skipped, RepositoryOperationState.Success);
        Assert.Contains("wip", _b.Git("stash", "list"));
        Assert.Empty(_b.Git("status", "--porcelain"));

        var picker = await OpenAsync<StashPickerDialogViewModel>(_model.Operations.PopStashCommand, d => !d.IsBusy);
        // Only B has a stash, so one repository is actionable, and the single state passed to
        // SummaryAsync below means the summary lists only B.
        Assert.Equal(1, picker.ActionableCount);
        await picker.RunCommand.ExecuteAsync(null);
        await SummaryAsync(RepositoryOperationState.Success);
        Assert.Empty(_b.Git("stash", "list"));
        Assert.Equal("one\ntwo\nlocal\n", File.ReadAllText(Path.Combine(_b.Path, "readme.txt")));
    });

    [Fact]
    public void A_stash_dropped_after_the_preview_brings_up_the_plan_changed_confirmation() => Run(async () =>
    {
        // The stash is created after the app has started, so the picker's preview, taken when it
        // opens, lists it.
        _b.Write("readme.txt", "changed\n");
        _b.Git("stash", "-q");

        var picker = await OpenAsync<StashPickerDialogViewModel>(_model.Operations.PopStashCommand, d => !d.IsBusy);
        // Dropping the stash after the preview makes the planned pop stale, so running the plan
        // has to notice that the stack changed.
        _b.Git("stash", "drop", "-q");
        // The run is not awaited yet because it stays pending while the plan-changed dialog is
        // open.
        var run = picker.RunCommand.ExecuteAsync(null);

        var planDiff = await DialogAsync<PlanDiffDialogViewModel>();
        Assert.Contains(planDiff.Rows, row => row.Description.Contains("no longer on the stack"));
        // Cancelling the plan-changed dialog ends the run and returns to the picker, which is then
        // cancelled too so that Run can close the window.
        planDiff.RequestCancel();
        await run;
        await DialogAsync<StashPickerDialogViewModel>();
        picker.RequestCancel();
    });

    [Fact]
    public void Reset_moves_head_to_the_revision_with_the_chosen_mode() => Run(async () =>
    {
        // HEAD~1 is the "first" commit that the constructor made in A and B adopted.
        var first = _b.Git("rev-parse", "HEAD~1").Trim();

        var reset = await OpenAsync<ResetDialogViewModel>(_model.Operations.ResetCommand);
        reset.Revision = "HEAD~1";
        // Mixed is unset and Soft is set, so Soft is the mode applied.
        reset.Mixed = false;
        reset.Soft = true;
        reset.AcceptCommand.Execute(null);
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Success);

        Assert.Equal(first, _b.Git("rev-parse", "HEAD").Trim());
        // A soft reset keeps the index, so the second commit's readme.txt content shows as a
        // staged modification ("M " plus a space) in the short status.
        Assert.Equal("M  readme.txt", _b.Git("status", "--porcelain").Trim());
    });

    [Fact]
    public void Clean_deletes_the_previewed_file_and_one_click_clean_resets_to_upstream() => Run(async () =>
    {
        _a.Write("junk.tmp", "x");
        _b.Write("junk.tmp", "x");

        // The dialog is ready once its scan has finished and found candidates in at least one
        // repository.
        var clean = await OpenAsync<CleanDialogViewModel>(_model.Operations.CleanCommand, d => !d.IsBusy && d.Candidates.Count > 0);
        Assert.Equal(["A", "B"], clean.Candidates.Where(c => c.Path == "junk.tmp").Select(c => c.RepositoryName).Order());
        clean.DeleteCommand.Execute(null);
        (await DialogAsync<ConfirmDialogViewModel>()).AcceptCommand.Execute(null);
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Success);
        Assert.False(File.Exists(Path.Combine(_a.Path, "junk.tmp")));
        Assert.False(File.Exists(Path.Combine(_b.Path, "junk.tmp")));

        // B now has a local commit that upstream lacks, plus an untracked file, so the one-click
        // clean has to discard both.
        Commit(_b, "local only");
        _b.Write("junk.tmp", "x");
        var oneClick = await OpenAsync<OneClickCleanDialogViewModel>(_model.Operations.OneClickCleanCommand);
        oneClick.RemoveUntracked = true;
        oneClick.AcceptCommand.Execute(null);
        await SummaryAsync(RepositoryOperationState.Success, RepositoryOperationState.Success);
        // After the clean, B's HEAD equals the remote's main and the tree is clean, which shows
        // the local commit was reset away and junk.tmp was removed.
        Assert.Equal(_remote.Git("rev-parse", "main"), _b.Git("rev-parse", "HEAD"));
        Assert.Empty(_b.Git("status", "--porcelain"));
    });

    [Fact]
    public void The_background_fetch_a_refresh_queues_updates_behind() => Run(async () =>
    {
        // A pushes after the app has loaded, and nothing has fetched into B yet, so B's row still
        // shows 0 behind.
        Commit(_a, "from A");
        _a.Git("push", "-q", "origin", "main");
        var rowB = _model.Sidebar.AllRows().Single(r => r.RepositoryPath == _b.Path);
        Assert.Equal(0, rowB.Behind);

        await _model.RefreshCommand.ExecuteAsync(null);

        // The refresh returns before the queued fetch finishes, so the test polls until B's row
        // reports the one new commit.
        await WaitAsync(() => rowB.Behind == 1);
    });

    private static void Commit(GitRepoFixture repo, string message)
    {
        // The file is overwritten with the message so that every commit has a change to record.
        repo.Write("readme.txt", message + "\n");
        repo.Commit(message);
    }

    /// <summary>Writes a change outside the program and waits until the Changes tab lists it (included).</summary>
    private async Task ShowChangeAsync(GitRepoFixture repo, string path, string text)
    {
        repo.Write(path, text);
        // The Changes tab is selected before the refresh so that the refresh reloads that tab's
        // data.
        _model.SelectedTabIndex = MainWindowViewModel.ChangesTab;
        await _model.RefreshCommand.ExecuteAsync(null);
        // Inclusion is keyed by repository path; an entry appears once the tab has listed and
        // included the external change.
        await WaitAsync(() => _model.Changes.GetCommitInclusionByRepository().ContainsKey(repo.Path));
    }

    /// <summary>Runs a toolbar command and returns its dialog once it is shown and ready.</summary>
    private async Task<T> OpenAsync<T>(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command, Func<T, bool>? ready = null)
        where T : class
    {
        // The command's task is discarded rather than awaited, because it keeps running while its
        // dialog is open; the dialog is found by polling instead.
        _ = command.ExecuteAsync(null);
        return await DialogAsync(ready);
    }

    private async Task<T> DialogAsync<T>(Func<T, bool>? ready = null) where T : class
    {
        // The condition assigns the dialog on each poll. It returns only when the host shows a T,
        // the optional ready check passes, and a dialogPanel grid has been built in the host's
        // visual tree.
        T? dialog = null;
        // Shown through its template (a dialog panel), not as the view model's type name.
        await WaitAsync(() => (dialog = _window.DialogHost.DialogContent as T) is not null && (ready?.Invoke(dialog) ?? true)
            && _window.DialogHost.GetVisualDescendants().OfType<Grid>().Any(grid => grid.Classes.Contains("dialogPanel")));
        return dialog!;
    }

    /// <summary>
    /// Waits for the batch's result toast, opens its summary and returns the rows by repository
    /// name (A, B), asserting their states.
    /// </summary>
    private async Task<IReadOnlyList<SummaryRowViewModel>> SummaryAsync(params RepositoryOperationState[] states)
    {
        ToastItemViewModel? toast = null;
        // LastOrDefault takes a summary-capable toast that has not been seen before. Marking it as
        // seen inside the predicate keeps the next call from returning it again.
        await WaitAsync(() => (toast = _model.Toasts.Items.LastOrDefault(t => t.CanOpenSummary && _seenToasts.Add(t))) is not null);
        toast!.OpenDetailsCommand.Execute(null);
        var summary = await DialogAsync<SummaryDialogViewModel>();
        // Rows are sorted by repository name, so the states argument is given in the order A, B.
        var rows = summary.Rows.OrderBy(r => r.RepositoryName).ToList();
        Assert.Equal(states, rows.Select(r => r.State));
        summary.AcceptCommand.Execute(null);
        // Waiting for the host to empty keeps the next OpenAsync or DialogAsync from finding this
        // summary still shown.
        await WaitAsync(() => _window.DialogHost.DialogContent is null);
        return rows;
    }

    private async Task WaitAsync(Func<bool> condition)
    {
        // The loop polls every 20 ms and fails after 1000 polls. Elapsed counts the delays, not
        // wall-clock time.
        for (var elapsed = 0; !condition(); elapsed += 20)
        {
            Assert.True(elapsed < 20_000, "timed out");
            // Running the queued dispatcher jobs and a layout pass lets bindings, templates and
            // posted continuations advance in the headless session between checks.
            Dispatcher.UIThread.RunJobs();
            _window.UpdateLayout();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Makes the arranged changes, starts the program on a data folder whose workspace holds both
    /// clones, runs the body and closes the window.
    /// </summary>
    private void Run(Func<Task> body, Action? arrange = null) => HeadlessUi.Run(async () =>
    {
        // The arrange step runs before the config is written and the app starts, so the app's
        // first status read already sees its commits.
        arrange?.Invoke();
        var config = Directory.CreateDirectory(Path.Combine(_data.Path, "config")).FullName;
        // The settings mark the setup wizard as completed and set closeBehavior to Exit.
        File.WriteAllText(Path.Combine(config, "settings.json"),
            """{ "ui": { "setupWizardCompleted": true, "closeBehavior": "Exit" } }""");
        // The workspace holds one project, "p", which is also the last selected project, so both
        // clones are in scope for every toolbar command.
        File.WriteAllText(Path.Combine(config, "workspace.json"), $$"""
            { "schemaVersion": 5, "lastSelectedProjectId": "p", "projects": [ { "id": "p", "name": "run", "repositories": [
              { "id": "a", "path": "{{_a.Path}}", "displayName": "A" }, { "id": "b", "path": "{{_b.Path}}", "displayName": "B" } ] } ] }
            """);
        _desktop = new ClassicDesktopStyleApplicationLifetime { Args = ["--data-dir", _data.Path] };
        await ((MultiGitGui.App.App)Application.Current!).StartAsync(_desktop);
        _window = Assert.IsType<MainWindow>(_desktop.MainWindow);
        _model = (MainWindowViewModel)_window.DataContext!;
        try
        {
            // The body starts only when the operations have targets and every sidebar row has
            // loaded a snapshot, so dialog previews see real status.
            await WaitAsync(() => _model.Operations.HasTargets && _model.Sidebar.AllRows().All(r => r.Snapshot is not null));
            await body();
        }
        finally
        {
            // The window is detached from the lifetime's MainWindow before it is closed; the
            // queued jobs are then run so the close is processed within this run.
            _desktop.MainWindow = null;
            _window.Close();
            Dispatcher.UIThread.RunJobs();
        }
    });
}
