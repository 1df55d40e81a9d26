/*
 * Supplies raw bytes for the two sides of a diff from two fixed files on disk. The requested path
 * and the load context are ignored; oldSide alone decides whether the left or the right file is
 * read. A missing or unreadable file gives null.
 */
using MultiGitGui.Ui.Services;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.DiffTool;

public sealed class FileDiffMediaSource : IDiffMediaSource
{
    private readonly string _leftPath;
    private readonly string _rightPath;

    public FileDiffMediaSource(string leftPath, string rightPath)
    {
        _leftPath = leftPath;
        _rightPath = rightPath;
    }

    public Task<byte[]?> ReadSideAsync(
        DiffLoadContext context,
        string path,
        bool oldSide,
        CancellationToken cancellationToken)
    {
        // For example, oldSide true always reads the left file, whatever path is passed in.
        var diskPath = oldSide ? _leftPath : _rightPath;
        return Task.FromResult(ReadFile(diskPath));
    }

    private static byte[]? ReadFile(string path)
    {
        try
        {
            // The read is synchronous, so the returned task is already complete when the caller
            // gets it.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
