using System.IO;
using System.Security.Cryptography;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Git;

public static class RebaseSessionEditor
{
    public const string CapturedTodoFileName = "captured-todo.txt";
    public const string TransformedTodoFileName = "transformed-todo.txt";
    /// <summary>
    /// HashHelpers finds these helpers by the prefixes `sequence-editor*` and `message-editor*`, so
    /// a rename here changes which files are verified.
    /// </summary>
    public const string SequenceEditorName = "sequence-editor.sh";
    public const string MessageEditorName = "message-editor.sh";
    public const string SquashDateHelperName = "squash-date.sh";
    /// <summary>
    /// The squash-date script tests for the literal name `squash-date-sign`, so this constant and
    /// the script text must stay the same.
    /// </summary>
    public const string SquashDateSignMarkerName = "squash-date-sign";

    /// <summary>
    /// Pass 1 only. Copies the todo Git generated and exits with a failure status, causing Git to
    /// abort without starting the sequence. The captured file becomes the source of the plan
    /// shown in the workbench.
    /// </summary>
    [Obsolete("Native-sequencer capture path. The workbench replay engine (ADR-0054) materializes the plan without GIT_SEQUENCE_EDITOR.")]
    public static IReadOnlyDictionary<string, string> WriteCapture(string sessionDirectory)
    {
        Directory.CreateDirectory(sessionDirectory);
        var capturedFile = Path.Combine(sessionDirectory, CapturedTodoFileName);
        var sequenceEditorPath = Path.Combine(sessionDirectory, SequenceEditorName);

        var sequenceEditor = "#!/bin/sh\n"
            + "cp \"$1\" \"" + ToShellPath(capturedFile) + "\"\n"
            + "exit 1\n";

        WriteVerified(sequenceEditorPath, sequenceEditor);
        TryMakeExecutable(sequenceEditorPath);

        // The shell command `true` exits 0 without touching the file, so any message Git asks to
        // edit is accepted unchanged.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GIT_SEQUENCE_EDITOR"] = QuoteForGit(sequenceEditorPath),
            ["GIT_EDITOR"] = "true"
        };
    }

    /// <summary>Pass 3 only. Replaces Git's todo with the user's plan and installs the
    /// message editor helper.</summary>
    [Obsolete("Native-sequencer path. The workbench replay engine (ADR-0054) does not install sequence editors.")]
    public static IReadOnlyDictionary<string, string> WriteApply(
        string sessionDirectory,
        IReadOnlyList<string> messageFiles)
    {
        // Resetting the counter to 0 makes the first message edit of a fresh run read
        // message_1.txt.
        return WriteHelpers(sessionDirectory, messageFiles, copyTransformedTodo: true, resetCounter: true);
    }

    /// <summary>Resume helpers reuse the same durable counter so later commits receive the
    /// message numbers their transformed todo expects.</summary>
    [Obsolete("Native-sequencer path. The workbench replay engine (ADR-0054) continues with cherry-pick --continue.")]
    public static IReadOnlyDictionary<string, string> WriteContinue(
        string sessionDirectory,
        IReadOnlyList<string> messageFiles)
    {
        return WriteHelpers(sessionDirectory, messageFiles, copyTransformedTodo: false, resetCounter: false);
    }

    private static IReadOnlyDictionary<string, string> WriteHelpers(
        string sessionDirectory,
        IReadOnlyList<string> messageFiles,
        bool copyTransformedTodo,
        bool resetCounter)
    {
        Directory.CreateDirectory(sessionDirectory);
        var transformedTodo = Path.Combine(sessionDirectory, TransformedTodoFileName);
        var sequenceEditorPath = Path.Combine(sessionDirectory, SequenceEditorName);
        var messageEditorPath = Path.Combine(sessionDirectory, MessageEditorName);
        var counterPath = Path.Combine(sessionDirectory, "counter.txt");

        // Message files are numbered from 1. For example, messageFiles[0] is written to
        // message_1.txt, which matches the counter's increment-then-read order.
        for (int index = 0; index < messageFiles.Count; index++)
        {
            AtomicFileStore.WriteAllText(
                Path.Combine(sessionDirectory, $"message_{index + 1}.txt"),
                messageFiles[index]);
        }

        // On continue, an existing counter is kept. If it holds 2, the next message edit uses
        // message_3.txt. A missing counter is recreated at 0 so the script's `cat` has a number to
        // read.
        if (resetCounter || !File.Exists(counterPath))
        {
            AtomicFileStore.WriteAllText(counterPath, "0");
        }

        var sequenceEditor = copyTransformedTodo
            ? "#!/bin/sh\ncp \"" + ToShellPath(transformedTodo) + "\" \"$1\"\n"
            : "#!/bin/sh\nexit 0\n";
        var messageEditor = BuildMessageScript(sessionDirectory, counterPath);

        WriteVerified(sequenceEditorPath, sequenceEditor);
        WriteVerified(messageEditorPath, messageEditor);

        TryMakeExecutable(sequenceEditorPath);
        TryMakeExecutable(messageEditorPath);

        // The message editor is installed only when there are messages or this is the apply pass.
        // For example, continue with zero messages gets `true`.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GIT_SEQUENCE_EDITOR"] = QuoteForGit(sequenceEditorPath),
            ["GIT_EDITOR"] = (messageFiles.Count > 0 || copyTransformedTodo)
                ? QuoteForGit(messageEditorPath)
                : "true"
        };
    }

    [Obsolete("Native-sequencer exec helper. The replay engine (ADR-0054) applies squash dates with commit --date.")]
    public static string FormatSquashDateExec(string helperPath, int group)
    {
        // Groups start at 1 to match the squash-date-{n}.txt names that WriteSquashDateInputs
        // produces from index + 1. Zero or a negative group throws.
        if (group <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(group));
        }

        // Produces the helper path in double quotes, escaped by ToShellPath, followed by the group
        // number as the script's $1.
        return $"\"{ToShellPath(helperPath)}\" {group}";
    }

    [Obsolete("Native-sequencer exec helper. The replay engine (ADR-0054) applies squash dates with commit --date.")]
    public static void WriteSquashDateHelper(string sessionDirectory, bool gpgSign)
    {
        Directory.CreateDirectory(sessionDirectory);
        var scriptPath = Path.Combine(sessionDirectory, SquashDateHelperName);
        var markerPath = Path.Combine(sessionDirectory, SquashDateSignMarkerName);

        // The script checks the marker at run time. Deleting it when signing is off stops an
        // earlier signed setting from carrying over.
        if (gpgSign)
        {
            AtomicFileStore.WriteAllText(markerPath, "1\n");
        }
        else if (File.Exists(markerPath))
        {
            File.Delete(markerPath);
        }

        // `git commit --amend --only` amends HEAD with a new date while preserving its existing
        // author. Missing per-group inputs fall back to the current UTC time.
        var body = "#!/bin/sh\n"
            + "dir=\"" + ToShellPath(sessionDirectory) + "\"\n"
            + "n=$1\n"
            + "file=\"$dir/squash-date-${n}.txt\"\n"
            + "if [ -f \"$file\" ]; then\n"
            + "  when=$(tr -d '\\r\\n' < \"$file\")\n"
            + "else\n"
            + "  when=$(date -u +%Y-%m-%dT%H:%M:%SZ)\n"
            + "fi\n"
            + "if [ -f \"$dir/squash-date-sign\" ]; then\n"
            + "  git commit --amend --only --no-edit --date=\"$when\" --gpg-sign\n"
            + "else\n"
            + "  git commit --amend --only --no-edit --date=\"$when\" --no-gpg-sign\n"
            + "fi\n";

        // The script strips CR and LF from the date file, so the trailing newline written by
        // WriteSquashDateInputs and any Windows line endings never reach `--date`.
        WriteVerified(scriptPath, body);
        TryMakeExecutable(scriptPath);
    }

    public static void WriteSquashDateInputs(string sessionDirectory, IReadOnlyList<string> dates)
    {
        Directory.CreateDirectory(sessionDirectory);
        // All old inputs are removed first, so a group left out of the new list falls back to the
        // current UTC time instead of a stale date.
        foreach (var existing in Directory.EnumerateFiles(sessionDirectory, "squash-date-*.txt"))
        {
            File.Delete(existing);
        }

        for (int index = 0; index < dates.Count; index++)
        {
            var value = dates[index];
            // Null or empty entries write no file. For example, ["a", "", "c"] writes
            // squash-date-1 and squash-date-3, and group 2 uses the current time.
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            AtomicFileStore.WriteAllText(
                Path.Combine(sessionDirectory, $"squash-date-{index + 1}.txt"),
                value + "\n");
        }
    }

    public static Dictionary<string, string> HashHelpers(string sessionDirectory)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing directory gives an empty map, which VerifyHelpers matches only against an
        // empty expected set.
        if (!Directory.Exists(sessionDirectory))
        {
            return hashes;
        }

        // Results are keyed by bare file name, and the three patterns cannot match the same file,
        // so no entry overwrites another.
        foreach (var file in Directory.EnumerateFiles(sessionDirectory, "sequence-editor*")
            .Concat(Directory.EnumerateFiles(sessionDirectory, "message-editor*"))
            .Concat(Directory.EnumerateFiles(sessionDirectory, SquashDateHelperName)))
        {
            hashes[Path.GetFileName(file)] = HashFile(file);
        }

        return hashes;
    }

    public static bool VerifyHelpers(string sessionDirectory, IReadOnlyDictionary<string, string> expected)
    {
        var current = HashHelpers(sessionDirectory);
        // The count check catches extra helpers on disk, and the loop catches missing or changed
        // ones. Together they require the two sets to match exactly.
        if (current.Count != expected.Count)
        {
            return false;
        }

        foreach (var (name, expectedHash) in expected)
        {
            if (!current.TryGetValue(name, out var actual) ||
                !string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static string HashFile(string path)
    {
        // Hashes the raw bytes, so any change in line endings or encoding changes the result.
        var bytes = SHA256.HashData(File.ReadAllBytes(path));
        return Convert.ToHexString(bytes);
    }

    private static void WriteVerified(string path, string contents)
    {
        AtomicFileStore.WriteAllText(path, contents);
        // Reading the file back catches a write that did not land as intended. A mismatch throws
        // IOException rather than letting Git run a different script.
        var read = File.ReadAllText(path);
        if (!string.Equals(read, contents, StringComparison.Ordinal))
        {
            throw new IOException("Failed to verify helper script contents at " + path + ".");
        }
    }

    /// <summary>
    /// The message helper increments a durable counter before every `GIT_EDITOR`
    /// invocation. This yields deterministic numbering across sequencer steps without
    /// passing process-level state through Git.
    /// </summary>
    private static string BuildMessageScript(string directory, string counterPath)
    {
        // Git passes the message file as $1. Because the counter is written before the lookup, the
        // first call reads message_1.txt. If that numbered file is missing, $1 is left alone and
        // Git keeps its own message.
        return "#!/bin/sh\n"
            + "counter=\"" + ToShellPath(counterPath) + "\"\n"
            + "dir=\"" + ToShellPath(directory) + "\"\n"
            + "n=$(cat \"$counter\")\n"
            + "n=$((n + 1))\n"
            + "printf '%s\\n' \"$n\" > \"$counter\"\n"
            + "msg=\"$dir/message_${n}.txt\"\n"
            + "if [ -f \"$msg\" ]; then\n"
            + "  cp \"$msg\" \"$1\"\n"
            + "fi\n";
    }

    private static string QuoteForGit(string path)
    {
        // On Windows, Git for Windows uses its bundled Unix-style shell to execute
        // these paths, and a literal backslash inside a shell word is treated as an escape
        // character (it eats the next character). Use forward slashes throughout; sh and
        // Git for Windows both accept this form.
        var normalized = OperatingSystem.IsWindows() ? path.Replace('\\', '/') : path;
        // Wrapping the path in double quotes keeps a path with spaces as one shell word when Git
        // runs it.
        return "\"" + normalized + "\"";
    }

    private static string ToShellPath(string path)
    {
        // See `QuoteForGit` for why we normalize Windows separators to forward slashes
        // before threading the path through double-quoted shell constructs.
        var normalized = OperatingSystem.IsWindows() ? path.Replace('\\', '/') : path;
        // Escaping runs after the slashes are normalized, so on Windows no path separators remain
        // to be doubled.
        return EscapeForDoubleQuotedSh(normalized);
    }

    private static string EscapeForDoubleQuotedSh(string path)
    {
        // The backslash is escaped first. This stops the backslashes added for `"`, `$` and the
        // backtick from being doubled again. For example, a"b$c becomes a\"b\$c.
        return path
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("$", "\\$", StringComparison.Ordinal)
            .Replace("`", "\\`", StringComparison.Ordinal);
    }

    private static void TryMakeExecutable(string path)
    {
        // The Windows branch sets no mode bits, because Git for Windows' shell runs the scripts as
        // they are.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // These bits equal mode 0755. If setting them fails, the script stays written and the
            // error is swallowed.
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
