/*
 * Builds the real service container over a temp data folder, with a git repository holding one
 * commit of readme.txt and src/app.txt, and resolves screens and dialogs from it. Scope wraps the
 * repository in a RepositoryStatusViewModel row inside a RepositoryScope, the form in which
 * screens are given their repository. The tests cover the shell's wiring, the Files listing, a git
 * command in the terminal, and the clean path from preview to removal.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>The program's screens and dialogs as ServiceRegistration joins them, on a temp data folder.</summary>
public sealed class ProgramViewModelTests : IAsyncLifetime
{
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _repo = new();
    private readonly ServiceProvider _services;

    public ProgramViewModelTests()
    {
        _services = ServiceRegistration.Build(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])));
        _repo.Write("readme.txt", "hello\n");
        _repo.Write("src/app.txt", "app\n");
        _repo.Commit("first");
    }

    /// <summary>
    /// There is nothing to set up asynchronously; IAsyncLifetime is implemented for DisposeAsync.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Some singletons only dispose asynchronously, so the container must too.</summary>
    public async Task DisposeAsync()
    {
        // The container goes first so its services are stopped before the repository and data
        // folders they point at are deleted.
        await _services.DisposeAsync();
        _repo.Dispose();
        _data.Dispose();
    }

    [Fact]
    public void The_container_builds_and_gives_the_shell_its_screens()
    {
        var shell = _services.GetRequiredService<MainWindowViewModel>();

        // Assert.Same shows the shell receives the same FilesViewModel and TerminalPanelViewModel
        // instances the container hands out.
        Assert.Same(_services.GetRequiredService<FilesViewModel>(), shell.Files);
        Assert.Same(_services.GetRequiredService<TerminalPanelViewModel>(), shell.Terminal);
    }

    [Fact]
    public async Task Files_lists_the_repository_folders_first_without_the_git_folder()
    {
        var files = _services.GetRequiredService<FilesViewModel>();
        files.SetScope(Scope());

        await files.ReloadAsync();

        // Folders come before files, and .git is left out even though it is a folder at the root.
        Assert.Equal(["src", "readme.txt"], files.VisibleNodes.Select(n => n.Name));
    }

    [Fact]
    public async Task The_terminal_runs_git_status_in_the_selected_repository()
    {
        // An untracked file, which git status --short prints with the "??" prefix.
        _repo.Write("new.txt", "x");
        var terminal = _services.GetRequiredService<TerminalPanelViewModel>();
        terminal.SetRepository(Scope().SingleRepository);
        terminal.CommandText = "git status --short";

        await terminal.RunCommand.ExecuteAsync(null);

        Assert.Contains("?? new.txt", terminal.Output);
    }

    [Fact]
    public async Task Clean_previews_an_untracked_file_and_the_clean_removes_it()
    {
        _repo.Write("junk.tmp", "x");
        var target = Scope().SingleRepository!.ToTarget();
        var dialog = _services.GetRequiredService<DialogViewModelFactory>().Clean(
            _services.GetRequiredService<IGitQueryService>(), [target], _services.GetRequiredService<ILocalizationService>());
        // The dialog reports its choice through Completed instead of returning it; DeleteCommand
        // is expected to fire it with a CleanResult.
        CleanResult? result = null;
        dialog.Completed = r => result = r as CleanResult;

        await dialog.PreviewCommand.ExecuteAsync(null);
        Assert.Equal(["junk.tmp"], dialog.Candidates.Select(c => c.Path));
        dialog.DeleteCommand.Execute(null);
        // The dialog only chooses paths; the removal runs through RepositoryOperationsService,
        // with the request narrowed to this repository's chosen paths.
        var summary = await _services.GetRequiredService<RepositoryOperationsService>().CleanAsync(
            [target], result!.Request with { Paths = result.PathsByRepository[target.RepositoryPath] }, null, CancellationToken.None);

        Assert.False(summary.HasProblems);
        Assert.False(File.Exists(Path.Combine(_repo.Path, "junk.tmp")));
        // readme.txt is tracked, so the clean must leave it in place.
        Assert.True(File.Exists(Path.Combine(_repo.Path, "readme.txt")));
    }

    private RepositoryScope Scope()
    {
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = _repo.Path }, "project",
            _services.GetRequiredService<ILocalizationService>());
        return new RepositoryScope { Repositories = [row], PrimaryRepository = row };
    }
}
