/*
 * Drives the workspace view models end to end through the full service registration, built over a
 * temporary data folder, with a scripted dialog service added. Each test queues answers or
 * registers a callback for the dialog it expects, runs a sidebar or main-window command, and then
 * checks the project tree, the overview rows, the dialog's own state or the repository on disk.
 * Git fixtures live in a second temporary folder, so scans, clones and status queries work on real
 * repositories. All tests but one run inside HeadlessUi.Run, and one test rebuilds the provider to
 * show that state survives a restart.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The workspace jobs (projects, scan, clone, init, overview) through the view models as
/// ServiceRegistration joins them on a temp data folder. The user's side of each dialog comes from
/// <see cref="ScriptedDialogs"/>, which works the real dialog view models.
/// </summary>
/// <remarks>Not run beside other tests: one test empties PATH for a moment.</remarks>
[Collection(nameof(WorkspaceJobsTests))]
[CollectionDefinition(nameof(WorkspaceJobsTests), DisableParallelization = true)]
public sealed class WorkspaceJobsTests : IDisposable
{
    /// <summary>
    /// Passed as --data-dir, so the app's storage for this test lives here and is deleted in
    /// Dispose.
    /// </summary>
    private readonly TempFolder _data = new();
    /// <summary>
    /// Holds the git fixtures and the folders that clone and init write into.
    /// </summary>
    private readonly TempFolder _work = new();
    private readonly ScriptedDialogs _dialogs = new();
    /// <summary>
    /// Not readonly because the restart test disposes it and assigns a new provider.
    /// </summary>
    private ServiceProvider _services;

    public WorkspaceJobsTests() => _services = Start();

    public void Dispose()
    {
        // The provider is disposed before either folder is deleted, since its services were built
        // on the data folder.
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _work.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// Resolves storage from the same command-line form the app takes, and adds the scripted
    /// instance as IDialogService so dialogs opened by the view models are answered by the test.
    /// </summary>
    private ServiceProvider Start() => ServiceRegistration.Build(
        StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])),
        services => services.AddSingleton<IDialogService>(_dialogs));

    /// <summary>
    /// Resolved on every access, so after _services is replaced it comes from the new provider.
    /// </summary>
    private MainWindowViewModel Main => _services.GetRequiredService<MainWindowViewModel>();

    private WorkspaceSidebarViewModel Sidebar => Main.Sidebar;

    [Fact]
    public void Project_rename_is_saved_and_found_after_a_restart() => HeadlessUi.Run(async () =>
    {
        await NewProjectAsync("Work");
        // The queued text is the answer to the rename prompt that the command opens.
        _dialogs.Prompts.Enqueue("Renamed");
        await Sidebar.RenameSelectedCommand.ExecuteAsync(Sidebar.Tree[0]);

        // Rebuilding over the same data folder shows the new name was stored; BuildTree then fills
        // the sidebar from the fresh services.
        await _services.DisposeAsync();
        _services = Start();
        Sidebar.BuildTree();

        Assert.Equal("Renamed", Assert.Single(Sidebar.Tree).Name);
    });

    [Fact]
    public void Scan_adds_the_chosen_repositories_and_the_overview_lists_them() => HeadlessUi.Run(async () =>
    {
        // inner sits inside outer, so the three expected results depend on DescendIntoRepositories
        // being set.
        using var outer = new GitRepoFixture(path: Path.Combine(_work.Path, "scan", "outer"));
        using var inner = new GitRepoFixture(path: Path.Combine(outer.Path, "inner"));
        using var other = new GitRepoFixture(path: Path.Combine(_work.Path, "scan", "other"));
        await NewProjectAsync("Work");

        _dialogs.Answer<ScanDialogViewModel>(async scan =>
        {
            scan.DescendIntoRepositories = true;
            scan.Root = Path.Combine(_work.Path, "scan");
            await scan.ScanCommand.ExecuteAsync(null);
            Assert.Equal(3, scan.Results.Count);
            // With other unchecked, only outer and inner are imported, and inner appears as a
            // child of outer.
            scan.Results.Single(r => r.Name == "other").IsChecked = false;
            scan.ImportCommand.Execute(null);
        });
        await Sidebar.ScanFolderCommand.ExecuteAsync(Sidebar.Tree[0]);

        var repository = Assert.Single(Sidebar.Tree[0].Children);
        Assert.Equal("outer", repository.Name);
        Assert.Equal("inner", Assert.Single(repository.Children).Name);
        // The overview lists them in tree order, the parent before the nested repository.
        Assert.Equal(["outer", "inner"], Main.Overview.Rows.Select(r => r.DisplayName));
    });

    [Fact]
    public void Overview_shows_branch_and_changes_after_a_refresh() => HeadlessUi.Run(async () =>
    {
        // The bare remote gives topic an upstream, so the commit made after the push counts as one
        // ahead.
        using var remote = new GitRepoFixture(bare: true);
        using var repo = new GitRepoFixture(path: Path.Combine(_work.Path, "repo"));
        repo.Write("a.txt", "one\n");
        repo.Commit("first");
        repo.Git("checkout", "-q", "-b", "topic");
        repo.Git("remote", "add", "origin", remote.Path);
        repo.Git("push", "-q", "-u", "origin", "topic");
        repo.Write("a.txt", "two\n");
        repo.Commit("unpushed");
        await NewProjectAsync("Work");
        Sidebar.AddRepositoryPath(repo.Path);

        // Changed after the last commit so the refresh sees exactly one unstaged file.
        repo.Write("a.txt", "changed\n");
        await Main.RefreshCommand.ExecuteAsync(null);
        // The unpushed commit list can arrive after the refresh command completes, so the test
        // polls for it.
        await WaitUntilAsync(() => Main.Overview.Rows[0].UnpushedCommits.Count > 0);

        var row = Assert.Single(Main.Overview.Rows);
        Assert.Equal("topic", row.BranchLabel);
        Assert.Equal(1, row.Ahead);
        Assert.Equal(1, row.UnstagedCount);
        Assert.Equal("unpushed", Assert.Single(row.UnpushedCommits).Summary);
    });

    [Fact]
    public void Clone_creates_the_repository_and_adds_it_to_the_project() => HeadlessUi.Run(async () =>
    {
        // The clone is expected in target/origin: the remote folder's name without .git.
        using var remote = new GitRepoFixture(bare: true, path: Path.Combine(_work.Path, "origin.git"));
        using (var seed = new GitRepoFixture())
        {
            seed.Write("a.txt", "one\n");
            seed.Commit("seed");
            // A bare repository takes no commits directly, so a throwaway working repository
            // pushes its main branch into it.
            seed.Git("push", "-q", remote.Path, "main");
        }

        await NewProjectAsync("Work");
        var target = Path.Combine(_work.Path, "clones");
        _dialogs.Answer<CloneDialogViewModel>(clone =>
        {
            // The file URI of the bare folder serves as the address to clone.
            clone.Urls = new Uri(remote.Path).AbsoluteUri;
            clone.TargetDirectory = target;
            clone.CloneCommand.Execute(null);
            return Task.CompletedTask;
        });
        await Sidebar.CloneCommand.ExecuteAsync(null);

        var clonePath = Path.Combine(target, "origin");
        Assert.True(File.Exists(Path.Combine(clonePath, "a.txt")));
        Assert.Equal(clonePath, Assert.Single(Sidebar.Tree[0].Repositories).Status.RepositoryPath);
    });

    [Fact]
    public void Init_creates_the_repository_and_adds_it_to_the_project() => HeadlessUi.Run(async () =>
    {
        // Author and committer come from the environment so the initial commit needs no git user
        // configuration.
        foreach (var name in new[] { "GIT_AUTHOR_NAME", "GIT_COMMITTER_NAME" })
            Environment.SetEnvironmentVariable(name, "Test User");
        foreach (var email in new[] { "GIT_AUTHOR_EMAIL", "GIT_COMMITTER_EMAIL" })
            Environment.SetEnvironmentVariable(email, "test@example.com");
        await NewProjectAsync("Work");
        var directory = Path.Combine(_work.Path, "fresh");
        _dialogs.Answer<InitRepositoryDialogViewModel>(init =>
        {
            init.Directory = directory;
            init.InitialBranch = "trunk";
            init.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await Sidebar.InitRepositoryCommand.ExecuteAsync(null);

        // Init is expected to write a .gitignore, make one commit titled Initial commit and check
        // out the chosen branch.
        Assert.True(File.Exists(Path.Combine(directory, ".gitignore")));
        Assert.Equal("trunk", GitRepoFixture.Run(directory, "branch", "--show-current").Trim());
        Assert.Equal("Initial commit", GitRepoFixture.Run(directory, "log", "-1", "--format=%s").Trim());
        Assert.Equal(directory, Assert.Single(Sidebar.Tree[0].Repositories).Status.RepositoryPath);
    });

    /// <summary>Lets the UI thread run posted work until the condition holds (at most ten seconds).</summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Two hundred rounds of 50 ms give the ten-second limit; RunJobs runs work posted to the
        // UI thread so the condition can see its results. On timeout the loop just ends and the
        // caller's assertions fail.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
    }

    [Fact]
    public void A_blank_project_name_and_a_folder_that_is_no_repository_are_refused() => HeadlessUi.Run(async () =>
    {
        await NewProjectAsync("Work");
        // PromptRequests[0] is the new-project prompt: its Validate returns an error for
        // whitespace-only text and null for a usable name.
        Assert.NotNull(_dialogs.PromptRequests[0].Validate!("  "));
        Assert.Null(_dialogs.PromptRequests[0].Validate!("Work"));

        // The work folder itself is no repository, so adding it must show one message and leave
        // the project empty.
        _dialogs.Folders.Enqueue(_work.Path);
        await Sidebar.AddRepositoryCommand.ExecuteAsync(Sidebar.Tree[0]);

        Assert.Contains(Loc.Instance.Format("ErrorPathNotRepository", _work.Path), Assert.Single(_dialogs.Messages));
        Assert.Empty(Sidebar.Tree[0].Children);
    });

    [Fact]
    public void Scan_of_a_missing_folder_says_so_and_imports_nothing() => HeadlessUi.Run(async () =>
    {
        // No project exists in this test, and the scan command is run with a null argument.
        var missing = Path.Combine(_work.Path, "missing");
        _dialogs.Answer<ScanDialogViewModel>(async scan =>
        {
            scan.Root = missing;
            await scan.ScanCommand.ExecuteAsync(null);
            Assert.Equal(Loc.Instance.Format("ErrorPathNotRepository", missing), scan.Notice);
            // With nothing found, import stays disabled, so the dialog is cancelled and the tree
            // stays empty.
            Assert.False(scan.ImportCommand.CanExecute(null));
            scan.CancelCommand.Execute(null);
        });
        await Sidebar.ScanFolderCommand.ExecuteAsync(null);

        Assert.Empty(Sidebar.Tree);
    });

    [Fact]
    public void Scan_can_be_stopped_and_two_quick_option_changes_list_each_repository_once() => HeadlessUi.Run(async () =>
    {
        using var one = new GitRepoFixture(path: Path.Combine(_work.Path, "scan", "one"));
        using var two = new GitRepoFixture(path: Path.Combine(_work.Path, "scan", "two"));
        // Built directly rather than through the sidebar, so the test can change options while a
        // scan is running.
        var scan = new ScanDialogViewModel(_services.GetRequiredService<IRepositoryScanner>(), _dialogs, new(), [],
            Path.Combine(_work.Path, "scan"), [], null, Loc.Instance);

        var first = scan.ScanCommand.ExecuteAsync(null);
        Assert.True(scan.ScanCommand.CanExecute(null));
        // Both options change while the first scan runs; the results must still list each
        // repository only once.
        scan.IncludeBare = !scan.IncludeBare;
        scan.FollowSymbolicLinks = !scan.FollowSymbolicLinks;
        await first;
        // Waits until no scan is running, then another 300 ms for late results, before counting.
        do
        {
            await Task.Delay(300);
        }
        while (scan.IsScanning);
        await Task.Delay(300);

        // Order() makes the check independent of the order the scanner finds them in.
        Assert.Equal(["one", "two"], scan.Results.Select(r => r.Name).Order());
    });

    [Fact]
    public void Clone_dialog_refuses_a_bad_depth_and_an_empty_address_list() => HeadlessUi.Run(async () =>
    {
        _dialogs.Answer<CloneDialogViewModel>(clone =>
        {
            // With a target but no address the clone can't start; a non-numeric depth sets Error
            // and keeps it blocked; a depth of 1 lets it run.
            clone.TargetDirectory = _work.Path;
            Assert.False(clone.CloneCommand.CanExecute(null));
            clone.Urls = "file:///srv/repo.git";
            clone.Depth = "abc";
            Assert.NotNull(clone.Error);
            Assert.False(clone.CloneCommand.CanExecute(null));
            clone.Depth = "1";
            Assert.True(clone.CloneCommand.CanExecute(null));
            // Cancelled, so nothing is cloned.
            clone.CancelCommand.Execute(null);
            return Task.CompletedTask;
        });
        await Sidebar.CloneCommand.ExecuteAsync(null);
    });

    [Fact]
    public void Init_dialog_refuses_an_empty_folder_and_a_bad_branch_name() => HeadlessUi.Run(async () =>
    {
        _dialogs.Answer<InitRepositoryDialogViewModel>(init =>
        {
            // A blank folder gives the required-folder message; a branch name with two dots in a
            // row gives an error, since git forbids that in ref names.
            init.Directory = " ";
            Assert.Equal(Loc.Instance.Get("InitDirectoryRequired"), init.Error);
            init.Directory = Path.Combine(_work.Path, "fresh");
            init.InitialBranch = "bad..name";
            Assert.NotNull(init.Error);
            Assert.False(init.AcceptCommand.CanExecute(null));
            init.CancelCommand.Execute(null);
            return Task.CompletedTask;
        });
        await Sidebar.InitRepositoryCommand.ExecuteAsync(null);

        // Cancelling must leave the folder uncreated.
        Assert.False(Directory.Exists(Path.Combine(_work.Path, "fresh")));
    });

    [Fact]
    public void Opening_the_folder_or_a_terminal_without_the_program_is_logged_not_thrown()
    {
        var shell = _services.GetRequiredService<IShellService>();
        var log = _services.GetRequiredService<IOperationLog>();
        // PATH is process-wide, so it is saved and restored in finally; this is why the collection
        // disables parallel runs.
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // No program can be found, as on a machine that lacks a file manager and a terminal.
            Environment.SetEnvironmentVariable("PATH", _work.Path);
            shell.RevealInFileManager(_work.Path);
            shell.OpenTerminal(_work.Path);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Each of the two calls must log one warning naming the path instead of throwing.
        Assert.Equal(2, log.Entries.Count(e => e.Level == OperationLogLevel.Warning && e.Header.Contains(_work.Path)));
    }

    [Fact]
    public void The_scan_clone_and_init_dialogs_have_templates() => HeadlessUi.Run(() =>
    {
        // Each dialog view model must match a DialogHost template that builds a ContentControl
        // whose content is a Grid.
        var host = new MultiGitGui.App.Views.DialogHost();
        object[] dialogs =
        [
            new ScanDialogViewModel(_services.GetRequiredService<IRepositoryScanner>(), _dialogs, new(), [], null, [], null, Loc.Instance),
            new CloneDialogViewModel(_dialogs, "", canAddToProject: false, Loc.Instance),
            new InitRepositoryDialogViewModel(_dialogs, _services.GetRequiredService<IRepositoryMetadataSnapshotCache>(),
                _services.GetRequiredService<IRepositoryOperationScheduler>(), _services.GetRequiredService<IGitQueryService>(),
                [], null, null, Loc.Instance),
        ];

        foreach (var dialog in dialogs)
        {
            var view = Assert.IsType<Avalonia.Controls.ContentControl>(host.DataTemplates.First(t => t.Match(dialog)).Build(dialog));
            Assert.IsType<Avalonia.Controls.Grid>(view.Content);
        }

        // The delegate has no awaits, so it returns a completed task.
        return Task.CompletedTask;
    });

    /// <summary>
    /// Answers the next prompt with the name and runs the new-project command; the tests then find
    /// the project at Tree[0].
    /// </summary>
    private async Task NewProjectAsync(string name)
    {
        _dialogs.Prompts.Enqueue(name);
        await Sidebar.NewProjectCommand.ExecuteAsync(null);
    }
}
