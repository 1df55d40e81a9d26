using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

/// <summary>
/// The workspace jobs (projects, scan, clone, init, overview) through the view models as
/// ServiceRegistration joins them on a temp data folder. The user's side of each dialog comes from
/// <see cref="ScriptedDialogs"/>, which works the real dialog view models.
/// </summary>
public sealed class WorkspaceJobsTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly TempFolder _work = new();
    private readonly ScriptedDialogs _dialogs = new();
    private ServiceProvider _services;

    public WorkspaceJobsTests() => _services = Start();

    public void Dispose()
    {
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _work.Dispose();
        _data.Dispose();
    }

    private ServiceProvider Start() => ServiceRegistration.Build(
        StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])),
        services => services.AddSingleton<IDialogService>(_dialogs));

    private MainWindowViewModel Main => _services.GetRequiredService<MainWindowViewModel>();

    private WorkspaceSidebarViewModel Sidebar => Main.Sidebar;

    [Fact]
    public void Project_rename_is_saved_and_found_after_a_restart() => HeadlessUi.Run(async () =>
    {
        await NewProjectAsync("Work");
        _dialogs.Prompts.Enqueue("Renamed");
        await Sidebar.RenameSelectedCommand.ExecuteAsync(Sidebar.Tree[0]);

        await _services.DisposeAsync();
        _services = Start();
        Sidebar.BuildTree();

        Assert.Equal("Renamed", Assert.Single(Sidebar.Tree).Name);
    });

    [Fact]
    public void Scan_adds_the_chosen_repositories_and_the_overview_lists_them() => HeadlessUi.Run(async () =>
    {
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
            scan.Results.Single(r => r.Name == "other").IsChecked = false;
            scan.ImportCommand.Execute(null);
        });
        await Sidebar.ScanFolderCommand.ExecuteAsync(Sidebar.Tree[0]);

        var repository = Assert.Single(Sidebar.Tree[0].Children);
        Assert.Equal("outer", repository.Name);
        Assert.Equal("inner", Assert.Single(repository.Children).Name);
        Assert.Equal(["outer", "inner"], Main.Overview.Rows.Select(r => r.DisplayName));
    });

    [Fact]
    public void Overview_shows_branch_and_changes_after_a_refresh() => HeadlessUi.Run(async () =>
    {
        using var repo = new GitRepoFixture(path: Path.Combine(_work.Path, "repo"));
        repo.Write("a.txt", "one\n");
        repo.Commit("first");
        repo.Git("checkout", "-q", "-b", "topic");
        await NewProjectAsync("Work");
        Sidebar.AddRepositoryPath(repo.Path);

        repo.Write("a.txt", "changed\n");
        await Main.RefreshCommand.ExecuteAsync(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var row = Assert.Single(Main.Overview.Rows);
        Assert.Equal("topic", row.BranchLabel);
        Assert.Equal(1, row.UnstagedCount);
    });

    [Fact]
    public void Clone_creates_the_repository_and_adds_it_to_the_project() => HeadlessUi.Run(async () =>
    {
        using var remote = new GitRepoFixture(bare: true, path: Path.Combine(_work.Path, "origin.git"));
        using (var seed = new GitRepoFixture())
        {
            seed.Write("a.txt", "one\n");
            seed.Commit("seed");
            seed.Git("push", "-q", remote.Path, "main");
        }

        await NewProjectAsync("Work");
        var target = Path.Combine(_work.Path, "clones");
        _dialogs.Answer<CloneDialogViewModel>(clone =>
        {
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

        Assert.True(File.Exists(Path.Combine(directory, ".gitignore")));
        Assert.Equal("trunk", GitRepoFixture.Run(directory, "branch", "--show-current").Trim());
        Assert.Equal("Initial commit", GitRepoFixture.Run(directory, "log", "-1", "--format=%s").Trim());
        Assert.Equal(directory, Assert.Single(Sidebar.Tree[0].Repositories).Status.RepositoryPath);
    });

    private async Task NewProjectAsync(string name)
    {
        _dialogs.Prompts.Enqueue(name);
        await Sidebar.NewProjectCommand.ExecuteAsync(null);
    }
}
