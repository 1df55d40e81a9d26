using System.Diagnostics;

namespace MultiGitGui.Tests;

/// <summary>
/// A git repository in a temp folder (removed on dispose), with a fixed identity and no signing.
/// Runs the <c>git</c> on PATH.
/// </summary>
internal sealed class GitRepoFixture : IDisposable
{
    private readonly TempFolder? _folder;

    /// <param name="bare">A bare repository, e.g. to serve as a remote.</param>
    /// <param name="path">A folder to make it in (created, left on dispose); a temp folder when null.</param>
    public GitRepoFixture(bool bare = false, string? path = null)
    {
        Path = path ?? (_folder = new TempFolder()).Path;
        Directory.CreateDirectory(Path);
        Git(bare ? ["init", "-q", "--bare", "-b", "main"] : ["init", "-q", "-b", "main"]);
        Git("config", "user.name", "Test User");
        Git("config", "user.email", "test@example.com");
        Git("config", "commit.gpgsign", "false");
        Git("config", "core.autocrlf", "false");
    }

    public string Path { get; }

    /// <summary>Writes a file relative to the work tree, creating its folders.</summary>
    public string Write(string relativePath, string text)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>Stages everything and commits; returns the new HEAD id.</summary>
    public string Commit(string message)
    {
        Git("add", "-A");
        Git("commit", "-q", "-m", message);
        return Git("rev-parse", "HEAD").Trim();
    }

    /// <summary>Runs git in the repository; throws with stderr when it fails. Returns stdout.</summary>
    public string Git(params string[] arguments) => Run(Path, arguments);

    /// <summary>Runs git in <paramref name="directory"/>; throws with stderr when it fails. Returns stdout.</summary>
    public static string Run(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0
            ? output.Result
            : throw new InvalidOperationException($"git {string.Join(' ', arguments)} failed: {error}");
    }

    public void Dispose() => _folder?.Dispose();
}
