using System.Text;

namespace MultiGitGui.Core.Git;

/// <summary>
/// What one run of <see cref="ProcessLauncher"/> produced: exit code, raw output, timing and how
/// the run ended.
/// </summary>
public sealed class RawProcessResult
{
    /// <summary>UTF-8 without a byte order mark; invalid bytes decode as U+FFFD.</summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    private string? _standardOutput;

    public int ExitCode { get; init; }

    public byte[] StandardOutputBytes { get; init; } = [];

    public string StandardError { get; init; } = string.Empty;

    public TimeSpan Duration { get; init; }

    public bool TimedOut { get; init; }

    public bool Canceled { get; init; }

    /// <summary>Set when the process could not be started at all.</summary>
    public string? LaunchError { get; init; }

    public string StandardOutput => _standardOutput ??= Utf8.GetString(StandardOutputBytes);

    public bool Succeeded => ExitCode == 0 && !TimedOut && !Canceled && LaunchError is null;
}
