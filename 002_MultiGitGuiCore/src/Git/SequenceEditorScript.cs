using System.IO;

namespace MultiGitGui.Core.Git;

/// <summary>
/// A temporary folder holding a prepared rebase todo list and the messages for its squash and
/// reword steps, plus the two editor scripts that hand them to git. Disposing deletes the folder.
/// </summary>
public sealed class SequenceEditorScript : IDisposable
{
    private readonly string _directory;
    private readonly int _messageCount;

    private SequenceEditorScript(string directory, int messageCount)
    {
        _directory = directory;
        _messageCount = messageCount;
    }

    /// <summary>
    /// Writes the todo list, the numbered message files and the scripts: the sequence editor
    /// copies the todo over git's, and each call of the message editor copies the next message. The scripts run under <c>sh</c>, so no execute bit is
    /// needed.
    /// </summary>
    public static SequenceEditorScript Create(string todoContent, IReadOnlyList<string> messageFiles)
    {
        var directory = Path.Combine(Path.GetTempPath(), "mgg-rebase-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "todo"), todoContent);
        for (var index = 0; index < messageFiles.Count; index++)
        {
            File.WriteAllText(Path.Combine(directory, $"message_{index + 1}.txt"), messageFiles[index]);
        }

        File.WriteAllText(Path.Combine(directory, "counter"), "0");
        var dir = ShellPath(directory);
        File.WriteAllText(Path.Combine(directory, "sequence-editor.sh"), $"#!/bin/sh\ncp \"{dir}/todo\" \"$1\"\n");
        File.WriteAllText(Path.Combine(directory, "message-editor.sh"),
            "#!/bin/sh\n"
            + $"n=$(($(cat \"{dir}/counter\") + 1))\n"
            + $"printf '%s\\n' \"$n\" > \"{dir}/counter\"\n"
            + $"if [ -f \"{dir}/message_$n.txt\" ]; then cp \"{dir}/message_$n.txt\" \"$1\"; fi\n");
        return new SequenceEditorScript(directory, messageFiles.Count);
    }

    /// <summary>GIT_SEQUENCE_EDITOR and GIT_EDITOR pointing at the scripts.</summary>
    public IReadOnlyDictionary<string, string> BuildEnvironment() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["GIT_SEQUENCE_EDITOR"] = $"sh \"{ShellPath(Path.Combine(_directory, "sequence-editor.sh"))}\"",
        ["GIT_EDITOR"] = _messageCount > 0 ? $"sh \"{ShellPath(Path.Combine(_directory, "message-editor.sh"))}\"" : "true",
    };

    public void Dispose()
    {
        try
        {
            Directory.Delete(_directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Forward slashes (git's sh on Windows reads backslashes as escapes) and the characters
    /// special inside double quotes escaped.
    /// </summary>
    private static string ShellPath(string path) => path.Replace('\\', '/')
        .Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("$", "\\$", StringComparison.Ordinal)
        .Replace("`", "\\`", StringComparison.Ordinal);
}
