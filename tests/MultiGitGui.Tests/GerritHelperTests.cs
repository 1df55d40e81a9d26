/*
 * Builds the application's service provider over the GerritStubHost fixture's storage, points the
 * Gerrit settings at the fixture's server and logs in as alice through the connection dialog's
 * view model, then drives the helper view model from GerritHelperFactory. RefreshAsync loads the
 * change list that the assertions read. One test swaps IDialogService for ScriptedDialogs so the
 * cherry-pick dialog is answered in code, and another merges a change through the gateway to test
 * the open-only filter.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.Services.Gerrit;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Tests;

/// <summary>The Gerrit helper tab as ServiceRegistration joins it, against the Gerrit stand-in on 127.0.0.1.</summary>
public sealed class GerritHelperTests(GerritStubHost server) : IClassFixture<GerritStubHost>
{
    [Fact]
    public async Task After_connecting_through_the_dialog_the_mine_preset_lists_the_pushed_change()
    {
        // Pushed from wherever the shared clone's HEAD stands, so earlier tests' commits may be
        // under it.
        server.Clone.Write("helper.txt", "helper\n");
        server.Clone.Commit("Helper change");
        server.Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");
        // await using disposes the provider and its services when the test ends.
        await using var services = ServiceRegistration.Build(server.Storage());
        services.GetRequiredService<ISettingsStore>().Update(s => s.Gerrit.BaseUrl = server.BaseUrl);
        var dialog = services.GetRequiredService<DialogViewModelFactory>().GerritConnection();
        dialog.Username = "alice";
        dialog.Token = "alice-pw";
        // The connection is saved before the helper is created and refreshed below.
        dialog.SaveCommand.Execute(null);

        var helper = services.GetRequiredService<GerritHelperFactory>().GetOrCreate();
        await helper.RefreshAsync();

        Assert.Null(helper.ErrorMessage);
        Assert.Contains(helper.Changes, c => c.Subject == "Helper change");
    }

    [Fact]
    public async Task A_change_is_cherry_picked_into_the_workspace_repository_the_dialog_matches_by_remote()
    {
        PushFromMain("picked.txt", "Pick into local");
        using var local = new GitRepoFixture();
        local.Git("remote", "add", "origin", server.Remote("bob"));
        local.Git("fetch", "-q", "origin");
        local.Git("checkout", "-q", "-b", "work", "origin/main");
        var dialogs = new ScriptedDialogs();
        dialogs.Answer<GerritCherryPickDialogViewModel>(dialog =>
        {
            // The scripted answer requires exactly one recommended repository, the local one, then
            // selects and confirms it.
            Assert.Equal(local.Path, Assert.Single(dialog.Recommended).Path);
            dialog.SelectRepositoryCommand.Execute(dialog.Recommended[0]);
            dialog.ConfirmCommand.Execute(null);
            return Task.CompletedTask;
        });
        await using var services = ServiceRegistration.Build(server.Storage(), s => s.AddSingleton<IDialogService>(dialogs));
        ConnectAsAlice(services);
        // The workspace must hold the local repository, or the dialog has nothing to recommend.
        services.GetRequiredService<IWorkspaceStore>().Update(w => w.Projects.Add(new Project { Name = "demo", Repositories = { new RepositoryEntry { Path = local.Path } } }));
        var helper = services.GetRequiredService<GerritHelperFactory>().GetOrCreate();
        await helper.RefreshAsync();

        await helper.CherryPickCommand.ExecuteAsync(helper.Changes.First(c => c.Subject == "Pick into local"));

        Assert.Equal("Pick into local", local.Git("log", "-1", "--format=%s").Trim());
        Assert.True(File.Exists(Path.Combine(local.Path, "picked.txt")));
    }

    [Fact]
    public async Task Turning_the_open_only_filter_off_lets_a_typed_query_list_a_merged_change()
    {
        PushFromMain("merged.txt", "Merged change");
        await using var services = ServiceRegistration.Build(server.Storage());
        ConnectAsAlice(services);
        var helper = services.GetRequiredService<GerritHelperFactory>().GetOrCreate();
        await helper.RefreshAsync();
        var number = helper.Changes.First(c => c.Subject == "Merged change").Number;
        var gateway = services.GetRequiredService<IGerritGatewayFactory>().CreateIfConfigured()!;
        // Code-Review +2 then submit turns the change MERGED through the gateway, outside the
        // helper.
        await gateway.PostReviewAsync(number, "current", new GerritReviewInput { Labels = new() { ["Code-Review"] = 2 } }, CancellationToken.None);
        await gateway.SubmitChangeAsync(number, CancellationToken.None);

        // Switches the list to the custom query entry so CustomQuery is used.
        helper.SelectedQueryItem = helper.QueryListItems.Single(i => i.IsCustomQuery);
        helper.CustomQuery = "status:merged";
        await helper.RefreshAsync();
        // ToList copies the rows, because the next refresh replaces Changes.
        var openOnly = helper.Changes.ToList();
        // With the filter on, the preset tests show a custom query gets "is:open" in front, which
        // hides the merged change.
        helper.OnlyOpenChanges = false;
        await helper.RefreshAsync();

        Assert.DoesNotContain(openOnly, c => c.Number == number);
        Assert.Null(helper.ErrorMessage);
        Assert.Contains(helper.Changes, c => c.Number == number);
    }

    /// <summary>A commit on the server's main pushed for review.</summary>
    private void PushFromMain(string file, string subject)
    {
        // Resets main to origin/main so each push is based on the server's current main.
        server.Clone.Git("checkout", "-q", "-B", "main", "origin/main");
        server.Clone.Write(file, file + "\n");
        server.Clone.Commit(subject);
        server.Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");
    }

    /// <summary>The program pointed at the stand-in and connected as alice through the connection dialog.</summary>
    private void ConnectAsAlice(IServiceProvider services)
    {
        services.GetRequiredService<ISettingsStore>().Update(s => s.Gerrit.BaseUrl = server.BaseUrl);
        var connection = services.GetRequiredService<DialogViewModelFactory>().GerritConnection();
        (connection.Username, connection.Token) = ("alice", "alice-pw");
        connection.SaveCommand.Execute(null);
    }
}
