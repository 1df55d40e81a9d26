using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.Services.Gerrit;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Tests;

/// <summary>The Gerrit helper tab as ServiceRegistration joins it, against the Gerrit stand-in on 127.0.0.1.</summary>
public sealed class GerritHelperTests(GerritStubHost server) : IClassFixture<GerritStubHost>
{
    [Fact]
    public async Task After_connecting_through_the_dialog_the_mine_preset_lists_the_pushed_change()
    {
        server.Clone.Write("helper.txt", "helper\n");
        server.Clone.Commit("Helper change");
        server.Clone.Git("push", "-q", "origin", "HEAD:refs/for/main");
        await using var services = ServiceRegistration.Build(server.Storage());
        services.GetRequiredService<ISettingsStore>().Update(s => s.Gerrit.BaseUrl = server.BaseUrl);
        var dialog = services.GetRequiredService<DialogViewModelFactory>().GerritConnection();
        dialog.Username = "alice";
        dialog.Token = "alice-pw";
        dialog.SaveCommand.Execute(null);

        var helper = services.GetRequiredService<GerritHelperFactory>().GetOrCreate();
        await helper.RefreshAsync();

        Assert.Null(helper.ErrorMessage);
        Assert.Contains(helper.Changes, c => c.Subject == "Helper change");
    }
}
