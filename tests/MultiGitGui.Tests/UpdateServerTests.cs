/*
 * Runs the update stub as a separate dotnet process that serves the release folders these tests
 * write, and connects the program's update and feedback code to it. StartStub launches the stub,
 * reads its port from the first line of its output and returns an HttpClient whose handler dials
 * that port and trusts only the certificate the stub writes out. Release writes installer files
 * into the shared releases folder, which the running stub serves. Container builds the program's
 * services with that client and a launcher that records the paths it is given instead of running
 * them. Dispose disposes the last container built, stops the stub and removes the temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Markdown;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Update;

namespace MultiGitGui.Tests;

/// <summary>
/// Update check, download and feedback through the update and feedback dialogs as ServiceRegistration.Build joins
/// them (and UpdateClient alone for the download's error paths), with one HttpClient made as ServiceRegistration
/// makes it (https://updates.example/, no timeout), against stubs/update started on a free loopback port. The handler connects updates.example to the stub and trusts only the stub's certificate, as the
/// hosts file and SSL_CERT_FILE do for a run.
/// </summary>
public sealed class UpdateServerTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly string _releases;
    private readonly StorageLocationService _storage;
    /// <summary>
    /// Filled by RecordingLauncher; the first test expects exactly one path.
    /// </summary>
    private readonly List<string> _launched = [];
    private Process? _stub;
    /// <summary>
    /// Holds only the most recent container so that Dispose can release it.
    /// </summary>
    private ServiceProvider? _services;

    public UpdateServerTests()
    {
        _releases = Directory.CreateDirectory(Path.Combine(_temp.Path, "releases")).FullName;
        _storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", Path.Combine(_temp.Path, "data")]));
    }

    public void Dispose()
    {
        // Dispose is synchronous, so the container's asynchronous disposal is waited on here.
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _stub?.Kill();
        _stub?.WaitForExit();
        _temp.Dispose();
    }

    [Fact]
    public async Task The_update_dialog_finds_a_newer_release_and_hands_the_verified_download_to_the_installer()
    {
        // Only 0.9.0 exists at first, and the dialog must report up to date; 1.2.0 is then added
        // to the same folder without restarting the stub, so the next check must find it.
        Release("0.9.0", 1000);
        var services = Container(StartStub());
        var upToDate = await OpenUpdateDialogAsync(services);
        Assert.Equal(UpdateDialogState.UpToDate, upToDate.State);

        var installer = Release("1.2.0", 300_000);
        File.WriteAllText(Path.Combine(_releases, "1.2.0", "changelog.md"), "# 1.2.0\n- faster status\n");
        var dialog = await OpenUpdateDialogAsync(services);
        Assert.Equal(UpdateDialogState.Available, dialog.State);
        // The changelog loads after the state is set, hence the wait; "# 1.2.0" becomes block 0
        // and the bullet becomes block 1, with a single inline.
        await WaitAsync(() => dialog.Changelog.Count == 2);
        Assert.Equal("faster status", Assert.Single(Assert.IsType<MarkdownBulletBlock>(dialog.Changelog[1]).Inlines).Text);

        await dialog.DownloadAndInstallCommand.ExecuteAsync(null);

        Assert.Null(dialog.ErrorMessage);
        // A byte-for-byte comparison shows that the file handed to the installer is the complete
        // download.
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Assert.Single(_launched)));
        // Progress reports arrive on the thread pool, not necessarily in order.
        await WaitAsync(() => services.GetRequiredService<UpdateCoordinator>().DownloadedBytes > 0);
    }

    [Fact]
    public async Task A_corrupted_download_is_refused()
    {
        var installer = Release("1.2.0", 50_000);
        var client = new UpdateClient(StartStub(), _storage);
        var manifest = await client.GetLatestAsync(default);
        // The manifest was read before this overwrite, so the served bytes, still 50,000 long, no
        // longer match its SHA-256 and the download must fail and leave no file in the cache's
        // updates folder.
        File.WriteAllBytes(installer, new byte[50_000]);

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadInstallerAsync(manifest.Installer, null, default));
        Assert.Contains("SHA-256", refused.Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(_storage.EnsureDirectory(StorageCategory.Cache), "updates")));
    }

    [Fact]
    public async Task The_installer_is_put_together_from_parts_when_its_direct_url_is_missing()
    {
        var installer = Release("1.2.0", 50_000);
        var http = StartStub("--chunk-size", "8192", "--parts-only");
        var client = new UpdateClient(http, _storage);
        var manifest = await client.GetLatestAsync(default);
        // 50,000 bytes in parts of 8,192 gives 6 full parts (49,152 bytes) and a 7th of 848 bytes.
        Assert.Equal(7, manifest.Installer.Parts);
        // --parts-only makes the direct URL answer 404, so the download below has to be put
        // together from the parts.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(manifest.Installer.DirectUrl)).StatusCode);

        var path = await client.DownloadInstallerAsync(manifest.Installer, null, default);

        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task The_feedback_dialog_refuses_an_empty_text_and_delivers_feedback_to_the_stub()
    {
        var dialog = Container(StartStub()).GetRequiredService<DialogViewModelFactory>().Feedback();
        dialog.Nickname = "tester";
        dialog.Contact = "tester@example.invalid";
        dialog.Content = "  ";
        // Content that is only whitespace keeps Submit disabled.
        Assert.False(dialog.SubmitCommand.CanExecute(null));

        dialog.Content = "The status view is fast.";
        await dialog.SubmitCommand.ExecuteAsync(null);

        Assert.Null(dialog.ErrorMessage);
        // The stub writes each feedback as one JSON line, so a single line means exactly one
        // delivery.
        var stored = JsonDocument.Parse(Assert.Single(File.ReadAllLines(Path.Combine(_temp.Path, "feedback.jsonl")))).RootElement;
        Assert.Equal("tester", stored.GetProperty("nickname").GetString());
        Assert.Equal("tester@example.invalid", stored.GetProperty("contact").GetString());
        Assert.Equal("The status view is fast.", stored.GetProperty("content").GetString());
    }

    /// <summary>
    /// The program's container with the stub's client and an installer launcher that records the file it is
    /// handed (Linux installations only point at the website, so the install step is the Windows one).
    /// </summary>
    private ServiceProvider Container(HttpClient http) =>
        _services = ServiceRegistration.Build(_storage, services => services
            .AddSingleton(http)
            .AddSingleton<IUpdateInstallerLauncher>(new RecordingLauncher(_launched)));

    private static async Task<UpdateDialogViewModel> OpenUpdateDialogAsync(IServiceProvider services)
    {
        var dialog = services.GetRequiredService<DialogViewModelFactory>().Update();
        await WaitAsync(() => dialog.State != UpdateDialogState.Checking);
        return dialog;
    }

    private static async Task WaitAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about 10 s, then asserts once more so that a timeout
        // fails.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    private string Release(string version, int size)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_releases, version)).FullName, $"MultiGitGui-{version}-linux-x64.tar.gz");
        // The bytes follow a pattern that changes from one position to the next, so parts joined
        // in the wrong order would not match the source file.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray());
        return path;
    }

    private HttpClient StartStub(params string[] extra)
    {
        var pem = Path.Combine(_temp.Path, "stub.pem");
        // Uses the dotnet host named by DOTNET_HOST_PATH when set, otherwise dotnet from the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true };
        // Port 0 lets the operating system choose a free port; the stub reports the one it chose
        // on its first output line.
        foreach (var arg in (string[])[Path.Combine(AppContext.BaseDirectory, "UpdateStub.dll"), "--port", "0", "--releases", _releases,
            "--feedback", Path.Combine(_temp.Path, "feedback.jsonl"), "--cert-pem", pem, .. extra])
        {
            start.ArgumentList.Add(arg);
        }

        _stub = Process.Start(start)!;
        // The first line is expected to begin with "listening on " followed by a URI; the port is
        // parsed from that URI, and the stub ending with no output throws instead.
        var port = new Uri((_stub.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The update stub did not start."))["listening on ".Length..]).Port;
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                // Every connection goes to loopback at the stub's port whatever host the request
                // names, so no name resolution is involved.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        // The stub's certificate, read from the PEM it wrote, is the only trusted root, and
        // revocation is not checked.
        handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            CustomTrustStore = { X509Certificate2.CreateFromPem(File.ReadAllText(pem)) },
            RevocationMode = X509RevocationMode.NoCheck,
        };
        return new HttpClient(handler) { BaseAddress = new Uri("https://updates.example/"), Timeout = Timeout.InfiniteTimeSpan };
    }

    private sealed class RecordingLauncher(List<string> launched) : IUpdateInstallerLauncher
    {
        /// <summary>
        /// Always allows installing, so the dialog goes on to the install step on any platform.
        /// </summary>
        public bool CanInstall(UpdateManifest manifest) => true;

        public bool LaunchAndExit(string installerPath, UpdateManifest manifest)
        {
            // Records the path instead of starting it and reports success.
            launched.Add(installerPath);
            return true;
        }
    }
}
