namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes one git invocation. Immutable; a command can be shown, logged and
/// replayed from this record.
/// </summary>
public sealed record GitCommandRequest
{
    /// <summary>
    /// The directory git runs in (<c>ProcessStartInfo.WorkingDirectory</c>).
    /// </summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// Arguments after <c>git</c>, excluding the global flags the runner adds.
    /// </summary>
    public required IReadOnlyList<string> Arguments { get; init; }

    /// <summary>
    /// Extra <c>-c key=value</c> flags placed between the global flags and
    /// <see cref="Arguments"/>.
    /// </summary>
    public IReadOnlyList<string> ConfigOverrides { get; init; } = [];

    /// <summary>
    /// Bytes written to the child's standard input before it is closed.
    /// </summary>
    public byte[]? StandardInput { get; init; }

    /// <summary>
    /// True for clone/fetch/pull/push/ls-remote.
    /// </summary>
    public bool IsNetworkOperation { get; init; }

    /// <summary>
    /// True for reads issued from the periodic refresh pass. Never set on
    /// operator-initiated actions.
    /// </summary>
    public bool IsBackgroundRead { get; init; }

    /// <summary>
    /// Overrides the default timeout. <c>null</c> uses the runner's default.
    /// </summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>
    /// Short human label used by the UI and log search (e.g. "Fetch All").
    /// When null, the label is derived from the first argument.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Whether the operation is recorded in the per-repository log.
    /// </summary>
    public bool Log { get; init; } = true;

    /// <summary>
    /// True for reads whose output is machine-consumed bytes that must not be
    /// decoded as text — <c>git cat-file</c>, binary hunks, blob export.
    /// </summary>
    public bool ExpectsBinaryOutput { get; init; }

    /// <summary>
    /// Environment entries added to the child's inherited environment.
    /// </summary>
    public IReadOnlyDictionary<string, string>? EnvironmentOverrides { get; init; }
}
