using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Services;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Image and binary sides for repository diffs in the standalone process: the old side is the
/// <c>HEAD</c> blob, the new side the working-tree file.
/// </summary>
public sealed class RepoDiffMediaSource : IDiffMediaSource
{
    private readonly GitCli _cli;
    private readonly string _repositoryPath;

    public RepoDiffMediaSource(GitCli cli, string repositoryPath)
    {
        _cli = cli;
        _repositoryPath = repositoryPath;
    }

    /// <summary>Null marks a side that does not exist, such as the old side of an added file.</summary>
    public async Task<byte[]?> ReadSideAsync(
        DiffLoadContext context,
        string path,
        bool oldSide,
        CancellationToken cancellationToken)
    {
        if (oldSide)
        {
            var blob = await _cli.RunShowBlobAsync(_repositoryPath, "HEAD", path, cancellationToken);
            return blob.Succeeded ? blob.StandardOutputBytes : null;
        }

        try
        {
            var full = Path.Combine(_repositoryPath, path);
            return File.Exists(full) ? await File.ReadAllBytesAsync(full, cancellationToken) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
