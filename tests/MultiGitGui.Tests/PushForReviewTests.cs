/*
 * Pushes for review through RepositoryOperationsController, with ScriptedDialogs as the dialog
 * service; its Next callback receives the push dialog and drives it. Each test first turns a fresh
 * repository into a copy of the server's main for user "alice" by adding origin, fetching and
 * resetting to origin/main. It then attaches a one-repository scope to the controller. The first
 * test checks the resulting changes by querying the server; the second checks that a saved target
 * branch survives a preview refresh.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// Push for review from the push dialog (RepositoryOperationsController and PushDialogViewModel as ServiceRegistration.Build
/// joins them) against the Gerrit stand-in, in a clone that gets the server's commit-msg hook from the dialog.
/// </summary>
public sealed class PushForReviewTests(GerritStubHost stub) : IClassFixture<GerritStubHost>
{
    [Fact]
    public async Task Two_commits_pushed_for_review_after_the_dialog_installs_the_hook_become_changes_with_its_options()
    {
        using var repo = new GitRepoFixture();
        // Making the fresh repository match origin/main means later commits sit directly on the
        // server's branch.
        repo.Git("remote", "add", "origin", stub.Remote("alice"));
        repo.Git("fetch", "-q", "origin");
        repo.Git("reset", "-q", "--hard", "origin/main");
        var dialogs = new ScriptedDialogs();
        // Registering IDialogService after the default registrations makes the container resolve
        // the scripted dialogs.
        await using var services = ServiceRegistration.Build(stub.Storage(), s => s.AddSingleton<IDialogService>(dialogs));
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = repo.Path }, "demo", services.GetRequiredService<ILocalizationService>());
        var controller = services.GetRequiredService<RepositoryOperationsController>();
        // The scope is built fresh from the same row each time the controller asks for it.
        controller.Attach(() => new RepositoryScope { Repositories = [row], PrimaryRepository = row }, name => name);

        // The callback runs while PushCommand awaits the dialog, so everything below happens
        // inside the open push dialog.
        dialogs.Next<PushDialogViewModel>(async push =>
        {
            push.IsReviewMode = true;
            await push.RefreshPreviewCommand.ExecuteAsync(null);
            // The hook is installed before the two commits, so git runs the commit-msg hook on
            // both of them.
            await push.InstallHooksCommand.ExecuteAsync(null);
            repo.Write("one.txt", "1\n");
            repo.Commit("First for review");
            repo.Write("two.txt", "2\n");
            repo.Commit("Second for review");
            // Refreshed again so the preview includes the two new commits.
            await push.RefreshPreviewCommand.ExecuteAsync(null);
            (push.Topic, push.Reviewers, push.CarbonCopies, push.Hashtags, push.WorkInProgress) = ("two-step", "bob", "carol", "dialog", true);
            await push.PushCommand.ExecuteAsync(null);
        });
        await controller.PushCommand.ExecuteAsync(null);

        var found = await stub.Factory().CreateIfConfigured()!.QueryChangesAsync("topic:two-step hashtag:dialog is:wip reviewer:bob cc:carol", 0, CancellationToken.None);
        // Subjects are sorted so the check does not depend on the server's result order.
        Assert.Equal(["First for review", "Second for review"], found.Changes.Select(c => c.Subject).Order());
    }

    [Fact]
    public async Task A_restored_target_branch_is_kept_when_the_remote_branches_load_for_a_specific_branch()
    {
        using var repo = new GitRepoFixture();
        repo.Git("remote", "add", "origin", stub.Remote("alice"));
        repo.Git("fetch", "-q", "origin");
        repo.Git("reset", "-q", "--hard", "origin/main");
        var dialogs = new ScriptedDialogs();
        await using var services = ServiceRegistration.Build(stub.Storage(), s => s.AddSingleton<IDialogService>(dialogs));
        // The saved last-used target branch is the value the dialog is expected to restore.
        services.GetRequiredService<ISettingsStore>().Update(s => s.Push.LastUsed.TargetBranch = "release");
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = repo.Path }, "demo", services.GetRequiredService<ILocalizationService>());
        var controller = services.GetRequiredService<RepositoryOperationsController>();
        controller.Attach(() => new RepositoryScope { Repositories = [row], PrimaryRepository = row }, name => name);

        dialogs.Next<PushDialogViewModel>(async push =>
        {
            // Choosing a specific branch makes the dialog load the remote branches, and the
            // restored "release" must survive that load.
            push.SelectedTargetSource = push.TargetSourceOptions.Single(o => o.Value == PushTargetSource.SpecificBranch);
            await push.RefreshPreviewCommand.ExecuteAsync(null);
            Assert.Equal("release", push.TargetBranch);
            // Cancelling lets PushCommand return without pushing.
            push.RequestCancel();
        });
        await controller.PushCommand.ExecuteAsync(null);
    }
}
