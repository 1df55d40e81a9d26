using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Git;

public static class RebaseSessionStore
{
    static readonly JsonFileStore<RebaseSessionState> Store = new(
        AppJsonContext.Default.RebaseSessionState,
        () => new RebaseSessionState());

    public static JsonLoadResult<RebaseSessionState> Load(RebaseSessionPaths paths) =>
        Store.Load(paths.SessionJson, paths.BackupDirectory);

    public static void Save(RebaseSessionPaths paths, RebaseSessionState state)
    {
        Directory.CreateDirectory(paths.SessionDirectory);
        Store.Save(paths.SessionJson, state, paths.BackupDirectory, 3);
    }

    public static RebaseTodoDocument? TryReadTodo(string path)
    {
        try
        {
            return File.Exists(path) ? RebaseTodoDocument.Parse(File.ReadAllText(path)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void WriteTodo(string path, RebaseTodoDocument document)
    {
        var serialised = document.Serialize();
        // An empty serialisation is written as an empty file; otherwise a newline is appended only
        // when missing, so "a\nb" becomes "a\nb\n".
        if (serialised.Length > 0 && !serialised.EndsWith('\n'))
            serialised += "\n";
        AtomicFileStore.WriteAllText(path, serialised);
    }
}
