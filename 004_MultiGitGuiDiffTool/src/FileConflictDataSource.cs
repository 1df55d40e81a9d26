/*
 * Supplies the three-way merge viewer with text from files on disk and writes the merged result
 * back. LoadAsync reads BASE, OURS and THEIRS in that order on a worker thread and checks for
 * cancellation before each read. A missing or unreachable file gives empty text, while bytes that
 * are not valid UTF-8 raise TextEncodingException. SaveAsync writes only to the result path and
 * never changes the three inputs.
 */
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Services;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Loads the three sides of a conflicted file (BASE / OURS / THEIRS) from
/// absolute paths on disk for the standalone three-way viewer.
/// </summary>
public sealed class FileConflictDataSource : IConflictDataSource
{
    private readonly string _basePath;
    private readonly string _oursPath;
    private readonly string _theirsPath;
    private readonly string _resultPath;

    public FileConflictDataSource(string basePath, string oursPath, string theirsPath, string resultPath)
    {
        _basePath = basePath;
        _oursPath = oursPath;
        _theirsPath = theirsPath;
        _resultPath = resultPath;
    }

    public string ResultFilePath => _resultPath;

    public Task<ConflictSides?> LoadAsync(CancellationToken cancellationToken)
    {
        // Reading runs off the calling thread, so the UI thread does not block on file I/O.
        return Task.Run<ConflictSides?>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var basePath = ReadText(_basePath);
            cancellationToken.ThrowIfCancellationRequested();
            var leftPath = ReadText(_oursPath);
            cancellationToken.ThrowIfCancellationRequested();
            var rightPath = ReadText(_theirsPath);
            // Despite their names, these locals hold file contents, not paths; the order they are
            // passed in is base, ours, theirs.
            return new ConflictSides(basePath, leftPath, rightPath);
        }, cancellationToken);
    }

    public Task SaveAsync(string text, CancellationToken cancellationToken)
    {
        // Runs synchronously and ignores the token: the returned task is already complete, and a
        // write error is thrown straight to the caller.
        TextFileEncoding.SaveText(_resultPath, text, TextFileEncoding.EditorEncoding.Utf8);
        return Task.CompletedTask;
    }

    private static string ReadText(string path)
    {
        try
        {
            // The second argument turns on throwing for invalid bytes, so a non-UTF-8 file fails
            // instead of showing replacement characters; the first leaves out any byte order mark.
            return File.Exists(path)
                ? new System.Text.UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))
                : string.Empty;
        }
        catch (System.Text.DecoderFallbackException ex)
        {
            // Keeps the file path with the decoding error so the caller can report which side
            // could not be read.
            throw new TextEncodingException(path, ex);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or ArgumentException)
        {
            // Files gone before the read and bad paths are treated like missing ones: empty text.
            return string.Empty;
        }
    }
}
