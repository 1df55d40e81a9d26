using System.Diagnostics;
using System.Text;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.Services;

/// <summary>
/// Runs one command line typed into the terminal panel.
/// </summary>
public interface IQuickTerminalRunner
{
    /// <summary>
    /// Runs <paramref name="commandLine"/> in <paramref name="workingDirectory"/> and hands every
    /// line it writes, standard output and error alike, to <paramref name="output"/>, possibly from
    /// a background thread. Returns the exit code; cancelling kills the process tree.
    /// </summary>
    Task<int> RunAsync(string workingDirectory, string commandLine, Action<string> output, CancellationToken cancellationToken);
}

/// <summary>
/// Splits the command line into a program and its arguments and starts the program directly, with
/// no shell in between, so pipes and redirections are not interpreted. <c>git</c> resolves to the
/// Git executable and environment the rest of the program uses.
/// </summary>
public sealed class QuickTerminalRunner : IQuickTerminalRunner
{
    private readonly IGitEnvironment _git;

    public QuickTerminalRunner(IGitEnvironment git)
    {
        _git = git;
    }

    public async Task<int> RunAsync(string workingDirectory, string commandLine, Action<string> output, CancellationToken cancellationToken)
    {
        var words = SplitCommandLine(commandLine);
        if (words.Count == 0)
        {
            return 0;
        }

        var isGit = string.Equals(words[0], "git", StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo
        {
            FileName = isGit && _git.Executable.IsUsable ? _git.Executable.Path : words[0],
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in words.Skip(1))
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (isGit)
        {
            // A null value in the Git environment means the variable must not be inherited.
            foreach (var (name, value) in _git.BuildEnvironment())
            {
                if (value is null)
                {
                    startInfo.Environment.Remove(name);
                }
                else
                {
                    startInfo.Environment[name] = value;
                }
            }
        }

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) output(e.Data); };
        process.Start();
        // Nothing is typed into the program, so one that waits for input sees end of file at once.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            throw;
        }

        // The parameterless wait returns only after both output streams reached their end.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Whitespace separates words; single or double quotes keep a word together, and a backslash
    /// inside double quotes escapes the next character. <c>commit -m "two words"</c> gives three
    /// words.
    /// </summary>
    internal static List<string> SplitCommandLine(string commandLine)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        var inWord = false;
        char quote = '\0';
        for (var i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                else if (c == '\\' && quote == '"' && i + 1 < commandLine.Length)
                {
                    current.Append(commandLine[++i]);
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                inWord = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inWord)
                {
                    words.Add(current.ToString());
                    current.Clear();
                    inWord = false;
                }
            }
            else
            {
                current.Append(c);
                inWord = true;
            }
        }

        if (inWord)
        {
            words.Add(current.ToString());
        }

        return words;
    }
}
