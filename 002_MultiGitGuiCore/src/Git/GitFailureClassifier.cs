using System.Text;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Classifies a <see cref="GitCommandResult"/> into a stable failure category
/// by matching exit conditions and well-known phrases git prints on stdout and
/// stderr.
/// </summary>
internal static class GitFailureClassifier
{
    public static GitFailureKind Classify(GitCommandResult result)
    {
        // Process-state checks run before any text matching so a killed run is never misclassified
        // by partial output it printed.
        if (result.Canceled)
        {
            return GitFailureKind.Canceled;
        }

        if (result.TimedOut)
        {
            return GitFailureKind.Timeout;
        }

        // Any launch error maps to ExecutableMissing, including a bad working directory, because
        // both leave no git output to match.
        if (result.LaunchError is not null)
        {
            return GitFailureKind.ExecutableMissing;
        }

        // Stdout and stderr are searched together and lowercased once, so every needle below must
        // be written in lowercase to match.
        string haystack = Combine(result);

        // Order matters: the first matching group wins. Authentication is tested before Network
        // because failed sign-ins often also print "unable to access" or "the remote end hung up".
        if (Contains(haystack,
                "could not read username",
                "could not read password",
                "authentication failed",
                "permission denied (publickey",
                "invalid username or password",
                "terminal prompts disabled",
                "no such identity",
                "access denied",
                "403 forbidden",
                "401 unauthorized",
                "support for password authentication was removed"))
        {
            return GitFailureKind.Authentication;
        }

        // "unable to access" also appears in sign-in failures, which the group above has already
        // claimed.
        if (Contains(haystack,
                "could not resolve host",
                "connection timed out",
                "connection refused",
                "network is unreachable",
                "failed to connect",
                "operation timed out",
                "ssl certificate problem",
                "unable to access",
                "the remote end hung up",
                "rpc failed",
                "early eof",
                "proxy connect aborted"))
        {
            return GitFailureKind.Network;
        }

        // Tested before RemoteRejected; only the local "[rejected] " marker matches here, so a
        // server-side "[remote rejected]" line falls through to the hook and remote checks.
        if (Contains(haystack,
                "non-fast-forward",
                "fetch first",
                "stale info",
                "[rejected] ",
                "! [rejected]"))
        {
            return GitFailureKind.NonFastForward;
        }

        // Hook rejections are matched before conflicts and dirty-tree checks because hook output
        // can quote arbitrary text.
        if (Contains(haystack, "pre-receive hook declined", "pre-commit hook", "hook declined", "commit-msg hook"))
        {
            return GitFailureKind.HookRejected;
        }

        // Merge/rebase conflicts classify here rather than as a generic failure.
        if (Contains(haystack, "conflict (", "automatic merge failed", "fix conflicts", "unmerged paths", "could not apply", "patch does not apply", "needs merge"))
        {
            return GitFailureKind.Conflict;
        }

        // Placed after Conflict so a merge that both conflicted and mentions local changes is
        // reported as a conflict.
        if (Contains(haystack,
                "local changes",
                "would be overwritten",
                "cannot pull with rebase",
                "you have unstaged changes",
                "please commit your changes or stash them",
                "your local changes to the following files"))
        {
            return GitFailureKind.DirtyWorkingTree;
        }

        // "unable to create" is broad; anything reaching here with that phrase is reported as lock
        // contention.
        if (Contains(haystack, "index.lock", "unable to create", "another git process", "shallow.lock", "config.lock"))
        {
            return GitFailureKind.LockContention;
        }

        // "pathspec" matches any pathspec error, not only missing paths, so those all report as
        // RefNotFound.
        if (Contains(haystack,
                "not a valid object name",
                "unknown revision",
                "did not match any file",
                "pathspec",
                "couldn't find remote ref",
                "no such ref",
                "ambiguous argument"))
        {
            return GitFailureKind.RefNotFound;
        }

        if (Contains(haystack, "not a git repository", "does not appear to be a git repository", "detected dubious ownership"))
        {
            return GitFailureKind.NotARepository;
        }

        if (Contains(haystack, "remote rejected", "[remote rejected]", "prohibited by gerrit", "change is closed", "no new changes"))
        {
            return GitFailureKind.RemoteRejected;
        }

        // Other is the fallback for failures with no recognised phrase, including empty stderr and
        // stdout.
        return GitFailureKind.Other;
    }

    private static string Combine(GitCommandResult result)
    {
        var builder = new StringBuilder(result.StandardError);
        // Skip stdout when the command declared its output as machine data;
        // decoding binary bytes as text would only produce misleading matches.
        if (!result.ExpectsBinaryOutput)
        {
            // The newline keeps the last stderr line and the first stdout line from joining into a
            // false match.
            builder.Append('\n').Append(result.StandardOutput);
        }

        return builder.ToString().ToLowerInvariant();
    }

    private static bool Contains(string haystack, params string[] needles)
    {
        // Ordinal is correct because the haystack is already lowercased invariantly and the
        // needles are lowercase literals.
        return needles.Any(needle => haystack.Contains(needle, StringComparison.Ordinal));
    }
}

/// <summary>
/// Thrown when a checked git operation fails. The message is one line
/// (command line + failure summary); the full result is carried for the log
/// view.
/// </summary>
public sealed class GitCommandException(GitCommandResult result) : Exception(BuildMessage(result))
{
    /// <summary>The failing invocation's complete result (output, exit code, classification).</summary>
    public GitCommandResult Result { get; } = result;

    /// <summary>The failing invocation's classification; same value as <c>Result.FailureKind</c>.</summary>
    public GitFailureKind FailureKind => Result.FailureKind;

    /// <summary>
    /// Kept to one line for the exception message; the full output stays in Result for the log
    /// view.
    /// </summary>
    private static string BuildMessage(GitCommandResult result)
    {
        return $"{result.CommandLine} failed: {result.FailureSummary}";
    }
}
