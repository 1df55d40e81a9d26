/*
 * Gives each test its own empty folder under the temp directory's mgg-tests folder, named by a new
 * GUID. Dispose deletes it recursively and ignores an IOException.
 */
namespace MultiGitGui.Tests;

/// <summary>A folder under the system temp directory, removed on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mgg-tests", Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
