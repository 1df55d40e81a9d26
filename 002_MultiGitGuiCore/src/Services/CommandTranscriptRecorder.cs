/*
 * Builds per-operation transcripts of git command results. BeginOperation opens a context and
 * BeginRepositoryRun tags later records with a repository; both live in AsyncLocal slots so they
 * follow async continuations, and disposing either scope restores the value it replaced. Record
 * redacts and caps each result and files it into the current context, and Freeze copies that
 * context into an immutable snapshot. Results recorded while no operation is open are dropped.
 */
using System.Collections.Immutable;
using System.Text;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Collects command transcripts across asynchronous continuations without any
/// process-global shared buffer. Each visible operation owns one context,
/// parallel repositories owns one attribution scope, and background
/// refreshes never join a user operation opportunistically after it starts.
/// </summary>
public sealed class CommandTranscriptRecorder : IOperationTranscriptRecorder
{
    /// <summary>
    /// Per-command cap applied in BuildOutput; the line break and truncation marker are appended
    /// after the cut, so a capped output runs slightly past this length.
    /// </summary>
    public const int MaxCommandOutputCharacters = 16_000;
    /// <summary>
    /// Per-repository budget, summed over entry output lengths in RepositoryBucket.Add; the oldest
    /// entries are dropped once it is exceeded.
    /// </summary>
    public const int MaxRunOutputCharacters = 256 * 1024;
    public const string TruncationMarker = "... output truncated ...";

    /// <summary>
    /// A flow started before BeginOperation keeps seeing the earlier value, while tasks started
    /// after it share the same context object.
    /// </summary>
    private readonly AsyncLocal<OperationContext?> _operation = new();
    private readonly AsyncLocal<BatchTarget?> _repositoryRun = new();

    public IDisposable BeginOperation()
    {
        var previous = _operation.Value;
        _operation.Value = new OperationContext();
        // The closure captures the previous context so that nested operations unwind back to the
        // outer one on dispose.
        return new RestoreScope(() => _operation.Value = previous);
    }

    public IDisposable BeginRepositoryRun(BatchTarget target)
    {
        var previous = _repositoryRun.Value;
        _repositoryRun.Value = target;
        return new RestoreScope(() => _repositoryRun.Value = previous);
    }

    public void Record(GitCommandResult result, bool isBackgroundRead = false)
    {
        var operation = _operation.Value;
        if (operation is null)
        {
            return;
        }

        // With no repository run open, the entry goes to the unattributed list.
        operation.Add(_repositoryRun.Value, BuildEntry(result, isBackgroundRead));
    }

    public TranscriptSnapshot Freeze()
    {
        var operation = _operation.Value;
        return operation is null
            ? new TranscriptSnapshot { Repositories = ImmutableArray<RepositoryTranscript>.Empty, Unattributed = ImmutableArray<TranscriptEntry>.Empty }
            : operation.Freeze();
    }

    private static TranscriptEntry BuildEntry(GitCommandResult result, bool isBackgroundRead) => new()
    {
        CommandLine = SecretRedactor.Redact(result.CommandLine),
        ExitCode = result.ExitCode,
        Output = BuildOutput(result),
        Duration = result.Duration,
        Succeeded = result.Succeeded,
        IsBackgroundRead = isBackgroundRead
    };

    /// <summary>
    /// Joins the launch error, standard output and standard error, redacting each one separately.
    /// Standard output is forced to end in a newline so that standard error starts on its own line,
    /// and the cap is applied after redaction.
    /// </summary>
    private static string BuildOutput(GitCommandResult result)
    {
        var output = new StringBuilder();
        if (!string.IsNullOrEmpty(result.LaunchError))
        {
            output.AppendLine(SecretRedactor.Redact(result.LaunchError));
        }
        var standardOutput = result.TextOutputForLogging;
        if (standardOutput.Length > 0)
        {
            output.Append(SecretRedactor.Redact(standardOutput));
            if (!standardOutput.EndsWith('\n'))
            {
                output.AppendLine();
            }
        }
        var standardError = result.StandardError;
        if (standardError.Length > 0)
        {
            output.Append(SecretRedactor.Redact(standardError));
        }
        if (output.Length == 0)
        {
            return string.Empty;
        }
        // Example: 20,000 characters are cut to the first 16,000, and then a line break and the
        // marker follow.
        if (output.Length > MaxCommandOutputCharacters)
        {
            output.Length = MaxCommandOutputCharacters;
            output.AppendLine().Append(TruncationMarker);
        }
        return output.ToString();
    }

    private sealed class RestoreScope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        public void Dispose()
        {
            // Clearing the action makes a second Dispose do nothing, so the earlier value is
            // restored only once.
            _restore?.Invoke();
            _restore = null;
        }
    }

    private sealed class OperationContext
    {
        /// <summary>
        /// The lock serialises Add and Freeze because parallel repository runs within one operation
        /// record concurrently.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly List<RepositoryBucket> _repositories = [];
        private readonly Dictionary<string, RepositoryBucket> _byPath =
            new(PathUtilities.PathComparer);
        private readonly List<TranscriptEntry> _unattributed = [];

        public void Add(BatchTarget? target, TranscriptEntry entry)
        {
            using var scope = _gate.EnterScope();
            if (target is null)
            {
                _unattributed.Add(entry);
                return;
            }

            // Buckets are keyed by path using PathUtilities.PathComparer. The list keeps them in
            // order of their first record, which is the order Freeze reports.
            if (!_byPath.TryGetValue(target.RepositoryPath, out var bucket))
            {
                bucket = new RepositoryBucket(target);
                _byPath.Add(target.RepositoryPath, bucket);
                _repositories.Add(bucket);
            }
            bucket.Add(entry);
        }

        public TranscriptSnapshot Freeze()
        {
            using var scope = _gate.EnterScope();
            return new TranscriptSnapshot
            {
                Repositories = [.. _repositories.Select(bucket => bucket.Freeze())],
                Unattributed = [.. _unattributed]
            };
        }
    }

    private sealed class RepositoryBucket(BatchTarget target)
    {
        private readonly List<TranscriptEntry> _entries = [];
        private int _outputCharacters;
        private bool _earlierEntriesOmitted;

        public void Add(TranscriptEntry entry)
        {
            _entries.Add(entry);
            _outputCharacters += entry.Output.Length;
            // Drops the oldest entries until the total is under budget, but always keeps the
            // newest one even if it alone exceeds the budget. Example: sixteen 16,000-character
            // entries total 256,000; a seventeenth brings the total to 272,000, which is over
            // 262,144, so the first is dropped and the total returns to 256,000.
            while (_outputCharacters > MaxRunOutputCharacters && _entries.Count > 1)
            {
                _outputCharacters -= _entries[0].Output.Length;
                _entries.RemoveAt(0);
                // Marks in the snapshot that its first entry is not the run's first command.
                _earlierEntriesOmitted = true;
            }
        }

        public RepositoryTranscript Freeze() => new()
        {
            RepositoryPath = target.RepositoryPath,
            RepositoryName = target.RepositoryName,
            Entries = [.. _entries],
            EarlierEntriesOmitted = _earlierEntriesOmitted
        };
    }
}
