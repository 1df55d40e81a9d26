using MultiGitGui.Core.Git.Parsers;

namespace MultiGitGui.Core.Git;

/// <summary>Narrow facade over shared git child-process helpers so dialogs do not need to know subcommand names or environment overrides.</summary>
public sealed class GitCli
{
    /// <summary>
    /// Every command goes through this runner; the facade only builds arguments and working
    /// directories.
    /// </summary>
    private IGitProcessRunner runner;

    /// <summary>Creates a facade backed by <paramref name="runner"/>.</summary>
    public GitCli(IGitProcessRunner runner) => this.runner = runner;

    /// <summary><c>git merge-file -p --diff3</c> for local / base / remote blobs and the merge working path.</summary>
    public async Task<GitCommandResult> RunMergeFileAsync(
        string currentFilePath,
        string baseFilePath,
        string otherFilePath,
        CancellationToken cancellationToken)
    {
        // With -p the merged result, including diff3 conflict markers with the base section, goes
        // to stdout and the current file is left untouched.
        List<string> arguments =
        [
            "merge-file",
            "-p",
            "--diff3",
            currentFilePath,
            baseFilePath,
            otherFilePath
        ];

        return await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = System.IO.Directory.GetParent(currentFilePath)?.FullName ?? ".",
                Arguments = arguments,
                Log = false,
                Label = "Merge three files"
            },
            cancellationToken);
    }

    /// <summary><c>git diff --no-index</c> with platform stable diff options (stdout diff only).</summary>
    public async Task<GitCommandResult> RunNoIndexDiffAsync(string leftPath, string rightPath, CancellationToken cancellationToken)
    {
        List<string> arguments =
        [
            "diff",
            "--no-index",
            .. UnifiedDiffParser.RequiredArguments,
            "--unified=3",
            "--",
            leftPath,
            rightPath
        ];

        return await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = System.IO.Directory.GetParent(leftPath)?.FullName ?? ".",
                Arguments = arguments,
                ConfigOverrides = UnifiedDiffParser.RequiredConfigOverrides,
                Log = false,
                Label = "Diff two files"
            },
            cancellationToken);
    }

    /// <summary>Runs <c>git --version</c> as a smoke test and returns failure text, or <c>null</c> when git is usable.</summary>
    public async Task<string?> ProbeVersionAsync(CancellationToken cancellationToken)
    {
        GitCommandResult result = await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = System.IO.Directory.GetCurrentDirectory(),
                Arguments = ["--version"],
                Log = false,
                Label = "Probe Git version"
            },
            cancellationToken);

        return result.Succeeded ? null : result.FailureSummary;
    }

    /// <summary>Porcelain status via git subprocess ( bulk first paint ).</summary>
    public async Task<GitCommandResult> RunRepoStatusAsync(string repositoryPath, CancellationToken cancellationToken) =>
        await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = PorcelainStatusParser.BuildArguments(includeIgnored: false),
                ConfigOverrides = PorcelainStatusParser.ConfigOverrides,
                Log = false,
                Label = "Read repository status"
            },
            cancellationToken);

    /// <summary>Tracked-file diff vs <c>HEAD</c> for one repo-relative path.</summary>
    public async Task<GitCommandResult> RunRepoFileDiffAsync(string repositoryPath, string relativePath, CancellationToken cancellationToken)
    {
        List<string> arguments =
        [
            "diff",
            "HEAD",
            .. UnifiedDiffParser.RequiredArguments,
            "--unified=3",
            "--",
            PathUtilities.ToGitPath(relativePath)
        ];

        return await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = arguments,
                ConfigOverrides = UnifiedDiffParser.RequiredConfigOverrides,
                Log = false,
                Label = "Diff repository file"
            },
            cancellationToken);
    }

    /// <summary><c>git add -- file</c> for resolved working paths.</summary>
    public async Task<GitCommandResult> StageFileAsync(string filePath, CancellationToken cancellationToken) =>
        await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = System.IO.Directory.GetParent(filePath)?.FullName ?? ".",
                Arguments = ["add", "--", filePath],
                Log = false,
                Label = "Stage resolved file"
            },
            cancellationToken);

    /// <summary><c>git show revision:path</c> with binary stdout preserved (merge editor blob reads).</summary>
    public async Task<GitCommandResult> RunShowBlobAsync(string repositoryPath, string revision, string relativePath, CancellationToken cancellationToken)
        => await runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["show", revision + ":" + PathUtilities.ToGitPath(relativePath)],
                Log = false,
                ExpectsBinaryOutput = true,
                Label = "Read blob"
            },
            cancellationToken);
}
