/*
 * Collects log entries in a bounded in-memory list and copies each one to a text file per day.
 * Every public entry point builds an OperationLogEntry, passes its text through
 * SecretRedactor.Redact and hands it to Add. Add swaps in a new immutable array and writes the
 * file line under one lock, then raises EntryAdded. Entries hands out the current array, so a
 * caller's copy never changes under it.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Services;

/// <summary>
/// One row of the operation log: a message, or a git command with its outcome and output.
/// </summary>
public sealed record OperationLogEntry
{
    public required DateTimeOffset Timestamp { get; init; }

    public required OperationLogLevel Level { get; init; }

    /// <summary>The one-line summary: the message, or the command with its exit code and time.</summary>
    public required string Header { get; init; }

    /// <summary>The command's redacted output; empty for a message.</summary>
    public string Output { get; init; } = string.Empty;

    /// <summary>True for errors and failed commands.</summary>
    public bool IsFailure { get; init; }

    /// <summary>
    /// For a command, this is the working directory, or null when that is empty; for a message, it
    /// is whatever the caller passed.
    /// </summary>
    public string? RepositoryPath { get; init; }

    public string? RepositoryName { get; init; }
}

/// <summary>
/// The program's in-memory operation log (the newest <see cref="MaxEntries"/> entries), also
/// appended to a daily file in the logs folder.
/// </summary>
public sealed class OperationLog : IOperationLog
{
    public const int MaxEntries = 2000;

    private readonly IStoragePathProvider _paths;
    private readonly Lock _gate = new();
    private ImmutableArray<OperationLogEntry> _entries = ImmutableArray<OperationLogEntry>.Empty;

    public OperationLog(IStoragePathProvider paths)
    {
        _paths = paths;
    }

    public ImmutableArray<OperationLogEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                return _entries;
            }
        }
    }

    public event EventHandler<OperationLogEntry>? EntryAdded;

    public event EventHandler? Cleared;

    public void Information(string message, string? repositoryPath = null, string? repositoryName = null) =>
        AddMessage(OperationLogLevel.Information, message, repositoryPath, repositoryName);

    public void Warning(string message, string? repositoryPath = null, string? repositoryName = null) =>
        AddMessage(OperationLogLevel.Warning, message, repositoryPath, repositoryName);

    public void Error(string message, string? repositoryPath = null, string? repositoryName = null) =>
        AddMessage(OperationLogLevel.Error, message, repositoryPath, repositoryName);

    /// <summary>
    /// Outcome is "ok" or the result's FailureSummary. The duration is rounded to whole
    /// milliseconds with invariant formatting, giving a header that ends in "(ok, 153 ms)".
    /// </summary>
    public void RecordCommand(GitCommandResult result, string? repositoryName = null)
    {
        var outcome = result.Succeeded ? "ok" : result.FailureSummary;
        var output = new StringBuilder();
        if (result.LaunchError is { Length: > 0 } launchError)
        {
            output.AppendLine(launchError);
        }

        output.Append(result.TextOutputForLogging);
        if (result.StandardError.Length > 0)
        {
            // Stderr starts on its own line: stdout "a" and stderr "b" give "a", a newline, then
            // "b". No newline is added when nothing precedes it or one is already there.
            if (output.Length > 0 && output[^1] != '\n')
            {
                output.AppendLine();
            }

            output.Append(result.StandardError);
        }

        // Trailing whitespace is trimmed before redaction, so a command's final newline does not
        // show as an empty line.
        Add(new OperationLogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Level = OperationLogLevel.Command,
            Header = string.Create(CultureInfo.InvariantCulture,
                $"{SecretRedactor.Redact(result.CommandLine)} ({outcome}, {result.Duration.TotalMilliseconds:F0} ms)"),
            Output = SecretRedactor.Redact(output.ToString().TrimEnd()),
            IsFailure = !result.Succeeded,
            RepositoryPath = result.WorkingDirectory.Length > 0 ? result.WorkingDirectory : null,
            RepositoryName = repositoryName,
        });
    }

    /// <summary>
    /// Only the in-memory list is emptied; log files already written stay as they are.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries = ImmutableArray<OperationLogEntry>.Empty;
        }

        Cleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only Error sets IsFailure, so a Warning is not counted as a failure. Messages carry no
    /// output.
    /// </summary>
    private void AddMessage(OperationLogLevel level, string message, string? repositoryPath, string? repositoryName) =>
        Add(new OperationLogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Level = level,
            Header = SecretRedactor.Redact(message),
            IsFailure = level == OperationLogLevel.Error,
            RepositoryPath = repositoryPath,
            RepositoryName = repositoryName,
        });

    private void Add(OperationLogEntry entry)
    {
        lock (_gate)
        {
            // ImmutableArray operations return new arrays. At 2000 entries, RemoveAt(0) followed
            // by Add yields 2000 again, with the oldest gone.
            _entries = _entries.Length >= MaxEntries
                ? _entries.RemoveAt(0).Add(entry)
                : _entries.Add(entry);
            // The line is written while the lock is held, so lines reach the file in the same
            // order as entries enter the list.
            AppendToFile(entry);
        }

        // Raised outside the lock so handlers may read Entries.
        EntryAdded?.Invoke(this, entry);
    }

    /// <summary>Best effort: a log file that cannot be written never fails the operation.</summary>
    private void AppendToFile(OperationLogEntry entry)
    {
        // Only IOException and UnauthorizedAccessException are swallowed. Any other exception
        // leaves Add after the entry is already in the list and before EntryAdded is raised.
        try
        {
            // The file name carries the entry's own local date in yyyy-MM-dd form, so entries move
            // to a new file as their timestamps cross midnight.
            var file = Path.Combine(
                _paths.EnsureDirectory(StorageCategory.Logs),
                "operations-" + entry.Timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            // Each record is the time with milliseconds, the level name, an optional bracketed
            // repository name and the header, followed by any output lines.
            var text = new StringBuilder()
                .Append(entry.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ').Append(entry.Level).Append(' ');
            if (entry.RepositoryName is { Length: > 0 } name)
            {
                text.Append('[').Append(name).Append("] ");
            }

            text.AppendLine(entry.Header);
            if (entry.Output.Length > 0)
            {
                text.AppendLine(entry.Output);
            }

            File.AppendAllText(file, text.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
