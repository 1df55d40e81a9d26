using GerritStub;
using Microsoft.AspNetCore.Builder;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

/// <summary>
/// The Gerrit stand-in on 127.0.0.1 for one test class: accounts alice, bob and carol (password <c>name-pw</c>), project demo,
/// and a clone of demo as alice with the server's commit-msg hook installed by GerritHookService.
/// </summary>
public class GerritStubHost : IAsyncLifetime
{
    private readonly TempFolder _stubData = new();
    private readonly List<TempFolder> _appData = [];
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    internal GitRepoFixture Clone { get; } = new();

    public string Remote(string user) => BaseUrl.Replace("http://", $"http://{user}:{user}-pw@") + "a/demo";

    public virtual async Task InitializeAsync()
    {
        var options = new StubOptions { DataDir = _stubData.Path };
        options.Accounts.AddRange(["alice:alice-pw", "bob:bob-pw", "carol:carol-pw"]);
        options.Projects.Add("demo");
        _app = await StubServer.StartAsync(options);
        BaseUrl = StubServer.BaseUrl(_app);

        Clone.Git("remote", "add", "origin", Remote("alice"));
        Clone.Git("fetch", "-q", "origin");
        Clone.Git("reset", "-q", "--hard", "origin/main");
        var hook = await new GerritHookService(new LibGitRepositoryFactory(new SettingsStore(Storage()))).InstallAsync(Clone.Path, null, Remote("alice"), CancellationToken.None);
        Assert.True(hook.Succeeded, hook.Message);
    }

    /// <summary>The gateway factory of a program whose settings point at the stand-in as alice, with this password stored.</summary>
    public GerritGatewayFactory Factory(string password = "alice-pw")
    {
        var storage = Storage();
        var settings = new SettingsStore(storage);
        settings.Update(s =>
        {
            s.Gerrit.BaseUrl = BaseUrl;
            s.Gerrit.Username = "alice";
        });
        var credentials = new MachineBoundGerritCredentialStore(storage, new MachineFingerprintProvider());
        Assert.True(credentials.TrySave(password, out var error), error);
        return new GerritGatewayFactory(settings, credentials);
    }

    /// <summary>A fresh data folder for a program's settings and logs.</summary>
    internal StorageLocationService Storage()
    {
        var folder = new TempFolder();
        _appData.Add(folder);
        return StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", folder.Path]));
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        Clone.Dispose();
        _stubData.Dispose();
        _appData.ForEach(f => f.Dispose());
    }
}
