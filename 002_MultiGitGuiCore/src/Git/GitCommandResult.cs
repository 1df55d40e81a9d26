namespace MultiGitGui.Core.Git;

/// <summary>
/// The saved output of one git invocation plus its display metadata. Output is
/// retained as raw bytes because some outputs (<c>cat-file --batch</c>, binary
/// patches, <c>-z</c> listings) are not valid UTF-8.
/// </summary>
public sealed class GitCommandResult
{
    /// <summary>
    /// Lazily filled by StandardOutput; decoding happens at most once per result because the bytes
    /// never change after init.
    /// </summary>
    private string? _standardOutput;

    /// <summary>The directory git ran in, recorded for the per-repository log.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>The arguments passed after the global flags.</summary>
    public required IReadOnlyList<string> Arguments { get; init; }

    /// <summary>
    /// The command as a single shell-style line for display and logging.
    /// </summary>
    public required string CommandLine { get; init; }

    /// <summary>Process exit code; meaningful only when <see cref="Succeeded"/> is true or git returned a defined non-zero.</summary>
    public required int ExitCode { get; init; }

    /// <summary>Raw stdout bytes, never line-trimmed. Helpers below produce trimmed/line/NUL views.</summary>
    public required byte[] StandardOutputBytes { get; init; }

    /// <summary>Raw stderr bytes decoded as text for logging and the failure summary.</summary>
    public required string StandardError { get; init; }

    /// <summary>Wall time between process start and exit (or kill).</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>True when the run hit its timeout. Distinct from any git exit code.</summary>
    public bool TimedOut { get; init; }

    /// <summary>True when the run was cancelled. Distinct from timeout.</summary>
    public bool Canceled { get; init; }

    /// <summary>Set when the process could not be started at all (missing git, bad working directory).</summary>
    public string? LaunchError { get; init; }

    /// <summary>The effective label used by the UI and log.</summary>
    public string? Label { get; init; }

    /// <summary>Mirrors <see cref="GitCommandRequest.ExpectsBinaryOutput"/> so consumers know whether decoding stdout as UTF-8 is meaningful at all.</summary>
    public bool ExpectsBinaryOutput { get; init; }

    /// <summary>
    /// Output decoded as UTF-8, trailing newline included. Decoded on demand
    /// and cached.
    /// </summary>
    public string StandardOutput => _standardOutput ??= RawProcessResult.Utf8.GetString(StandardOutputBytes);

    /// <summary>
    /// True only when git exited 0 and was neither timed out nor cancelled nor
    /// failed to launch. Exit code alone is not sufficient signal.
    /// </summary>
    public bool Succeeded => ExitCode == 0 && !TimedOut && !Canceled && LaunchError is null;

    /// <summary>
    /// <see cref="StandardOutput"/>, unless the command declared
    /// <c>ExpectsBinaryOutput</c>, in which case a size summary is reported
    /// instead of the undecodable bytes.
    /// </summary>
    public string TextOutputForLogging => ExpectsBinaryOutput
        ? (StandardOutputBytes.Length == 0 ? string.Empty : $"<{StandardOutputBytes.Length} bytes of binary output>")
        : StandardOutput;

    /// <summary>Coarse classification used to choose an operator-facing message. <see cref="GitFailureKind.None"/> on success.</summary>
    public GitFailureKind FailureKind => Succeeded
        ? GitFailureKind.None
        : (SyntheticFailureKind ?? GitFailureClassifier.Classify(this));

    /// <summary>One clear line explaining the failure, derived from stderr, timeout or launch error.</summary>
    public string FailureSummary
    {
        get
        {
            // Success wins over every other field, so a NoOp result carrying a message never
            // reports that message as a failure.
            if (Succeeded)
            {
                return string.Empty;
            }

            // Launch errors come first because no process ran, so exit code, stderr and the
            // timeout/cancel flags carry nothing useful; an empty string falls through.
            if (LaunchError is { Length: > 0 } launch)
            {
                return launch;
            }

            // Cancellation is checked before timeout so a run that was both killed by the caller
            // and past its deadline reports the caller's action.
            if (Canceled)
            {
                return "The operation was cancelled.";
            }

            if (TimedOut)
            {
                return "The command timed out. Increase the timeout in Settings if this is expected.";
            }

            // Stderr is preferred; stdout is only consulted for text commands, since binary output
            // decoded as UTF-8 would yield a garbage line.
            string? line = FirstMeaningfulLine(StandardError) ?? (ExpectsBinaryOutput ? null : FirstMeaningfulLine(StandardOutput));
            // When neither stream has a usable line, the exit code is the only remaining fact,
            // e.g. "git exited with code 128.".
            return line ?? $"git exited with code {ExitCode}.";
        }
    }

    /// <summary>The raw output with surrounding whitespace removed, for scalar-valued queries.</summary>
    public string Trimmed() => StandardOutput.Trim();

    /// <summary>Output split into non-empty lines, trailing <c>\r</c> removed. For line-oriented listings only.</summary>
    public string[] Lines() => StandardOutput
        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(static line => line.TrimEnd('\r'))
        .ToArray();

    /// <summary>
    /// Output split on NUL with empty segments dropped, for <c>-z</c> listings.
    /// </summary>
    public string[] NulSeparatedFields() => StandardOutput.Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A result representing a skipped or idempotent no-op (already on that
    /// branch, remote missing and not required, tag already exists). Exit 0,
    /// no output.
    /// </summary>
    public static GitCommandResult NoOp(string label, string? message = null) => new()
    {
        WorkingDirectory = string.Empty,
        Arguments = [],
        CommandLine = label,
        ExitCode = 0,
        StandardOutputBytes = message is null ? [] : RawProcessResult.Utf8.GetBytes(message),
        StandardError = string.Empty,
        Duration = TimeSpan.Zero,
        Label = label
    };

    /// <summary>
    /// A synthetic failure for errors detected before git ever runs (working
    /// directory missing, destination occupied, network confirmation declined).
    /// Carries a stable <see cref="GitFailureKind"/> so log search and the UI do
    /// not parse message text to recover what went wrong.
    /// </summary>
    public static GitCommandResult Synthetic(string label, GitFailureKind kind, string message) => new()
    {
        WorkingDirectory = string.Empty,
        Arguments = [],
        CommandLine = label,
        ExitCode = 1,
        StandardOutputBytes = [],
        StandardError = message,
        Duration = TimeSpan.Zero,
        Label = label,
        SyntheticFailureKind = kind
    };

    /// <summary>Stable kind for synthetic preflight failures; overrides stderr classification when set.</summary>
    public GitFailureKind? SyntheticFailureKind { get; init; }

    /// <summary>
    /// Returns the first trimmed line that still has content after banner and prefix stripping, or
    /// null when every line is empty or skipped.
    /// </summary>
    private static string? FirstMeaningfulLine(string text)
    {
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Diagnostics are often framed as "@@@ ... @@@" banners.
            if (line.StartsWith('@') || line.EndsWith('@'))
            {
                // Strips banner framing on both ends, e.g. "@@@ WARNING @@@" becomes "WARNING"; a
                // line of only '@' is dropped.
                line = line.Trim('@').Trim();
                if (line.Length == 0)
                {
                    continue;
                }
            }

            // Bare "remote:" lines are diagnostic prefixes, not the actionable
            // message by themselves.
            if (line.Length <= 8 && line.StartsWith("remote:", StringComparison.OrdinalIgnoreCase))
            {
                // Length 8 or less only admits "remote:" plus at most one trailing character, so
                // "remote: error ..." lines are kept as messages.
                continue;
            }

            return line;
        }

        return null;
    }
}
