/*
 * Starts one git process per request and turns its run into a GitCommandResult. The executable
 * path is fetched on each call, config overrides go in as -c pairs ahead of the request's
 * arguments, and environment overrides are laid over the inherited environment. Output is
 * collected as raw bytes and error text while standard input is written and closed. A launch
 * failure comes back as a result with exit code -1 and a LaunchError, not as an exception.
 * RunCheckedAsync adds throwing for an unsuccessful result.
 */
using System.Diagnostics;
using MultiGitGui.Core.Git;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Runs git for the standalone diff process: the executable from <see cref="DiffToolGitExecutable"/>,
/// the request's config overrides and standard input, no transcript and no log.
/// </summary>
internal sealed class SimpleGitRunner : IGitProcessRunner
{
    public async Task<GitCommandResult> RunAsync(GitCommandRequest request, CancellationToken cancellationToken)
    {
        var git = await DiffToolGitExecutable.GetPathAsync().ConfigureAwait(false);
        var startInfo = new ProcessStartInfo(git)
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // git reads -c as a setting only before the subcommand, so these go ahead of the request's
        // arguments.
        foreach (var setting in request.ConfigOverrides)
        {
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(setting);
        }

        foreach (var argument in request.Arguments)
            startInfo.ArgumentList.Add(argument);
        if (request.EnvironmentOverrides is { } environment)
        {
            foreach (var (key, value) in environment)
                startInfo.Environment[key] = value;
        }

        // Only for display: arguments are joined unquoted and the -c settings are left out.
        var commandLine = "git " + string.Join(' ', request.Arguments);
        var stopwatch = Stopwatch.StartNew();
        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return Result(request, commandLine, -1, [], string.Empty, stopwatch.Elapsed, launchError: ex.Message);
        }

        if (process is null)
            return Result(request, commandLine, -1, [], string.Empty, stopwatch.Elapsed, launchError: "git could not be started.");

        using (process)
        {
            // Both readers start before input is written, so git cannot stall on a full output
            // pipe while this side is still writing.
            var output = new MemoryStream();
            var outputTask = process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                if (request.StandardInput is { } input)
                    await process.StandardInput.BaseStream.WriteAsync(input, cancellationToken).ConfigureAwait(false);
                // Closed even when there is no input, so a git command reading standard input sees
                // its end instead of waiting.
                process.StandardInput.Close();
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                // Awaited after exit, so all output is drained before the result is built.
                await outputTask.ConfigureAwait(false);
                var error = await errorTask.ConfigureAwait(false);
                return Result(request, commandLine, process.ExitCode, output.ToArray(), error, stopwatch.Elapsed);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run must not leave git running in the background.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // Rethrown after the process tree is killed; an InvalidOperationException from
                // Kill means the process had already gone.
                throw;
            }
        }
    }

    public async Task<GitCommandResult> RunCheckedAsync(GitCommandRequest request, CancellationToken cancellationToken)
    {
        var result = await RunAsync(request, cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? result : throw new GitCommandException(result);
    }

    private static GitCommandResult Result(
        GitCommandRequest request,
        string commandLine,
        int exitCode,
        byte[] output,
        string error,
        TimeSpan duration,
        string? launchError = null) => new()
    {
        WorkingDirectory = request.WorkingDirectory,
        Arguments = request.Arguments,
        CommandLine = commandLine,
        ExitCode = exitCode,
        StandardOutputBytes = output,
        StandardError = error,
        Duration = duration,
        LaunchError = launchError,
        Label = request.Label,
        ExpectsBinaryOutput = request.ExpectsBinaryOutput,
    };
}
