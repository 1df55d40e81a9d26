/*
 * Drives the refs tab's branch, remote, tag, stash, submodule, worktree, LFS and sparse-checkout
 * jobs through RefsViewModel against real git. The constructor commits three files, pushes main to
 * a bare remote as origin and builds the container with ScriptedDialogs as the dialog service. It
 * then gives RefsViewModel a one-repository scope. Text prompts are answered in order from the
 * Prompts queue, so each test enqueues exactly the answers a command will ask for before running
 * it. Dialogs with their own view models are answered by Answer callbacks. Commands act on the
 * Selected property set just before them, and tests look an item up again before selecting it
 * after a job.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The refs tab's jobs through RefsViewModel and its dialogs' view models, as ServiceRegistration.Build
/// joins them on a temp data folder, against a clone of a bare remote.
/// </summary>
public sealed class RefsJobsTests : IDisposable
{
    private readonly TempFolder _data = new();
    /// <summary>
    /// A bare remote accepts pushes to main, which git would refuse for a checked-out branch in a
    /// normal repository.
    /// </summary>
    private readonly GitRepoFixture _remote = new(bare: true);
    private readonly GitRepoFixture _repo = new();
    private readonly ScriptedDialogs _dialogs = new();
    private readonly ServiceProvider _services;
    private readonly RefsViewModel _refs;

    public RefsJobsTests()
    {
        _repo.Write("readme.txt", "hello\n");
        _repo.Write("docs/d.txt", "d\n");
        _repo.Write("src/s.txt", "s\n");
        _repo.Commit("first");
        _repo.Git("remote", "add", "origin", _remote.Path);
        // -u makes origin/main the upstream of main.
        _repo.Git("push", "-q", "-u", "origin", "main");

        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        _services = ServiceRegistration.Build(storage, services => services.AddSingleton<IDialogService>(_dialogs));
        _refs = _services.GetRequiredService<RefsViewModel>();
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = _repo.Path }, "project",
            _services.GetRequiredService<ILocalizationService>());
        // The scope is set once here and shared by every test in the instance.
        _refs.SetScope(new RepositoryScope { Repositories = [row], PrimaryRepository = row });
    }

    public void Dispose()
    {
        // The container goes first so its services stop before the folders are deleted.
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _repo.Dispose();
        _remote.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Branches_are_created_renamed_given_an_upstream_listed_ahead_and_deleted_local_and_remote()
    {
        // Loads the lists before the commands read from them.
        await _refs.ReloadLocalAsync();
        // The answer to the name prompt; creating the branch also checks it out, as the
        // current-branch check shows.
        _dialogs.Prompts.Enqueue("topic");
        await _refs.CreateBranchCommand.ExecuteAsync(null);
        Assert.Equal("topic", _repo.Git("branch", "--show-current").Trim());

        // The rename acts on the selected branch, which here is also the current one.
        _refs.SelectedLocalBranch = Branch("topic");
        _dialogs.Prompts.Enqueue("topic2");
        await _refs.RenameBranchCommand.ExecuteAsync(null);
        // One commit on topic2 only, so against origin/main it is 1 ahead and 0 behind.
        _repo.Write("more.txt", "x");
        _repo.Commit("ahead");
        _refs.SelectedLocalBranch = Branch("topic2");
        _dialogs.Prompts.Enqueue("origin/main");
        await _refs.SetUpstreamCommand.ExecuteAsync(null);
        Assert.Equal(("origin/main", 1, 0), (Branch("topic2").Upstream, Branch("topic2").Ahead, Branch("topic2").Behind));

        // main is checked out first because git refuses to delete the branch that is checked out.
        _refs.SelectedLocalBranch = Branch("main");
        await _refs.CheckoutBranchCommand.ExecuteAsync(null);
        _refs.SelectedLocalBranch = Branch("topic2");
        await _refs.DeleteBranchCommand.ExecuteAsync(null);
        Assert.Equal("main", _repo.Git("branch", "--format=%(refname:short)").Trim());

        // A second remote branch is made directly with git, then reloaded so the tab lists
        // origin/gone.
        _repo.Git("push", "-q", "origin", "main:gone");
        await _refs.ReloadLocalAsync();
        _refs.SelectedRemoteBranch = _refs.RemoteBranches.Single(b => b.Name == "origin/gone");
        await _refs.DeleteRemoteBranchCommand.ExecuteAsync(null);
        // The remote delete reaches the bare remote, which is left with main only.
        Assert.Equal("main", _remote.Git("branch", "--format=%(refname:short)").Trim());
    }

    /// <summary>
    /// Each name breaks a git ref-name rule: a ".." sequence, a space, a leading dash, or a ".lock"
    /// ending.
    /// </summary>
    [Theory]
    [InlineData("bad..name")]
    [InlineData("with space")]
    [InlineData("-leading")]
    [InlineData("ends.lock")]
    public void An_invalid_branch_name_is_refused(string name) =>
        Assert.False(GitValidation.ValidateBranchName(name).IsValid);

    [Fact]
    public async Task Remotes_are_added_renamed_given_a_url_and_removed()
    {
        await _refs.ReloadLocalAsync();
        // AddRemote takes two answers in order: the name, then the URL.
        _dialogs.Prompts.Enqueue("backup");
        _dialogs.Prompts.Enqueue(_remote.Path);
        await _refs.AddRemoteCommand.ExecuteAsync(null);
        _refs.SelectedRemote = _refs.Remotes.Single(r => r.Name == "backup");
        _dialogs.Prompts.Enqueue("mirror");
        await _refs.RenameRemoteCommand.ExecuteAsync(null);
        _refs.SelectedRemote = _refs.Remotes.Single(r => r.Name == "mirror");
        // The URL need not exist, since only the remote's configuration changes.
        _dialogs.Prompts.Enqueue("/elsewhere.git");
        await _refs.EditRemoteUrlCommand.ExecuteAsync(null);
        Assert.Equal("/elsewhere.git", _repo.Git("remote", "get-url", "mirror").Trim());

        _refs.SelectedRemote = _refs.Remotes.Single(r => r.Name == "mirror");
        await _refs.RemoveRemoteCommand.ExecuteAsync(null);
        // Only origin remains, since backup was renamed to mirror and then removed.
        Assert.Equal(["origin"], _refs.Remotes.Select(r => r.Name));
    }

    [Fact]
    public async Task Tags_are_created_lightweight_and_annotated_pushed_and_deleted()
    {
        await _refs.ReloadLocalAsync();
        // Each tag takes a name, then a message; the empty message makes v0 lightweight, and
        // "Release one" makes v1 annotated.
        _dialogs.Prompts.Enqueue("v0");
        _dialogs.Prompts.Enqueue("");
        await _refs.CreateTagCommand.ExecuteAsync(null);
        _dialogs.Prompts.Enqueue("v1");
        _dialogs.Prompts.Enqueue("Release one");
        await _refs.CreateTagCommand.ExecuteAsync(null);
        // for-each-ref lists v0 then v1, reporting "commit" for the lightweight tag and "tag" for
        // the annotated one; line endings are joined into one line.
        Assert.Equal("commit tag", _repo.Git("for-each-ref", "--format=%(objecttype)", "refs/tags").ReplaceLineEndings(" ").Trim());
        _refs.SelectedTag = _refs.Tags.Single(t => t.Name == "v1");
        await _refs.PushTagCommand.ExecuteAsync(null);
        // Only the selected tag, v1, is pushed.
        Assert.Equal("v1", _remote.Git("tag").Trim());

        // SelectedTag is still v1, so v1 is deleted locally and only v0 remains.
        await _refs.DeleteTagCommand.ExecuteAsync(null);
        Assert.Equal("v0", _repo.Git("tag").Trim());
    }

    [Fact]
    public async Task Stashes_are_listed_applied_popped_and_dropped()
    {
        _repo.Write("readme.txt", "changed\n");
        // The stash is made outside the app and then reloaded; git's default stash message starts
        // with "WIP on" and the branch.
        _repo.Git("stash", "-q");
        await _refs.ReloadLocalAsync();
        Assert.StartsWith("WIP on main", Assert.Single(_refs.Stashes).Message);

        _refs.SelectedStash = _refs.Stashes[0];
        // Apply restores the change but keeps the entry, so it can still be popped below.
        await _refs.ApplyStashCommand.ExecuteAsync(null);
        Assert.Equal("changed\n", File.ReadAllText(Path.Combine(_repo.Path, "readme.txt")));
        // Discards the applied change so the pop can apply cleanly.
        _repo.Git("checkout", "--", "readme.txt");
        _refs.SelectedStash = _refs.Stashes[0];
        await _refs.PopStashCommand.ExecuteAsync(null);
        // Pop applies the change and removes the entry, leaving the stash list empty.
        Assert.Empty(_repo.Git("stash", "list"));

        // The popped change is stashed again to give drop an entry; drop removes it without
        // applying it.
        _repo.Git("stash", "-q");
        await _refs.ReloadLocalAsync();
        _refs.SelectedStash = _refs.Stashes[0];
        await _refs.DropStashCommand.ExecuteAsync(null);
        Assert.Empty(_refs.Stashes);
    }

    [Fact]
    public async Task A_submodule_is_added_through_its_dialog_given_a_branch_synced_and_deinitialized()
    {
        using var sub = new GitRepoFixture();
        sub.Write("s.txt", "s");
        sub.Commit("sub");
        // The callback fills the add-submodule dialog with the local sub repository and accepts it
        // when the command shows it.
        _dialogs.Answer<AddSubmoduleDialogViewModel>(dialog =>
        {
            dialog.Url = sub.Path;
            dialog.Path = "libs/sub";
            dialog.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _refs.AddSubmoduleCommand.ExecuteAsync(null);
        Assert.Equal("libs/sub", Assert.Single(_refs.Submodules).Path);

        _refs.SelectedSubmodule = _refs.Submodules[0];
        _dialogs.Prompts.Enqueue("main");
        await _refs.SetSelectedSubmoduleBranchCommand.ExecuteAsync(null);
        // The branch is stored in .gitmodules under the submodule's path.
        Assert.Equal("main", _repo.Git("config", "-f", ".gitmodules", "submodule.libs/sub.branch").Trim());
        await _refs.SyncSelectedSubmoduleCommand.ExecuteAsync(null);
        // Looked up again from the list after the sync.
        _refs.SelectedSubmodule = _refs.Submodules[0];
        await _refs.DeinitSelectedSubmoduleCommand.ExecuteAsync(null);
        // Deinit empties the submodule's folder, and update checks its files out again.
        Assert.False(File.Exists(Path.Combine(_repo.Path, "libs", "sub", "s.txt")));
        await _refs.UpdateSubmodulesCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(_repo.Path, "libs", "sub", "s.txt")));
    }

    [Fact]
    public async Task A_worktree_is_added_through_its_dialog_moved_locked_unlocked_removed_and_pruned()
    {
        // The worktree is created under the data folder, outside the repository.
        var path = Path.Combine(_data.Path, "wt");
        _dialogs.Answer<AddWorktreeDialogViewModel>(dialog =>
        {
            dialog.WorktreePath = path;
            dialog.Branch = "wt-branch";
            dialog.AcceptCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _refs.AddWorktreeCommand.ExecuteAsync(null);
        Assert.Contains(_refs.Worktrees, w => w.Branch == "wt-branch");
        _refs.SelectedWorktree = _refs.Worktrees.Single(w => !w.IsMain);
        // The next prompt answer is the move's destination, and path now points there for the
        // checks below.
        path = Path.Combine(_data.Path, "wt2");
        _dialogs.Prompts.Enqueue(path);
        await _refs.MoveWorktreeCommand.ExecuteAsync(null);
        // readme.txt in the new folder shows the whole worktree moved.
        Assert.True(File.Exists(Path.Combine(path, "readme.txt")));

        _refs.SelectedWorktree = _refs.Worktrees.Single(w => !w.IsMain);
        // Unlocked again before removal, since git refuses to remove a locked worktree without
        // forcing.
        await _refs.LockWorktreeCommand.ExecuteAsync(null);
        Assert.True(_refs.Worktrees.Single(w => !w.IsMain).IsLocked);
        _refs.SelectedWorktree = _refs.Worktrees.Single(w => !w.IsMain);
        await _refs.UnlockWorktreeCommand.ExecuteAsync(null);
        _refs.SelectedWorktree = _refs.Worktrees.Single(w => !w.IsMain);
        await _refs.RemoveWorktreeCommand.ExecuteAsync(null);
        // The moved folder is gone after the removal.
        Assert.False(Directory.Exists(path));
        await _refs.PruneWorktreesCommand.ExecuteAsync(null);
        // After pruning, only the main worktree is listed.
        Assert.Single(_refs.Worktrees);
    }

    [Fact]
    public async Task Lfs_tracks_and_untracks_a_pattern_and_pulls_and_prunes()
    {
        // Needs git-lfs installed on the machine, which LfsInstalled reports.
        await _refs.RefreshLfsCommand.ExecuteAsync(null);
        Assert.True(_refs.LfsInstalled);
        _dialogs.Prompts.Enqueue("*.bin");
        // Tracking writes the pattern with the lfs filter into .gitattributes, and LfsEnabled
        // turns true once a pattern is tracked.
        await _refs.TrackLfsPatternCommand.ExecuteAsync(null);
        Assert.Contains("*.bin filter=lfs", File.ReadAllText(Path.Combine(_repo.Path, ".gitattributes")));
        Assert.True(_refs.LfsEnabled);

        _refs.SelectedLfsPattern = _refs.LfsPatterns.Single(p => p.Pattern == "*.bin");
        await _refs.UntrackLfsPatternCommand.ExecuteAsync(null);
        Assert.DoesNotContain("*.bin", File.ReadAllText(Path.Combine(_repo.Path, ".gitattributes")));
        // Pull and prune run with nothing stored in LFS; an empty Messages list means neither job
        // showed a message dialog.
        await _refs.PullLfsCommand.ExecuteAsync(null);
        await _refs.PruneLfsCommand.ExecuteAsync(null);
        Assert.Empty(_dialogs.Messages);
    }

    [Fact]
    public async Task Sparse_checkout_is_set_to_a_folder_through_its_dialog_and_disabled()
    {
        _dialogs.Answer<SparseCheckoutDialogViewModel>(dialog =>
        {
            // The folder is added to the pattern list before Apply, and applying with docs alone
            // removes src from the working tree.
            dialog.NewPattern = "docs";
            dialog.AddPatternCommand.Execute(null);
            dialog.ApplyCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _refs.OpenSparseCheckoutCommand.ExecuteAsync(null);
        Assert.Equal("docs", _repo.Git("sparse-checkout", "list").Trim());
        Assert.False(Directory.Exists(Path.Combine(_repo.Path, "src")));

        _dialogs.Answer<SparseCheckoutDialogViewModel>(dialog =>
        {
            // Disable brings back the full checkout, src included.
            dialog.DisableCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _refs.OpenSparseCheckoutCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(_repo.Path, "src", "s.txt")));
    }

    [Fact]
    public async Task Sparse_checkout_dialog_applied_with_no_pattern_leaves_the_folders_checked_out()
    {
        // Applying with an empty pattern list must not narrow the checkout.
        _dialogs.Answer<SparseCheckoutDialogViewModel>(dialog =>
        {
            dialog.ApplyCommand.Execute(null);
            return Task.CompletedTask;
        });
        await _refs.OpenSparseCheckoutCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(_repo.Path, "src", "s.txt")));
    }

    /// <summary>
    /// Looked up by name in the current list on each call, so it returns the entry from the latest
    /// reload.
    /// </summary>
    private BranchInfo Branch(string name) => _refs.LocalBranches.Single(b => b.Name == name);
}
