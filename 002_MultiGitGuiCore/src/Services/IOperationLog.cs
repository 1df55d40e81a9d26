/*
 * Exposes an immutable list of log entries, with events for an added entry and for clearing. Plain
 * messages take an optional repository path and name. RecordCommand takes a finished
 * GitCommandResult and an optional name.
 */
using MultiGitGui.Core.Git;
using System.Collections.Immutable;

namespace MultiGitGui.Core.Services;

public enum OperationLogLevel
{
    Command,
    Information,
    Warning,
    Error
}

public interface IOperationLog
{
    ImmutableArray<OperationLogEntry> Entries { get; }
    event EventHandler<OperationLogEntry>? EntryAdded;
    event EventHandler? Cleared;
    void Information(string message, string? repositoryPath = null, string? repositoryName = null);
    void Warning(string message, string? repositoryPath = null, string? repositoryName = null);
    void Error(string message, string? repositoryPath = null, string? repositoryName = null);
    void RecordCommand(GitCommandResult result, string? repositoryName = null);
    void Clear();
}
