/*
 * Locates a git executable and checks that it actually runs. LocateAsync either probes a
 * configured path alone or walks a lazy, de-duplicated candidate sequence built from the process
 * PATH and then per-OS install folders. It returns the first candidate ProbeAsync reports usable,
 * plus messages for candidates that existed but failed. ProbeAsync runs git --version and, only
 * after that succeeds, git --exec-path, and turns the outcome into a GitExecutableInfo.
 * ParseVersion and FirstLine shape the output text, while EnumerateCandidatePaths and
 * PickFirstExistingPath expose the same ordering without launching anything.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Finds a usable <c>git</c> executable. The reported <c>--exec-path</c> is collected on a best-effort basis
/// and used as metadata alongside the located executable.
/// </summary>
public static partial class GitExecutableLocator
{
    /// <summary>
    /// Applied to each launch separately, so a probe that reaches the exec-path run can take up to
    /// twice this before both runs give up.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Pairs a path with how it was found, so a successful probe can report whether it came from
    /// PATH or a well-known location.
    /// </summary>
    private sealed record Candidate(string Path, GitExecutableSource Source);

    /// <summary>
    /// Captures two required numeric parts and an optional third. The first such run in the text
    /// wins, so in 'git version 2.47.0.windows.1' the groups are 2, 47 and 0.
    /// </summary>
    [GeneratedRegex(@"(\d+)\.(\d+)(?:\.(\d+))?", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern { get; }

    /// <summary>
    /// Runs a short probe (<c>--version</c>, plus <c>--exec-path</c> once that succeeds) against a specific
    /// executable and builds a <see cref="GitExecutableInfo"/> from the result.
    /// </summary>
    /// <param name="environment">
    /// The managed Git environment (<see cref="GitEnvironment.Build"/>) to run the probe with — pass the
    /// same one you intend to launch the Git operations with.
    /// </param>
    public static async Task<GitExecutableInfo> ProbeAsync(
        string executablePath,
        GitExecutableSource source,
        IReadOnlyDictionary<string, string>? environment,
        CancellationToken cancellationToken)
    {
        // Blank or whitespace input returns NotFound without launching any process.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return GitExecutableInfo.NotFound("No Git executable path was provided.");
        }

        RawProcessResult version = await ProcessLauncher.RunAsync(
                executablePath,
                ["--version"],
                null,
                environment,
                null,
                ProbeTimeout,
                cancellationToken)
            .ConfigureAwait(false);

        // The failure checks run in this order: a launch error wins over a timeout, which wins
        // over a non-zero exit. Each returns an unusable info that keeps Path and Source, so
        // callers can say which candidate failed.
        if (version.LaunchError is not null)
        {
            return new GitExecutableInfo
            {
                Path = executablePath,
                Source = source,
                IsUsable = false,
                Error = version.LaunchError,
            };
        }

        if (version.TimedOut)
        {
            return new GitExecutableInfo
            {
                Path = executablePath,
                Source = source,
                IsUsable = false,
                Error = "'git --version' did not finish in time. On macOS this usually means the command line developer tools are not installed yet and the shim is waiting on a dialog.",
            };
        }

        if (!version.Succeeded)
        {
            // Stderr is preferred as the message. When it is empty or whitespace, the exit code is
            // reported instead; for example, exit code 128 gives text ending in 'code 128.'
            string stderr = version.StandardError.Trim();
            return new GitExecutableInfo
            {
                Path = executablePath,
                Source = source,
                IsUsable = false,
                Error = stderr.Length > 0 ? stderr : $"'git --version' exited with code {version.ExitCode}.",
            };
        }

        // Only the trimmed first line of stdout is kept. Version can still be null when no
        // digits.digits run is found, and the executable still counts as usable.
        string versionText = FirstLine(version.StandardOutput);
        Version? parsedVersion = ParseVersion(versionText);

        // Best-effort only.
        RawProcessResult execPath = await ProcessLauncher.RunAsync(
                executablePath,
                ["--exec-path"],
                null,
                environment,
                null,
                ProbeTimeout,
                cancellationToken)
            .ConfigureAwait(false);
        // When this second run does not succeed, ExecPath stays null; the probe remains usable
        // either way.
        string? execPathText = execPath.Succeeded ? FirstLine(execPath.StandardOutput) : null;

        // HasPosixShell is true only when GitPosixShell.Resolve returns non-null for the
        // executable path and the possibly null exec path.
        return new GitExecutableInfo
        {
            Path = executablePath,
            Source = source,
            VersionText = versionText,
            Version = parsedVersion,
            ExecPath = execPathText,
            IsUsable = true,
            HasPosixShell = GitPosixShell.Resolve(executablePath, execPathText) is not null,
        };
    }

    /// <summary>
    /// Uses the configured path when one is given; otherwise probes PATH, then a set of well-known install locations.
    /// Without a configured path, returns <see cref="GitExecutableInfo.NotFound"/> when nothing works; the failed
    /// attempts are listed alongside the result.
    /// </summary>
    /// <param name="environment">The managed Git environment to run the probes with.</param>
    public static async Task<(GitExecutableInfo Info, IReadOnlyList<string> Attempts)> LocateAsync(
        string? configuredPath,
        IReadOnlyDictionary<string, string>? environment,
        CancellationToken cancellationToken)
    {
        // Holds one message per candidate that existed but failed its probe. Missing files add no
        // message, so this can be empty even when nothing was found.
        List<string> attempts = [];

        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // The trimmed setting goes through PathUtilities.ExpandHome before probing, and the
            // expanded form is what appears in the attempt message.
            string expanded = PathUtilities.ExpandHome(configuredPath.Trim());
            GitExecutableInfo explicitInfo = await ProbeAsync(expanded, GitExecutableSource.Configured, environment, cancellationToken).ConfigureAwait(false);
            if (explicitInfo.IsUsable)
            {
                return (explicitInfo, attempts);
            }

            // Being told where git is but not being able to use it is a hard error — do not silently fall back,
            // the user almost certainly wants to know their setting is wrong.
            attempts.Add($"{expanded}: {explicitInfo.Error}");
            return (explicitInfo, attempts);
        }

        // Candidates are produced lazily, so enumeration stops at the first usable one and later
        // paths are never built or checked.
        foreach (Candidate candidate in EnumerateCandidates())
        {
            // Cancellation is checked between candidates as well as being passed into each probe.
            cancellationToken.ThrowIfCancellationRequested();
            // The existence check avoids spending a process launch on each PATH directory that
            // lacks git.
            if (!File.Exists(candidate.Path))
            {
                continue;
            }

            GitExecutableInfo info = await ProbeAsync(candidate.Path, candidate.Source, environment, cancellationToken).ConfigureAwait(false);
            if (info.IsUsable)
            {
                return (info, attempts);
            }

            attempts.Add($"{candidate.Path}: {info.Error}");
        }

        // Reached when every candidate was missing or failed. The attempts list shows which ones
        // ran and why they failed.
        return (GitExecutableInfo.NotFound("No usable Git executable was found on PATH or in the standard install locations. Set the Git executable path in Settings."), attempts);
    }

    /// <summary>
    /// Locates Git using only the bare machine defaults, with the managed environment built from default options.
    /// </summary>
    public static async Task<GitExecutableInfo> LocateFromDefaultsAsync(CancellationToken cancellationToken) =>
        (await LocateAsync(null, GitEnvironment.Build(new GitEnvironmentOptions()), cancellationToken).ConfigureAwait(false)).Info;

    /// <summary>All location candidates (PATH entries first, then well-known locations), in preference order.</summary>
    public static IReadOnlyList<string> EnumerateCandidatePaths()
    {
        // Materializes the same de-duplicated order LocateAsync walks, without checking whether
        // any path exists.
        List<string> paths = [];
        foreach (Candidate candidate in EnumerateCandidates())
        {
            paths.Add(candidate.Path);
        }

        return paths;
    }

    /// <summary>Picks the first candidate path that exists as a file, or null when none do.</summary>
    public static string? PickFirstExistingPath(IReadOnlyList<string> paths)
    {
        // Checks only that the file exists; nothing is run. An empty list, or one where no path
        // exists, gives null.
        foreach (string path in paths)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private static IEnumerable<Candidate> EnumerateCandidates()
    {
        // A path already yielded from PATH is not repeated as a well-known location, so it keeps
        // Source Path. Equality follows PathUtilities.PathComparer.
        HashSet<string> seen = new(PathUtilities.PathComparer);

        foreach (string pathCandidate in EnumeratePathCandidates())
        {
            if (seen.Add(pathCandidate))
            {
                yield return new Candidate(pathCandidate, GitExecutableSource.Path);
            }
        }

        foreach (string wellKnown in EnumerateWellKnownCandidates())
        {
            if (seen.Add(wellKnown))
            {
                yield return new Candidate(wellKnown, GitExecutableSource.WellKnownLocation);
            }
        }
    }

    private static IEnumerable<string> EnumeratePathCandidates()
    {
        // Reads the current process's PATH, not the environment dictionary later handed to the
        // probes.
        string? pathVariable = System.Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVariable))
        {
            yield break;
        }

        bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // On Windows each directory yields git.exe before git.cmd, so two candidates are produced
        // per PATH entry.
        string[] executableNames = isWindows ? ["git.exe", "git.cmd"] : ["git"];

        foreach (string directory in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding whitespace and double quotes are stripped, so a quoted entry becomes a
            // plain directory. An entry made only of quotes or spaces ends up empty and is
            // skipped.
            string trimmed = directory.Trim().Trim('"');
            if (trimmed.Length == 0)
            {
                continue;
            }

            foreach (string name in executableNames)
            {
                string candidate;
                // If Path.Combine throws ArgumentException for an entry, that name is skipped and
                // the rest of PATH is still enumerated.
                try
                {
                    candidate = Path.Combine(trimmed, name);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                yield return candidate;
            }
        }
    }

    private static IEnumerable<string> EnumerateWellKnownCandidates()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // When ProgramW6432 and ProgramFiles resolve to the same folder, the repeated paths
            // are dropped by the seen set in EnumerateCandidates. An unset variable becomes empty
            // and is skipped below.
            string[] roots =
            [
                System.Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty,
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Programs"),
            ];

            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                // Each root yields its cmd path before its bin path.
                yield return Path.Combine(root, "Git", "cmd", "git.exe");
                yield return Path.Combine(root, "Git", "bin", "git.exe");
            }

            string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile))
            {
                // Both lines are only produced when the user profile folder resolves to a
                // non-empty path.
                yield return Path.Combine(userProfile, "scoop", "apps", "git", "current", "cmd", "git.exe");
                yield return Path.Combine(userProfile, "scoop", "shims", "git.exe");
            }

            string programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(programData))
            {
                yield return Path.Combine(programData, "chocolatey", "bin", "git.exe");
            }

            // Ends the Windows list here so it never falls through to the macOS or generic lists
            // below.
            yield break;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Ordered with /usr/bin/git last, after the package-manager and developer-tools
            // locations.
            yield return "/opt/homebrew/bin/git";
            yield return "/usr/local/bin/git";
            yield return "/opt/local/bin/git";
            yield return "/Library/Developer/CommandLineTools/usr/bin/git";
            yield return "/Applications/Xcode.app/Contents/Developer/usr/bin/git";
            yield return "/usr/bin/git";
            yield break;
        }

        // Used for every platform that is neither Windows nor macOS.
        yield return "/usr/bin/git";
        yield return "/usr/local/bin/git";
        yield return "/snap/bin/git";
        yield return "/bin/git";
        yield return "/opt/git/bin/git";
    }

    /// <summary>Parses the numeric part of a <c>git --version</c> line such as <c>git version 2.47.0.windows.1</c>.</summary>
    internal static Version? ParseVersion(string versionText)
    {
        // 'git version 2.39' parses to 2.39.0 because a missing third group becomes 0. Text with
        // no digits.digits run gives null.
        if (string.IsNullOrWhiteSpace(versionText))
        {
            return null;
        }

        Match match = VersionPattern.Match(versionText);
        if (!match.Success)
        {
            return null;
        }

        // Digits are parsed with the invariant culture so the result does not depend on the
        // machine's locale.
        int major = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        int minor = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        int build = match.Groups[3].Success ? int.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;

        return new Version(major, minor, build);
    }

    private static string FirstLine(string text)
    {
        // Cuts at the first CR or LF, so CRLF and LF output both work. 'git version 2.43.0\n'
        // becomes 'git version 2.43.0', and empty text gives an empty string.
        ReadOnlySpan<char> span = text.AsSpan();
        int newline = span.IndexOfAny('\r', '\n');
        ReadOnlySpan<char> first = newline < 0 ? span : span[..newline];
        return first.Trim().ToString();
    }
}
