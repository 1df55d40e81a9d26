/*
 * Exercises the Changes tab and the conflict workbench through ChangesViewModel resolved from the
 * full container, mostly without a window. A few tests also render ChangesView in a headless
 * window to drive its grids and the diff view's own selection. The constructor commits the same
 * ten-line a.txt and b.txt in both repositories and writes a one-project workspace listing both.
 * OpenChangesAsync builds the container with AnsweringDialogs registered as the dialog service,
 * loads status, switches to the Changes tab and polls for the expected groups. Tests then edit
 * files, select changes, run commands and check the results with git. AnsweringDialogs records
 * confirmations, answers yes to each, and turns message boxes into exceptions so a notice can be
 * asserted.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Controls;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The Changes tab and the conflict workbench as ServiceRegistration.Build joins them (the main
/// window's view model attaches the refresh), on two real repositories in a temp workspace. The
/// dialogs answer yes and record what they were asked.
/// </summary>
public sealed class ChangesTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _first = new();
    private readonly GitRepoFixture _second = new();
    /// <summary>
    /// Registered as the IDialogService in every container a test builds, so all confirmations and
    /// dialogs in these tests go through it.
    /// </summary>
    private readonly AnsweringDialogs _dialogs = new();
    /// <summary>
    /// Stays null until a test builds a container; Dispose only disposes the container if one was
    /// built.
    /// </summary>
    private ServiceProvider? _services;

    public ChangesTests()
    {
        foreach (var repo in new[] { _first, _second })
        {
            repo.Write("a.txt", "one\ntwo\nthree\nfour\nfive\nsix\nseven\neight\nnine\nten\n");
            repo.Write("b.txt", "alpha\n");
            repo.Commit("first");
        }

        var config = Directory.CreateDirectory(Path.Combine(_data.Path, "config")).FullName;
        File.WriteAllText(Path.Combine(config, "settings.json"), """{"ui":{"setupWizardCompleted":true}}""");
        // Paths go through JsonSerializer.Serialize, so they arrive quoted and escaped as valid
        // JSON strings.
        File.WriteAllText(Path.Combine(config, "workspace.json"), $$"""
            {"schemaVersion":5,"projects":[{"id":"p","name":"Run","repositories":[
              {"id":"r1","path":{{System.Text.Json.JsonSerializer.Serialize(_first.Path)}}},
              {"id":"r2","path":{{System.Text.Json.JsonSerializer.Serialize(_second.Path)}}}]}]}
            """);
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on the container's async disposal.
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _first.Dispose();
        _second.Dispose();
        _data.Dispose();
    }

    [Fact]
    public void Changes_of_both_repositories_are_grouped_and_a_selected_file_shows_its_diff() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "one\nTWO\nthree\nfour\nfive\nsix\nseven\neight\nnine\nten\n");
        _second.Write("new.txt", "fresh\n");
        // Two groups are expected: the first repository's tracked a.txt and the second
        // repository's untracked new.txt.
        var changes = await OpenChangesAsync(groups: 2);

        Assert.Equal("a.txt", Assert.Single(changes.Groups[0].Tracked).Path);
        Assert.Equal("new.txt", Assert.Single(changes.Groups[1].Untracked).Path);
        await SelectAsync(changes, "a.txt");
        var lines = changes.Diff.Document!.Files.Single().Hunks.SelectMany(h => h.Lines).Select(l => l.Text);
        Assert.Contains("TWO", lines);
    });

    [Fact]
    public void Commit_takes_only_the_checked_files() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "changed\n");
        _first.Write("b.txt", "changed too\n");
        var changes = await OpenChangesAsync();
        // Unchecking b.txt leaves it out of the commit, so only a.txt should land while b.txt
        // stays an unstaged modification (" M").
        changes.Groups[0].Tracked.Single(c => c.Path == "b.txt").IsChecked = false;
        changes.CommitMessage = "Only a";

        await changes.CommitCommand.ExecuteAsync(null);

        Assert.Equal("a.txt", _first.Git("show", "--name-only", "--format=", "HEAD").Trim());
        Assert.Equal(" M b.txt", _first.Git("status", "--short").TrimEnd());
    });

    [Fact]
    public void Commit_with_an_empty_message_cannot_run() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "changed\n");
        var changes = await OpenChangesAsync();

        changes.CommitMessage = "   ";
        // A message of only spaces keeps the commit command disabled until real text is entered.
        Assert.False(changes.CommitCommand.CanExecute(null));
        changes.CommitMessage = "Now it may";
        Assert.True(changes.CommitCommand.CanExecute(null));
    });

    [Fact]
    public void Amend_rewrites_the_last_commit() => HeadlessUi.Run(async () =>
    {
        var parent = _first.Git("rev-parse", "HEAD").Trim();
        _first.Write("a.txt", "first try\n");
        _first.Commit("First try");
        _first.Write("b.txt", "forgotten\n");
        // With single set, only the first repository is selected in the sidebar, so the tab shows
        // just its group.
        var changes = await OpenChangesAsync(single: true);

        changes.Amend = true;
        // Turning Amend on loads HEAD's message and HEAD's file (a.txt) alongside the modified
        // b.txt, which gives two tracked rows.
        await WaitAsync(() => changes.Groups[0].Tracked.Count == 2 && changes.CommitMessage == "First try");
        // The amend includes HEAD's files; the forgotten one is checked in.
        changes.Groups[0].Tracked.Single(c => c.Path == "b.txt").IsChecked = true;
        changes.CommitMessage = "First try, whole";
        await changes.CommitCommand.ExecuteAsync(null);

        // HEAD's parent is still the original commit, so the amend replaced "First try" rather
        // than stacking a new commit on it.
        Assert.Equal(parent, _first.Git("rev-parse", "HEAD^").Trim());
        Assert.Equal("First try, whole", _first.Git("log", "-1", "--format=%s").Trim());
        Assert.Equal("", _first.Git("status", "--short"));
        // Exactly one confirmation was asked during the amend and commit.
        Assert.Single(_dialogs.Confirmations);
    });

    [Fact]
    public void One_message_commits_both_repositories() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "first\n");
        _second.Write("b.txt", "second\n");
        var changes = await OpenChangesAsync(groups: 2);
        changes.CommitMessage = "Both at once";

        await changes.CommitCommand.ExecuteAsync(null);

        // Both repositories receive a commit with the same subject from the one message.
        Assert.All(new[] { _first, _second }, repo => Assert.Equal("Both at once", repo.Git("log", "-1", "--format=%s").Trim()));
    });

    [Fact]
    public void Discarding_selected_lines_asks_first_and_reverts_that_change_only() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "one\nTWO\nthree\nfour\nfive\nsix\nseven\neight\nnine\nTEN\n");
        var changes = await OpenChangesAsync();
        await SelectAsync(changes, "a.txt");
        SelectFirstChange(changes);

        await changes.DiscardLinesCommand.ExecuteAsync(null);

        Assert.Single(_dialogs.Confirmations);
        // The discard asked once for confirmation and reverted TWO to two, while TEN in the second
        // hunk is kept.
        Assert.Equal("one\ntwo\nthree\nfour\nfive\nsix\nseven\neight\nnine\nTEN\n", File.ReadAllText(Path.Combine(_first.Path, "a.txt")));
    });

    [Fact]
    public void Staging_one_hunk_puts_only_that_hunk_in_the_index_and_unstaging_takes_it_out() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "one\nTWO\nthree\nfour\nfive\nsix\nseven\neight\nnine\nTEN\n");
        var changes = await OpenChangesAsync();
        await SelectAsync(changes, "a.txt");
        SelectFirstChange(changes);

        await changes.StageHunkCommand.ExecuteAsync(null);
        var cached = _first.Git("diff", "--cached");
        Assert.Contains("+TWO", cached);
        Assert.DoesNotContain("TEN", cached);

        // Staging reloads the diff, so the test waits for the new document before selecting rows
        // again.
        await WaitAsync(() => !changes.Diff.IsBusy && changes.Diff.Document is not null);
        SelectFirstChange(changes);
        await changes.UnstageHunkCommand.ExecuteAsync(null);
        Assert.Equal("", _first.Git("diff", "--cached"));
    });

    [Fact]
    public void Stage_hunk_with_only_a_caret_in_the_diff_shows_the_notice_and_leaves_the_index() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "one\nTWO\nthree\nfour\nfive\nsix\nseven\neight\nnine\nTEN\n");
        var changes = await OpenChangesAsync();
        // Showing the view lets ChangesView push its own selection, which is only a caret, over
        // the model.
        var window = Show(changes);
        await SelectAsync(changes, "a.txt");
        Dispatcher.UIThread.RunJobs();

        // The diff view sends its selection (none but a caret) on; the answering dialogs throw the notice shown.
        var notice = await Assert.ThrowsAsync<InvalidOperationException>(() => changes.StageHunkCommand.ExecuteAsync(null));
        // AnsweringDialogs throws "title: message", so the exception's text is the notice the
        // command showed: the StageHunk title with the DiffNoPreview text.
        Assert.Equal($"{Loc.Get("StageHunk")}: {Loc.Get("DiffNoPreview")}", notice.Message);
        Assert.Equal("", _first.Git("diff", "--cached"));
        window.Close();
    });

    [Fact]
    public void Add_to_gitignore_ignores_the_selected_untracked_file() => HeadlessUi.Run(async () =>
    {
        _first.Write("build.log", "noise\n");
        var changes = await OpenChangesAsync();
        await SelectAsync(changes, "build.log");

        await changes.AddToGitignoreCommand.ExecuteAsync(null);

        // Afterwards build.log no longer shows as untracked; only the new .gitignore does.
        Assert.Equal("?? .gitignore", _first.Git("status", "--short").TrimEnd());
        Assert.Contains("build.log", File.ReadAllText(Path.Combine(_first.Path, ".gitignore")));
    });

    [Fact]
    public void Merge_conflicts_are_resolved_in_the_changes_tab_and_the_workbench_and_the_merge_continues() => HeadlessUi.Run(async () =>
    {
        MergeWithConflicts();
        var changes = await OpenChangesAsync();
        // Both files were edited on each branch, so the merge leaves both in the first group's
        // conflict list.
        Assert.Equal(["a.txt", "b.txt"], changes.Groups[0].Conflicts.Select(c => c.Path));

        // a.txt: edited by hand, then marked resolved in the Changes tab.
        _first.Write("a.txt", "main and feature\n");
        await SelectAsync(changes, "a.txt");
        // Marking the hand-edited a.txt resolved removes it from the conflicts, leaving only
        // b.txt.
        await changes.MarkResolvedCommand.ExecuteAsync(null);
        Assert.Equal(["b.txt"], changes.Groups[0].Conflicts.Select(c => c.Path));

        // b.txt: theirs in the conflict workbench; completing it offers to continue the merge.
        _dialogs.OnShow = async viewModel =>
        {
            var workbench = (ConflictWorkbenchViewModel)viewModel;
            await workbench.OnShownAsync(CancellationToken.None);
            await workbench.TakeTheirsCommand.ExecuteAsync(Assert.Single(workbench.Conflicts));
            await workbench.CompleteCommand.ExecuteAsync(null);
        };
        await _services!.GetRequiredService<ConflictWorkbenchHost>().ShowDialogAsync(changes.Groups[0].Repository);

        Assert.Equal("", _first.Git("status", "--short"));
        Assert.Equal("feature\n", File.ReadAllText(Path.Combine(_first.Path, "b.txt")));
        // Two parent hashes in %P show that a merge commit was made, so the merge actually
        // concluded.
        Assert.Equal(2, _first.Git("log", "-1", "--format=%P").Trim().Split(' ').Length);
    });

    [Fact]
    public void A_conflict_beside_an_untracked_file_is_selected_in_its_list_and_resolved_from_there() => HeadlessUi.Run(async () =>
    {
        MergeWithConflicts();
        _first.Write("note.txt", "loose\n");
        var changes = await OpenChangesAsync();
        var window = Show(changes);
        // Finds the grid in the shown view whose items are a given list of the first group.
        ChangesFileGrid Grid(Func<RepositoryChangesGroupViewModel, object> list) =>
            window.GetVisualDescendants().OfType<ChangesFileGrid>().Single(g => g.ItemsSource == list(changes.Groups[0]));

        // A click in the Untracked list, then one in the Conflicts list: a.txt is selected and the
        // Untracked list shows none.
        Grid(g => g.Untracked).SelectedItem = changes.Groups[0].Untracked[0];
        Dispatcher.UIThread.RunJobs();
        Grid(g => g.Conflicts).SelectedItem = changes.Groups[0].Conflicts[0];
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("a.txt", changes.SelectedChange?.Path);
        Assert.Null(Grid(g => g.Untracked).SelectedItem);
        Assert.True(changes.MarkResolvedCommand.CanExecute(null));

        // A status reload puts a new a.txt in place; its list shows it.
        await changes.RefreshCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        // After the reload the conflict rows are new objects, yet the selection follows to the new
        // a.txt row in both the model and its grid.
        Assert.Same(changes.Groups[0].Conflicts[0], changes.SelectedChange);
        Assert.Same(changes.SelectedChange, Grid(g => g.Conflicts).SelectedItem);

        // Taking ours writes main's a.txt, which matches HEAD, so a.txt drops out of the short
        // status checked below.
        await changes.TakeOursCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Grid(g => g.Conflicts).SelectedItem = changes.Groups[0].Conflicts.Single(c => c.Path == "b.txt");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("b.txt", changes.SelectedChange?.Path);
        _first.Write("b.txt", "main and feature\n");
        await changes.MarkResolvedCommand.ExecuteAsync(null);

        // b.txt, resolved by hand, is staged as modified, and note.txt stays untracked; a.txt is
        // absent because it equals HEAD again.
        Assert.Equal(["M  b.txt", "?? note.txt"], _first.Git("status", "--short").TrimEnd().Split('\n'));
        Assert.Equal("main\n", File.ReadAllText(Path.Combine(_first.Path, "a.txt")));
        window.Close();
    });

    [Fact]
    public void Open_in_diff_tool_hands_heads_side_and_the_working_file_to_the_tool() => HeadlessUi.Run(async () =>
    {
        _first.Write("a.txt", "changed\n");
        var changes = await OpenChangesAsync();
        // A stand-in for the tool: records its arguments and the left side's text.
        var record = Path.Combine(_data.Path, "tool.txt");
        var tool = Path.Combine(_data.Path, "tool.sh");
        // The script writes each argument on its own line and then the contents of its first
        // argument, the left file, into the record file.
        File.WriteAllText(tool, $"#!/bin/sh\nprintf '%s\\n' \"$@\" \"$(cat \"$1\")\" > '{record}'\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // ExecutableOverride is static and is reset in the finally block, so other tests launch
        // the normal tool.
        DiffToolLauncher.ExecutableOverride = tool;
        try
        {
            await changes.OpenInDiffToolCommand.ExecuteAsync(changes.Groups[0].Tracked.Single());
            // The launch is not awaited to completion, so the test polls until the record ends
            // with the left file's "ten" line, which means the script has finished.
            await WaitAsync(() => File.Exists(record) && File.ReadAllText(record).EndsWith("ten\n"));
        }
        finally
        {
            DiffToolLauncher.ExecutableOverride = null;
        }

        var arguments = File.ReadAllLines(record);
        // arguments[0] is the left file, and its contents are checked through the last lines
        // instead. arguments[1] is the working copy's path.
        Assert.Equal(Path.Combine(_first.Path, "a.txt"), arguments[1]);
        Assert.Equal(["--left-label", "HEAD"], arguments[2..4]);
        // The last two lines of the record are the end of the left file: HEAD's a.txt, which ends
        // "nine", "ten".
        Assert.Equal(["nine", "ten"], arguments[^2..]);
    });

    [Fact]
    public async Task Discard_against_an_unknown_baseline_fails_and_keeps_the_file()
    {
        _first.Write("a.txt", "changed\n");
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        // This test builds its own container and calls StagingService directly, without the
        // Changes tab.
        _services = ServiceRegistration.Build(storage, services => services.AddSingleton<IDialogService>(_dialogs));
        var change = new FileChange { Path = "a.txt", Area = ChangeArea.Unstaged, Kind = ChangeKind.Modified };

        // Discarding against the given baseline must fail and must not touch the working file.
        var result = await _services.GetRequiredService<StagingService>().DiscardAsync(
            _first.Path, [change], "1111111111111111111111111111111111111111", CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("changed\n", File.ReadAllText(Path.Combine(_first.Path, "a.txt")));
    }

    /// <summary>
    /// Builds the container, loads the workspace and shows the Changes tab for both repositories
    /// (or the first); waits for the groups of the repositories with changes.
    /// </summary>
    private async Task<ChangesViewModel> OpenChangesAsync(int groups = 1, bool single = false)
    {
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        // Each call builds a new container and stores it for Dispose; each test calls this at most
        // once.
        _services = ServiceRegistration.Build(storage, services => services.AddSingleton<IDialogService>(_dialogs));
        var main = _services.GetRequiredService<MainWindowViewModel>();
        await main.RefreshInitialStatusAsync();
        if (single)
        {
            main.Sidebar.SelectRepository(main.Sidebar.AllRows()[0]);
        }

        main.SelectedTabIndex = MainWindowViewModel.ChangesTab;
        // Polls until the tab has one group per repository that has changes.
        await WaitAsync(() => main.Changes.Groups.Count == groups);
        return main.Changes;
    }

    /// <summary>Merges a feature branch into main in the first repository; a.txt and b.txt conflict.</summary>
    private void MergeWithConflicts()
    {
        _first.Git("checkout", "-q", "-b", "feature");
        _first.Write("a.txt", "feature\n");
        _first.Write("b.txt", "feature\n");
        _first.Commit("feature");
        _first.Git("checkout", "-q", "main");
        _first.Write("a.txt", "main\n");
        _first.Write("b.txt", "main\n");
        _first.Commit("main");
        // The shown Git helper call throws on this merge, so the assertion confirms the merge
        // stopped with conflicts.
        Assert.Throws<InvalidOperationException>(() => _first.Git("merge", "feature"));
    }

    /// <summary>The Changes tab's view over the model, shown in a window.</summary>
    private static Window Show(ChangesViewModel changes)
    {
        var window = new Window { Width = 1400, Height = 900, Content = new ChangesView { DataContext = changes } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static async Task SelectAsync(ChangesViewModel changes, string path)
    {
        // Takes the first change with this path across all groups and kinds, then waits until the
        // diff for that path has loaded.
        changes.SelectedChange = changes.Groups.SelectMany(g => g.All).First(c => c.Path == path);
        await WaitAsync(() => changes.Diff.Document?.Files.Any(f => f.Path == path) == true && !changes.Diff.IsBusy);
    }

    /// <summary>The block over the first change: its removed (ghost) row and its added row, as a gutter drag selects them.</summary>
    private static void SelectFirstChange(ChangesViewModel changes)
    {
        var rows = changes.Diff.BuildSessionForView()!.Rows;
        var block = rows.Select((row, index) => (row, index)).Where(x => x.row.Kind != DiffEditRowKind.Context).Take(2).Select(x => x.index).ToList();
        changes.Diff.PushBlockSelection(DiffEditSide.Right, block);
    }

    private static async Task WaitAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms (about 5 s) and checks once more after the loop. Unlike
        // the batch tests, it does not pump the dispatcher.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }

        Assert.True(condition(), "timed out");
    }

    /// <summary>Answers every confirmation with yes; shows dialog view models through <see cref="OnShow"/>.</summary>
    private sealed class AnsweringDialogs : IDialogService
    {
        /// <summary>
        /// Every request passed to ConfirmAsync, in order, so tests can count how many times they
        /// were asked.
        /// </summary>
        public List<ConfirmRequest> Confirmations { get; } = [];

        public Func<object, Task>? OnShow { get; set; }

        public bool HasOpenDialog => false;

        public Task<bool> ConfirmAsync(ConfirmRequest request)
        {
            Confirmations.Add(request);
            return Task.FromResult(true);
        }

        public Task<string?> PromptAsync(PromptRequest request) => Task.FromResult<string?>(null);

        public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request) => Task.FromResult<PromptResult?>(null);

        public Task<string?> PickFolderAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

        public Task<string?> PickFileAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

        /// <summary>
        /// Turns any message box into an exception whose text is "title: message", so a test can
        /// assert the notice.
        /// </summary>
        public Task ShowMessageAsync(string title, string message, bool isError = false) =>
            throw new InvalidOperationException($"{title}: {message}");

        public Task ShowSummaryAsync(LastOperationRecord record) => Task.CompletedTask;

        /// <summary>
        /// Unsaved edits are always discarded.
        /// </summary>
        public Task<UnsavedEditsChoice> PromptUnsavedEditsAsync() => Task.FromResult(UnsavedEditsChoice.Discard);

        /// <summary>
        /// Runs the test's OnShow handler (if any) on the view model, then returns the default
        /// result.
        /// </summary>
        public async Task<TResult?> ShowAsync<TResult>(object viewModel)
        {
            await (OnShow?.Invoke(viewModel) ?? Task.CompletedTask);
            return default;
        }
    }
}
