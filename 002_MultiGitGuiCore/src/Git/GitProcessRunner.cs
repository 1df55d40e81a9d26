using MultiGitGui.Core.Services;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Runs git for one <see cref="GitCommandRequest"/>: the executable and environment come from
/// <see cref="IGitEnvironment"/>, the time limit from the request or the environment's local or
/// network timeout. Every result goes to the operation transcript, and to the operation log when
/// the request asks for it.
/// </summary>
public sealed class GitProcessRunner : IGitProcessRunner
{
    /// <summary>Placed before the config overrides: no pager, and no colour codes in parsed output.</summary>
    private static readonly string[] GlobalArguments = ["--no-pager", "-c", "color.ui=false"];

    private readonly IGitEnvironment _environment;
    private readonly IOperationTranscriptRecorder _transcript;
    private readonly IOperationLog _log;
    private readonly Lock _gate = new();
    private Task<GitExecutableInfo>? _firstLocate;

    public GitProcessRunner(IGitEnvironment environment, IOperationTranscriptRecorder transcript, IOperationLog log)
    {
        _environment = environment;
        _transcript = transcript;
        _log = log;
    }

    public async Task<GitCommandResult> RunAsync(GitCommandRequest request, CancellationToken cancellationToken)
    {
        var executable = await GetExecutableAsync().ConfigureAwait(false);
        var arguments = new List<string>(GlobalArguments);
        foreach (var setting in request.ConfigOverrides)
        {
            arguments.Add("-c");
            arguments.Add(setting);
        }

        arguments.AddRange(request.Arguments);

        RawProcessResult raw;
        if (!executable.IsUsable)
        {
            raw = new RawProcessResult { ExitCode = -1, LaunchError = executable.Error ?? "Git was not found." };
        }
        else
        {
            var environment = new Dictionary<string, string>(_environment.BuildEnvironment(), StringComparer.Ordinal);
            foreach (var (key, value) in request.EnvironmentOverrides ?? new Dictionary<string, string>())
            {
                environment[key] = value;
            }

            var timeout = request.Timeout ?? (request.IsNetworkOperation ? _environment.NetworkTimeout : _environment.LocalTimeout);
            raw = await ProcessLauncher.RunAsync(
                    executable.Path,
                    arguments,
                    request.WorkingDirectory,
                    environment,
                    request.StandardInput,
                    timeout,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        var result = new GitCommandResult
        {
            WorkingDirectory = request.WorkingDirectory,
            Arguments = request.Arguments,
            CommandLine = FormatCommandLine(arguments.Skip(GlobalArguments.Length)),
            ExitCode = raw.ExitCode,
            StandardOutputBytes = raw.StandardOutputBytes,
            StandardError = raw.StandardError,
            Duration = raw.Duration,
            TimedOut = raw.TimedOut,
            Canceled = raw.Canceled,
            LaunchError = raw.LaunchError,
            Label = request.Label ?? (request.Arguments.Count > 0 ? request.Arguments[0] : "git"),
            ExpectsBinaryOutput = request.ExpectsBinaryOutput,
        };

        _transcript.Record(result, request.IsBackgroundRead);
        if (request.Log)
        {
            _log.RecordCommand(result);
        }

        return result;
    }

    public async Task<GitCommandResult> RunCheckedAsync(GitCommandRequest request, CancellationToken cancellationToken)
    {
        var result = await RunAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Canceled)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (!result.Succeeded)
        {
            throw new GitCommandException(result);
        }

        return result;
    }

    /// <summary>
    /// The located git. When nothing has located it yet (the program normally refreshes the
    /// environment at start), the first run locates it once.
    /// </summary>
    private Task<GitExecutableInfo> GetExecutableAsync()
    {
        var executable = _environment.Executable;
        if (executable.IsUsable)
        {
            return Task.FromResult(executable);
        }

        lock (_gate)
        {
            return _firstLocate ??= _environment.RefreshAsync(CancellationToken.None);
        }
    }

    /// <summary>"git" and the arguments, each one quoted when it holds spaces or quotes.</summary>
    private static string FormatCommandLine(IEnumerable<string> arguments) =>
        "git " + string.Join(' ', arguments.Select(static argument =>
            argument.Length == 0 || argument.IndexOfAny([' ', '\t', '"', '\'']) >= 0
                ? "\"" + argument.Replace("\"", "\\\"", StringComparison.Ordinal) + "\""
                : argument));
}
