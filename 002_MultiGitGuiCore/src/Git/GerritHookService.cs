using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using LibGit2Sharp;

namespace MultiGitGui.Core.Git;

/// <summary>State of the Gerrit <c>commit-msg</c> hook for a repository, plus whether it is actually needed.</summary>
public sealed record GerritHookInspection
{
    /// <summary>The checked repository path.</summary>
    public required string RepositoryPath { get; init; }

    /// <summary>Absolute path of the hook script.</summary>
    public required string HookPath { get; init; }

    /// <summary><c>true</c> when a <c>commit-msg</c> file exists in the hooks directory.</summary>
    public bool HookPresent { get; init; }

    /// <summary><c>true</c> when the HEAD commit already carries a <c>Change-Id</c> footer.</summary>
    public bool HeadHasChangeId { get; init; }

    /// <summary><c>true</c> when the hook or the HEAD commit's <c>Change-Id</c> is missing.</summary>
    public bool NeedsAttention => !HookPresent || !HeadHasChangeId;

    /// <summary>A user-facing warning describing what is missing, or null when nothing is missing.</summary>
    public string? Warning =>
        !HookPresent && !HeadHasChangeId
            ? "Missing commit-msg hook and the HEAD commit has no Change-Id. Gerrit will reject the push."
            : !HookPresent
                ? "Missing commit-msg hook. Future commits will not get a Change-Id unless the hook is installed."
                : !HeadHasChangeId
                    ? "The HEAD commit has no Change-Id footer. Amend it after installing the commit-msg hook, or Gerrit will reject the push."
                    : null;
}

/// <summary>Outcome of trying to install the hook.</summary>
public sealed record GerritHookInstallResult
{
    /// <summary><c>true</c> when the hook was written and is ready for Gerrit to use.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>A user-facing description of what happened.</summary>
    public required string Message { get; init; }

    /// <summary>The installed hook path on success, when available.</summary>
    public string? HookPath { get; init; }
}

/// <summary>Inspects and installs Gerrit's Change-Id <c>commit-msg</c> hook.</summary>
public sealed class GerritHookService : IGerritHookService
{
    /// <summary>A trailing <c>Change-Id:</c> footer line such as <c>Change-Id: I5f1c0103978ba3c276c71d90eccadb193ce69213</c>.</summary>
    private static readonly Regex ChangeIdFooter =
        new(@"^Change-Id:\s*I[0-9a-fA-F]{40}\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// One client is shared by every install so sockets are reused; the 30 second timeout bounds a
    /// hung Gerrit server, separately from the caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private ILibGitRepositoryFactory repositories;

    /// <summary>Creates a service reading HEAD commit messages through <paramref name="repositories"/>.</summary>
    public GerritHookService(ILibGitRepositoryFactory repositories)
    {
        this.repositories = repositories;
    }

    /// <inheritdoc />
    public Task<GerritHookInspection> InspectAsync(string repositoryPath, string? gitCommonDir, CancellationToken cancellationToken)
    {
        // Only checked up front: the file probe and HEAD read below are synchronous and cannot
        // observe the token.
        cancellationToken.ThrowIfCancellationRequested();

        string hookPath = ResolveHookPath(repositoryPath, gitCommonDir);
        bool hookPresent = File.Exists(hookPath);
        // A repository that cannot be opened, or has no HEAD commit, reports false here rather
        // than throwing.
        bool headOk = HeadCommitHasChangeId(repositoryPath);

        return Task.FromResult(new GerritHookInspection
        {
            RepositoryPath = repositoryPath,
            HookPath = hookPath,
            HookPresent = hookPresent,
            HeadHasChangeId = headOk
        });
    }

    /// <inheritdoc />
    public async Task<GerritHookInstallResult> InstallAsync(string repositoryPath, string? gitCommonDir, string remoteUrl, CancellationToken cancellationToken)
    {
        string hookPath = ResolveHookPath(repositoryPath, gitCommonDir);
        string? hooksDirectory = Path.GetDirectoryName(hookPath);
        // GetDirectoryName returns null or empty for a root or bare file name; writing the hook
        // there would go to an unintended place.
        if (hooksDirectory is null || string.IsNullOrEmpty(hooksDirectory))
        {
            return new GerritHookInstallResult { Succeeded = false, Message = "Could not resolve the hooks directory for this repository." };
        }

        // Created before the remote is parsed, so an unrecognised remote can still leave an empty
        // hooks directory behind.
        Directory.CreateDirectory(hooksDirectory);

        if (!TryParseRemote(remoteUrl, out HookDownloadPlan plan, out string? error))
        {
            return new GerritHookInstallResult { Succeeded = false, Message = error ?? "The remote URL is not a recognised Gerrit address." };
        }

        // scp is chosen for ssh, git and scp-style remotes, HTTP download only for http and https
        // remotes.
        try
        {
            if (plan.UseScp)
            {
                GerritHookInstallResult scpResult = await DownloadViaScpAsync(plan, hookPath, cancellationToken);
                if (!scpResult.Succeeded)
                {
                    return scpResult;
                }
            }
            else
            {
                GerritHookInstallResult httpResult = await DownloadViaHttpAsync(plan, hookPath, cancellationToken);
                if (!httpResult.Succeeded)
                {
                    return httpResult;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is rethrown so the caller sees it as cancellation, not as a failed
            // install message.
            throw;
        }
        catch (Exception ex)
        {
            return new GerritHookInstallResult { Succeeded = false, Message = "Failed to install the commit-msg hook: " + ex.Message };
        }

        // Reached only after a successful download; chmod failures are swallowed, so success does
        // not prove the file is executable.
        await TryMakeExecutable(hookPath);
        return new GerritHookInstallResult { Succeeded = true, Message = "Installed commit-msg hook at " + hookPath + ".", HookPath = hookPath };
    }

    /// <summary>Honours <paramref name="gitCommonDir"/> so a secondary worktree's <c>.git/hooks</c> directory maps to the main repository's hooks directory.</summary>
    internal static string ResolveHookPath(string repositoryPath, string? gitCommonDir)
    {
        // Worktrees share the common directory's hooks, so installing there covers every worktree
        // of the repository.
        string commonDir = string.IsNullOrWhiteSpace(gitCommonDir)
            ? Path.Combine(repositoryPath, ".git")
            : gitCommonDir;
        return Path.Combine(commonDir, "hooks", "commit-msg");
    }

    /// <summary><c>true</c> when <paramref name="message"/> carries a <c>Change-Id</c> footer.</summary>
    internal static bool MessageHasChangeId(string? message)
        => !string.IsNullOrEmpty(message) && ChangeIdFooter.IsMatch(message);

    /// <summary>Parses an SSH <c>git@host:path</c>, <c>ssh://[user@]host[:port]/...</c>, or <c>http(s)://</c> remote into the download plan. Returns
    /// <c>false</c> with a reason when the remote is not a Gerrit address.</summary>
    internal static bool TryParseRemote(string remoteUrl, out HookDownloadPlan plan, out string? error)
    {
        plan = default;
        error = null;

        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            error = "The remote URL is empty.";
            return false;
        }

        string trimmed = remoteUrl.Trim();

        // SCP-style `user@host:path`.
        if (!trimmed.Contains("://", StringComparison.Ordinal)
            && trimmed.Contains('@', StringComparison.Ordinal)
            && trimmed.Contains(':', StringComparison.Ordinal))
        {
            int atIndex = trimmed.IndexOf('@');
            // The colon is searched after the '@' so a colon inside the user part cannot be taken
            // as the host separator.
            int colonIndex = trimmed.IndexOf(':', atIndex + 1);
            if (atIndex > 0 && colonIndex > atIndex)
            {
                string user = trimmed[..atIndex];
                string host = trimmed[(atIndex + 1)..colonIndex];
                // A slash in the host means this was not scp syntax; it then falls through to URI
                // parsing below, which usually rejects it.
                if (host.Length > 0 && !host.Contains('/'))
                {
                    // The scp path is relative to the SSH login, so Gerrit's "hooks/commit-msg" is
                    // fetched regardless of the repository path in the remote.
                    plan = new HookDownloadPlan(UseScp: true, Host: host, User: user, Port: null, HttpHookUrl: null, ScpSource: user + "@" + host + ":hooks/commit-msg");
                    return true;
                }
            }
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri))
        {
            error = "'" + trimmed + "' is not a valid remote URL.";
            return false;
        }

        if (uri.Scheme.Equals("ssh", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("git", StringComparison.OrdinalIgnoreCase))
        {
            // Only the user name is kept; any password after ':' in the user info is dropped and
            // never passed to scp.
            string? user = string.IsNullOrEmpty(uri.UserInfo) ? null : uri.UserInfo.Split(':')[0];
            // A default port yields null so scp uses its own default instead of an explicit -P.
            int? port = uri.IsDefaultPort ? null : uri.Port;
            string target = user is null ? uri.Host : user + "@" + uri.Host;
            plan = new HookDownloadPlan(UseScp: true, Host: uri.Host, User: user, Port: port, HttpHookUrl: null, ScpSource: target + ":hooks/commit-msg");
            return true;
        }

        if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            // Gerrit serves its own hooks at <gerrit-root>/tools/hooks/commit-msg, so drop any repository path the cloned remote carried.
            UriBuilder hookUri = new(uri.Scheme, uri.Host)
            {
                Port = uri.IsDefaultPort ? -1 : uri.Port,
                Path = "/tools/hooks/commit-msg"
            };
            plan = new HookDownloadPlan(UseScp: false, Host: uri.Host, User: null, Port: uri.IsDefaultPort ? null : uri.Port, HttpHookUrl: hookUri.Uri.ToString(), ScpSource: null);
            return true;
        }

        // Schemes such as file or git+ssh end here, after the scp-style and URI forms have both
        // been tried.
        error = "Unsupported remote scheme '" + uri.Scheme + "'. Expected ssh, http or https.";
        return false;
    }

    private bool HeadCommitHasChangeId(string repositoryPath)
    {
        try
        {
            using Repository repository = repositories.Open(repositoryPath);
            // Head or Tip is null on an unborn branch, which counts as having no Change-Id.
            Commit? head = repository.Head?.Tip;
            return head is not null && MessageHasChangeId(head.Message);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<GerritHookInstallResult> DownloadViaScpAsync(HookDownloadPlan plan, string destination, CancellationToken cancellationToken)
    {
        var args = new List<string> { "-p" }; // preserve the hook's execute bit
        if (plan.Port is int port)
        {
            // scp takes the port as capital -P; lowercase -p above is already used for preserving
            // file modes.
            args.Add("-P");
            args.Add(port.ToString(CultureInfo.InvariantCulture));
        }

        args.Add(plan.ScpSource!);
        args.Add(destination);

        // The 60 second limit covers SSH prompts or unreachable hosts that would otherwise block
        // the install.
        RawProcessResult result = await ProcessLauncher.RunAsync("scp", args, null, null, null, TimeSpan.FromSeconds(60), cancellationToken);
        if (result.LaunchError is not null)
        {
            return new GerritHookInstallResult { Succeeded = false, Message = "Could not start scp: " + result.LaunchError + ". Install an SSH client, or use an https remote." };
        }

        if (!result.Succeeded)
        {
            string detail = string.IsNullOrWhiteSpace(result.StandardError) ? "exit code " + result.ExitCode : result.StandardError.Trim();
            return new GerritHookInstallResult { Succeeded = false, Message = "scp failed: " + detail };
        }

        // Checked explicitly because a zero exit code alone is not taken as proof that the
        // destination was written.
        if (!File.Exists(destination))
        {
            return new GerritHookInstallResult { Succeeded = false, Message = "scp reported success but the commit-msg hook file was not created." };
        }

        return new GerritHookInstallResult { Succeeded = true, Message = "ok", HookPath = destination };
    }

    private static async Task<GerritHookInstallResult> DownloadViaHttpAsync(HookDownloadPlan plan, string destination, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Http.GetAsync(plan.HttpHookUrl!, cancellationToken);
        // A failed status returns before File.Create, so an existing hook is not truncated by an
        // error response.
        if (!response.IsSuccessStatusCode)
        {
            return new GerritHookInstallResult { Succeeded = false, Message = "HTTP " + (int)response.StatusCode + " downloading " + plan.HttpHookUrl + "." };
        }

        await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create overwrites any existing hook; a failure mid-copy leaves a partial file that
        // the caller's catch does not remove.
        await using FileStream output = File.Create(destination);
        await body.CopyToAsync(output, cancellationToken);

        return new GerritHookInstallResult { Succeeded = true, Message = "ok", HookPath = destination };
    }

    private static async Task TryMakeExecutable(string hookPath)
    {
        // Windows has no execute bit; Git for Windows runs hooks without it.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using Process? chmod = Process.Start(new ProcessStartInfo
            {
                FileName = "chmod",
                ArgumentList = { "+x", hookPath },
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (chmod is not null)
            {
                // WaitAsync only stops waiting after 5 seconds; a TimeoutException lands in the
                // catch and chmod may keep running.
                await chmod.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception)
        {
            // Unix already owns the execute bit when scp -p was used, so this is only a belt-and-braces fix for the HTTP download path.
        }
    }

    /// <summary>How a hook download would be performed.</summary>
    internal readonly record struct HookDownloadPlan(bool UseScp, string Host, string? User, int? Port, string? HttpHookUrl, string? ScpSource);
}
