using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Update;

namespace MultiGitGui.Tests;

/// <summary>
/// Update check, download and feedback through UpdateClient and FeedbackClient sharing one HttpClient made as
/// ServiceRegistration makes it (https://updates.example/, no timeout), against stubs/update started on a free
/// loopback port. The handler connects updates.example to the stub and trusts only the stub's certificate, as the
/// hosts file and SSL_CERT_FILE do for a run.
/// </summary>
public sealed class UpdateServerTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly string _releases;
    private readonly IStoragePathProvider _storage;
    private Process? _stub;

    public UpdateServerTests()
    {
        _releases = Directory.CreateDirectory(Path.Combine(_temp.Path, "releases")).FullName;
        _storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", Path.Combine(_temp.Path, "data")]));
    }

    public void Dispose()
    {
        _stub?.Kill();
        _stub?.WaitForExit();
        _temp.Dispose();
    }

    [Fact]
    public async Task A_newer_release_is_found_and_downloaded_with_a_matching_hash()
    {
        var installer = Release("0.9.0", 1000);
        var http = StartStub();
        var client = new UpdateClient(http, _storage);
        Assert.False(UpdateVersion.IsNewer((await client.GetLatestAsync(default)).Version, "1.0.0"));

        installer = Release("1.2.0", 300_000);
        File.WriteAllText(Path.Combine(_releases, "1.2.0", "changelog.md"), "# 1.2.0\n- faster status\n");
        var manifest = await client.GetLatestAsync(default);
        Assert.True(UpdateVersion.IsNewer(manifest.Version, "1.0.0"));
        Assert.Contains("faster status", await client.GetChangelogAsync(manifest.ChangelogUrl, default));

        var progress = new Recorder();
        var path = await client.DownloadInstallerAsync(manifest.Installer, progress, default);

        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
        Assert.Equal(300_000, progress.Last?.BytesDownloaded);
    }

    [Fact]
    public async Task A_corrupted_download_is_refused()
    {
        var installer = Release("1.2.0", 50_000);
        var client = new UpdateClient(StartStub(), _storage);
        var manifest = await client.GetLatestAsync(default);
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
        Assert.Equal(7, manifest.Installer.Parts);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(manifest.Installer.DirectUrl)).StatusCode);

        var path = await client.DownloadInstallerAsync(manifest.Installer, null, default);

        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Feedback_is_delivered_to_the_stub()
    {
        var client = new FeedbackClient(StartStub());

        await client.SubmitAsync(new FeedbackRequest
        {
            Nickname = "tester",
            Contact = "tester@example.invalid",
            Os = FeedbackSystemInfo.Describe("1.0.0", "git version 2.43.0", "en-US"),
            Content = "The status view is fast.",
        }, default);

        var stored = JsonDocument.Parse(Assert.Single(File.ReadAllLines(Path.Combine(_temp.Path, "feedback.jsonl")))).RootElement;
        Assert.Equal("tester", stored.GetProperty("nickname").GetString());
        Assert.Equal("The status view is fast.", stored.GetProperty("content").GetString());
    }

    private string Release(string version, int size)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_releases, version)).FullName, $"MultiGitGui-{version}-linux-x64.tar.gz");
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray());
        return path;
    }

    private HttpClient StartStub(params string[] extra)
    {
        var pem = Path.Combine(_temp.Path, "stub.pem");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true };
        foreach (var arg in (string[])[Path.Combine(AppContext.BaseDirectory, "UpdateStub.dll"), "--port", "0", "--releases", _releases,
            "--feedback", Path.Combine(_temp.Path, "feedback.jsonl"), "--cert-pem", pem, .. extra])
        {
            start.ArgumentList.Add(arg);
        }

        _stub = Process.Start(start)!;
        var port = new Uri((_stub.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The update stub did not start."))["listening on ".Length..]).Port;
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            CustomTrustStore = { X509Certificate2.CreateFromPem(File.ReadAllText(pem)) },
            RevocationMode = X509RevocationMode.NoCheck,
        };
        return new HttpClient(handler) { BaseAddress = new Uri("https://updates.example/"), Timeout = Timeout.InfiniteTimeSpan };
    }

    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public DownloadProgress? Last { get; private set; }

        public void Report(DownloadProgress value) => Last = value;
    }
}
