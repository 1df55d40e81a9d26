/*
 * Turns typed git requests into argument lists for the git client and hands each one to an
 * injected process runner. Most public methods validate names, revisions, URLs and relative paths
 * through GitValidation before adding them, then pass the list, a label and a network flag to the
 * private Run helper. Run wraps these in a GitCommandRequest together with optional config
 * overrides, environment overrides and a timeout. CommitAsync, AmendMessageOnlyAsync and
 * ApplyPatchAsync build the request themselves instead, because they send a message or patch as
 * UTF-8 bytes on standard input, which Run cannot carry. The runner is the only state the service
 * holds; RebaseAsync also owns a temporary editor script for the length of one run, and
 * ResolveConflictAsync chains two runs, starting the second only after the first succeeds.
 */
using System.Text;

namespace MultiGitGui.Core.Git;

/// <summary>
/// High-level wrapper around the git command-line client for the mutating operations.
/// <para>
/// The design rule of this class is that <b>no path, branch or remote name is ever concatenated
/// into a shell command string</b>. Every invocation is a <c>ProcessStartInfo.ArgumentList</c>
/// built from typed parameters, so a repository path such as <c>C:\repos\a";del /s .git</c> or a
/// remote name containing spaces behave exactly as a filename, and commit messages travel over
/// standard input and are never placed on the command line.
/// </para>
/// <para>
/// Methods that cannot be expressed safely through parameter binding alone throw rather than
/// emitting a dubious command.
/// </para>
/// </summary>
public sealed class GitCommandService : IGitCommandService, IGitRebaseCommands
{
    /// <summary>
    /// Every command, whether built through Run or directly, goes to this runner; it is assigned
    /// once by the constructor and never replaced.
    /// </summary>
    private readonly IGitProcessRunner m_runner;

    /// <summary>
    /// Builds the commit flags in a fixed order, then runs in one of two ways: with NoEdit the
    /// existing message is kept and Run is used without input; otherwise the message is sent on
    /// standard input. For example Amend, NoEdit and SignOff give commit --amend --no-edit
    /// --signoff, while a plain commit with AllowEmpty gives commit --allow-empty --file=-
    /// --cleanup=strip plus the message bytes.
    /// </summary>
    public Task<GitCommandResult> CommitAsync(string repositoryPath, CommitRequest request, CancellationToken cancellationToken)
    {
        // A blank message is accepted only when amending, where the existing message can be
        // reused; a new commit with a blank message is rejected before any argument is built.
        if (string.IsNullOrWhiteSpace(request.Message) && !request.Amend)
        {
            throw new ArgumentException("A commit message is required.", nameof(request));
        }

        // Because NoEdit is rejected without Amend, the NoEdit branch further down is only reached
        // while amending, so the label it computes is in practice the amend label.
        if (request.NoEdit && !request.Amend)
        {
            throw new ArgumentException("NoEdit is only valid when amending.", nameof(request));
        }

        var arguments = new List<string> { "commit" };

        if (request.Amend)
        {
            arguments.Add("--amend");
            // ResetAuthor and NoEdit are read only inside the Amend branch, so on a plain commit
            // they add nothing here.
            if (request.ResetAuthor)
            {
                arguments.Add("--reset-author");
            }

            if (request.NoEdit)
            {
                arguments.Add("--no-edit");
            }
        }

        if (request.SignOff)
        {
            arguments.Add("--signoff");
        }

        if (request.AllowEmpty)
        {
            arguments.Add("--allow-empty");
        }

        if (request.NoVerify)
        {
            arguments.Add("--no-verify");
        }

        if (request.GpgSign)
        {
            arguments.Add("--gpg-sign");
        }

        if (request.NoGpgSign)
        {
            arguments.Add("--no-gpg-sign");
        }

        // The date string is added as its own argument after --date rather than joined into it,
        // and it is not parsed here; null and the empty string both skip the option.
        if (request.AuthorDate is { Length: > 0 } date)
        {
            arguments.Add("--date");
            arguments.Add(date);
        }

        // This early return skips the --file=- and --cleanup arguments below, so a NoEdit amend
        // goes through Run and takes its handling of config overrides and timeout.
        if (request.NoEdit)
        {
            // The message is unchanged, so there is nothing to feed through stdin.
            return Run(
                repositoryPath,
                arguments,
                network: false,
                label: request.Amend ? "Amend commit" : "Commit",
                cancellationToken);
        }

        // --file=- makes git read the message from standard input, and --cleanup=strip trims
        // surrounding blank lines and whitespace and drops lines starting with the comment
        // character; AmendMessageOnlyAsync uses the milder whitespace mode for the reason given
        // there.
        arguments.Add("--file=-");
        arguments.Add("--cleanup=strip");

        // The runner is called directly because Run has no standard-input parameter; this request
        // therefore sets no IsNetworkOperation, ConfigOverrides or Timeout and relies on whatever
        // GitCommandRequest leaves in them. The message is sent as UTF-8 bytes.
        return m_runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = arguments,
                StandardInput = new UTF8Encoding(false).GetBytes(request.Message),
                Label = request.Amend ? "Amend commit" : "Commit"
            },
            cancellationToken);
    }

    /// <summary>
    /// Builds one git clean invocation from the request flags. For example DryRun off,
    /// IncludeDirectories and OnlyIgnored on, and one path give clean --force -d -X -- followed by
    /// that path in git form; the label also switches between preview and clean.
    /// </summary>
    public Task<GitCommandResult> CleanAsync(string repositoryPath, CleanRequest request, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "clean" };

        // Exactly one of --dry-run/--force is passed. Git refuses to run without either ("will not
        // remove, force is required" exit 128), so a run with neither flag is simply impossible.
        arguments.Add(request.DryRun ? "--dry-run" : "--force");

        if (request.IncludeDirectories)
        {
            arguments.Add("-d");
        }

        // The ignored-file options exclude each other: OnlyIgnored wins and adds -X, which removes
        // only ignored files, while IncludeIgnored's -x, which removes ignored files as well as
        // untracked ones, is used only when OnlyIgnored is off.
        if (request.OnlyIgnored)
        {
            arguments.Add("-X");
        }
        else if (request.IncludeIgnored)
        {
            arguments.Add("-x");
        }

        // Paths are optional here: with none, git cleans from the working directory down, and
        // AppendPaths, which throws on an empty list, is only reached with at least one path.
        if (request.Paths.Count > 0)
        {
            arguments.Add("--");
            AppendPaths(arguments, request.Paths);
        }

        return Run(repositoryPath, arguments, network: false, label: request.DryRun ? "Preview clean" : "Clean untracked files", cancellationToken);
    }

    /// <summary>
    /// Builds stash push with optional flags, an optional message and an optional pathspec; with no
    /// paths the whole working tree is stashed. For example KeepIndex and the message wip give
    /// stash push --keep-index --message wip.
    /// </summary>
    public Task<GitCommandResult> StashSaveAsync(string repositoryPath, StashRequest request, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "stash", "push" };

        if (request.IncludeUntracked)
        {
            arguments.Add("--include-untracked");
        }

        // --all stashes untracked and ignored files; IncludeUntracked and IncludeIgnored are
        // checked independently, so both options may reach git together.
        if (request.IncludeIgnored)
        {
            arguments.Add("--all");
        }

        if (request.KeepIndex)
        {
            arguments.Add("--keep-index");
        }

        if (request.Message is { Length: > 0 } message)
        {
            arguments.Add("--message");
            arguments.Add(message);
        }

        // As in CleanAsync, the separator and paths are added only when at least one path is
        // given, which keeps AppendPaths from throwing on an empty list.
        if (request.Paths.Count > 0)
        {
            arguments.Add("--");
            AppendPaths(arguments, request.Paths);
        }

        return Run(repositoryPath, arguments, network: false, label: "Stash changes", cancellationToken);
    }

    /// <summary>
    /// Applies or pops the stash entry at a zero-based position. The index is checked before
    /// anything is built, so -1 throws ArgumentOutOfRangeException; index 2 becomes the argument
    /// stash@{2}, the doubled braces in the interpolated string producing literal braces around the
    /// number.
    /// </summary>
    public Task<GitCommandResult> StashApplyAsync(string repositoryPath, int index, bool pop, bool restoreIndex, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        var arguments = new List<string> { "stash", pop ? "pop" : "apply" };
        if (restoreIndex)
        {
            // --index asks git to bring back the staged state recorded in the stash, not only the
            // working-tree changes.
            arguments.Add("--index");
        }

        arguments.Add($"stash@{{{index}}}");

        return Run(repositoryPath, arguments, network: false, label: pop ? "Pop stash" : "Apply stash", cancellationToken);
    }

    /// <summary>
    /// Same index rule and reference form as StashApplyAsync: index 0 yields stash drop stash@{0}.
    /// </summary>
    public Task<GitCommandResult> StashDropAsync(string repositoryPath, int index, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        return Run(repositoryPath, new[] { "stash", "drop", $"stash@{{{index}}}" }, network: false, label: "Drop stash", cancellationToken);
    }

    /// <summary>
    /// Stores the runner that every method uses; the value is kept exactly as passed.
    /// </summary>
    public GitCommandService(IGitProcessRunner runner)
    {
        m_runner = runner;
    }

    /// <summary>
    /// Always asks for progress and always states a tag policy, so the result does not depend on
    /// git's tag default. Depth, prune and submodule flags come next, then the target: nothing for
    /// --all, a remote with refspecs, or a bare remote. For example Remote origin, RefSpecs [main]
    /// and Prune give fetch --progress --prune --no-tags origin main.
    /// </summary>
    public Task<GitCommandResult> FetchAsync(string repositoryPath, FetchRequest request, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "fetch", "--progress" };

        if (request.AllRemotes)
        {
            arguments.Add("--all");
        }

        if (request.Prune)
        {
            arguments.Add("--prune");
        }

        if (request.PruneTags)
        {
            arguments.Add("--prune-tags");
        }

        arguments.Add(request.Tags ? "--tags" : "--no-tags");

        if (request.Recurse)
        {
            arguments.Add("--recurse-submodules");
        }

        // Only a positive depth is passed; null, zero and negative values add no depth option.
        if (request.Depth is { } depth && depth > 0)
        {
            arguments.Add($"--depth={depth}");
        }

        // A fetch either covers all remotes, or a specific remote plus optional refspecs. The
        // three are mutually exclusive, so the shape is decided here rather than inferred from
        // which strings happen to be set.
        if (request.RefSpecs is { Count: > 0 } refSpecs)
        {
            // Refspecs name targets on one remote, so combining them with --all is refused, and so
            // is a refspec fetch with no remote.
            if (request.AllRemotes)
            {
                throw new ArgumentException("A refspec fetch cannot use --all.", nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.Remote))
            {
                throw new ArgumentException("A refspec fetch requires a remote.", nameof(request));
            }

            // The null-forgiving operator rests on the blank check just above, which throws for
            // null; the remote is validated before it is added.
            GitValidation.ValidateRemoteName(request.Remote!).ThrowIfInvalid(nameof(request.Remote));
            arguments.Add(request.Remote!);

            foreach (var refSpec in refSpecs)
            {
                // Each refspec is validated as given and then added trimmed, in the caller's
                // order; the first invalid one throws before the process starts.
                GitValidation.ValidateTargetRef(refSpec).ThrowIfInvalid(nameof(request.RefSpecs));
                arguments.Add(refSpec.Trim());
            }
        }
        else if (!request.AllRemotes && !string.IsNullOrEmpty(request.Remote))
        {
            // Without refspecs a remote is added only when AllRemotes is off; with AllRemotes set,
            // a filled-in Remote is ignored rather than rejected.
            GitValidation.ValidateRemoteName(request.Remote!).ThrowIfInvalid(nameof(request.Remote));
            arguments.Add(request.Remote!);
        }

        // FetchAsync is the only method here that passes a timeout through to the runner; every
        // other Run call leaves it null.
        return Run(repositoryPath, arguments, network: true, label: "Fetch", cancellationToken, timeout: request.Timeout);
    }

    /// <summary>
    /// Builds git pull with a strategy flag, optional prune, autostash and submodule flags, and an
    /// optional remote and branch. For example Strategy Rebase, Autostash and Remote origin with
    /// Branch main give pull --progress --rebase --autostash origin main.
    /// </summary>
    public Task<GitCommandResult> PullAsync(string repositoryPath, PullRequest request, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "pull", "--progress" };

        // A strategy value outside the three cases adds no flag, leaving the choice to git's own
        // pull configuration. The Merge case adds --no-edit so the merge commit takes git's
        // generated message without an editor.
        switch (request.Strategy)
        {
            case PullStrategy.Merge:
                arguments.Add("--no-rebase");
                arguments.Add("--no-edit");
                break;

            case PullStrategy.Rebase:
                arguments.Add("--rebase");
                break;

            case PullStrategy.FastForwardOnly:
                arguments.Add("--ff-only");
                break;
        }

        if (request.Prune)
        {
            arguments.Add("--prune");
        }

        if (request.Autostash)
        {
            arguments.Add("--autostash");
        }

        if (request.RecurseSubmodules)
        {
            arguments.Add("--recurse-submodules");
        }

        // A branch is only meaningful together with a remote; `git pull <remote> <branch>` is the
        // form that pulls one specific branch.
        if (request.Remote is { Length: > 0 } remote)
        {
            GitValidation.ValidateRemoteName(remote).ThrowIfInvalid(nameof(request.Remote));
            arguments.Add(remote);

            // Branch is read only inside the remote block, so a branch given without a remote is
            // not passed to git.
            if (request.Branch is { Length: > 0 } branch)
            {
                GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(request.Branch));
                arguments.Add(branch);
            }
        }

        return Run(repositoryPath, arguments, network: true, label: "Pull", cancellationToken);
    }

    /// <summary>
    /// Runs a push whose arguments were prepared in a PushPlanItem; they go to the runner exactly
    /// as the plan holds them, without validation here. A plan whose CanPush is false throws
    /// InvalidOperationException with its Problem text instead of running.
    /// </summary>
    public Task<GitCommandResult> PushAsync(string repositoryPath, PushPlanItem plan, CancellationToken cancellationToken)
    {
        if (!plan.CanPush)
        {
            throw new InvalidOperationException(
                $"The push plan for {plan.RepositoryName} is not runnable: {plan.Problem}");
        }

        return Run(repositoryPath, plan.Arguments, network: true, label: "Push", cancellationToken);
    }

    /// <summary>
    /// Builds git clone with options first, then the separator, URL and target directory, and runs
    /// it from the target's parent directory. For example Depth 1 and Branch main give clone
    /// --progress --depth=1 --branch main -- followed by the URL and the target.
    /// </summary>
    public Task<GitCommandResult> CloneAsync(CloneRequest request, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "clone", "--progress" };

        if (request.Bare)
        {
            arguments.Add("--bare");
        }

        if (request.Depth is { } depth && depth > 0)
        {
            arguments.Add($"--depth={depth}");
        }

        if (request.RecurseSubmodules)
        {
            arguments.Add("--recurse-submodules");
        }

        if (request.Branch is { Length: > 0 } branch)
        {
            GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(request.Branch));
            arguments.Add("--branch");
            arguments.Add(branch);
        }

        // "--" is essential here: the URL and the target are both positional and both arbitrary
        // strings from the UI, so nothing further to their right may be interpreted as options.
        arguments.Add("--");
        arguments.Add(request.Url);
        arguments.Add(request.TargetDirectory);

        // The working directory is the parent of the normalized target and is created first so the
        // process can start there. When GetDirectoryName returns null, as for a root path, the
        // target itself is created and used instead.
        var parent = Path.GetDirectoryName(PathUtilities.Normalize(request.TargetDirectory));
        Directory.CreateDirectory(parent ?? request.TargetDirectory);

        return Run(
            parent ?? request.TargetDirectory,
            arguments,
            network: true,
            label: "Clone",
            cancellationToken);
    }

    /// <summary>
    /// Creates the directory if needed and runs git init on it from its parent. Blank input throws;
    /// otherwise the path is trimmed and normalized, and that normalized form is both created and
    /// passed after the separator. For example bare true and initial branch main give init --bare
    /// --initial-branch=main -- followed by the path.
    /// </summary>
    public Task<GitCommandResult> InitAsync(
        string directory,
        string? initialBranch,
        bool bare,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("The target directory is empty.", nameof(directory));
        }

        var normalized = PathUtilities.Normalize(directory.Trim());

        // git init refuses to create a missing parent, so the directory is made first; an existing
        // directory is reused rather than treated as an error ("Initialize new or existing repo").
        Directory.CreateDirectory(normalized);

        var arguments = new List<string> { "init" };

        if (bare)
        {
            arguments.Add("--bare");
        }

        // The branch is validated as given but added trimmed, joined with '=' into the same
        // argument as the option.
        if (initialBranch is { Length: > 0 } initial)
        {
            GitValidation.ValidateBranchName(initial).ThrowIfInvalid(nameof(initialBranch));
            arguments.Add("--initial-branch=" + initial.Trim());
        }

        arguments.Add("--");
        arguments.Add(normalized);

        // The repository is created where the target directory lives, regardless of whether the
        // leaf was just created or already existed.
        var parent = Path.GetDirectoryName(normalized) ?? normalized;

        return Run(parent, arguments, network: false, label: "Init repository", cancellationToken);
    }

    /// <summary>
    /// Single funnel for commands without standard input: it copies arguments, label and flags into
    /// a GitCommandRequest and returns the runner's task. Null config overrides become an empty
    /// array, while a null environment and a null timeout are passed on as null.
    /// </summary>
    private Task<GitCommandResult> Run(
        string workingDirectory,
        IReadOnlyList<string> arguments,
        bool network,
        string label,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? configOverrides = null,
        IReadOnlyDictionary<string, string>? environmentOverrides = null,
        TimeSpan? timeout = null)
    {
        return m_runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = workingDirectory,
                Arguments = arguments,
                ConfigOverrides = configOverrides ?? Array.Empty<string>(),
                EnvironmentOverrides = environmentOverrides,
                IsNetworkOperation = network,
                Timeout = timeout,
                Label = label
            },
            cancellationToken);
    }

    public async Task<GitCommandResult> RebaseAsync(string repositoryPath, RebaseRequest request, CancellationToken cancellationToken)
    {
        var arguments = RebaseCommandBuilder.BuildArguments(request);

        SequenceEditorScript? editorScript = null;

        // The method is async so the finally block runs only after the awaited git process has
        // finished; returning the task without awaiting would dispose the script while git could
        // still be reading it.
        try
        {
            IReadOnlyDictionary<string, string>? environment = null;

            if (request.EditorEnvironment is not null)
            {
                // A caller-provided environment drives the todo list and/or the messages.
                environment = request.EditorEnvironment;
            }
            else if (request.Interactive)
            {
                if (request.TodoContent is null)
                {
                    // No pick/edit steps: nothing for git to ask, so everything is disabled.
                    environment = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["GIT_SEQUENCE_EDITOR"] = "true",
                        ["GIT_EDITOR"] = "true"
                    };
                }
                else
                {
                    // Feed the composed todo list through the sequence editor script.
                    editorScript = SequenceEditorScript.Create(request.TodoContent, request.MessageFiles);
                    // The script is assigned to editorScript before its environment is built, so
                    // the finally block disposes it even if BuildEnvironment throws.
                    environment = editorScript.BuildEnvironment();
                }
            }

            // The label names the upstream unless the rebase starts from the root; Upstream is not
            // shown for a root rebase.
            return await Run(
                repositoryPath,
                arguments,
                network: false,
                label: request.Root ? "Rebase from root" : $"Rebase onto {request.Upstream}",
                cancellationToken,
                configOverrides: RebaseCommandBuilder.BuildConfigOverrides(request),
                environmentOverrides: environment).ConfigureAwait(false);
        }
        finally
        {
            // Disposing while git still holds the script would yank the file out from under it;
            // by the time we get here git has finished with it.
            editorScript?.Dispose();
        }
    }

    /// <summary>
    /// Convenience overload that forwards with no environment overrides.
    /// </summary>
    public Task<GitCommandResult> RunSequencerAsync(
        string repositoryPath,
        SequencerOperation operation,
        SequencerAction action,
        CancellationToken cancellationToken)
    {
        return RunSequencerAsync(repositoryPath, operation, action, cancellationToken, null);
    }

    /// <summary>
    /// Takes its arguments from SequencerCommand and reads the first two as verb and flag for the
    /// label, so that builder must return at least two elements; the label is those two joined by a
    /// space.
    /// </summary>
    public Task<GitCommandResult> RunSequencerAsync(
        string repositoryPath,
        SequencerOperation operation,
        SequencerAction action,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? environmentOverrides)
    {
        var arguments = SequencerCommand.Arguments(operation, action);
        var verb = arguments[0];
        var flag = arguments[1];

        IReadOnlyDictionary<string, string>? environment = action is SequencerAction.Continue
            ? WithNonInteractiveEditors(environmentOverrides)
            : environmentOverrides;

        return Run(
            repositoryPath,
            arguments,
            network: false,
            label: $"{verb} {flag}",
            cancellationToken,
            environmentOverrides: environment);
    }

    /// <summary>
    /// Starts with both editors set to true and then copies each caller entry over them, so the
    /// caller can replace either default and add other variables. For example overrides
    /// {GIT_EDITOR: myeditor} yield GIT_EDITOR=myeditor and GIT_SEQUENCE_EDITOR=true. Keys compare
    /// ordinally, so a differently cased key stays a separate entry.
    /// </summary>
    private static Dictionary<string, string> WithNonInteractiveEditors(IReadOnlyDictionary<string, string>? overrides)
    {
        var merged = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GIT_EDITOR"] = "true",
            ["GIT_SEQUENCE_EDITOR"] = "true"
        };

        if (overrides is not null)
        {
            foreach (var (key, value) in overrides)
            {
                merged[key] = value;
            }
        }

        return merged;
    }

    /// <summary>
    /// Amends only the message of HEAD; a blank message throws before git is started.
    /// </summary>
    public Task<GitCommandResult> AmendMessageOnlyAsync(string repositoryPath, string message, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("A commit message is required.", nameof(message));
        }

        // '--only' together with no pathspec means "the empty set", so the amended commit keeps
        // exactly the same tree it had. The message is the only change. '--file=-' sends it over
        // standard input rather than the command line. '--cleanup=whitespace' is used instead of
        // 'strip' because the latter would silently remove a leading '#' comment marker that is a
        // legitimate character in a subject line.
        return m_runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = new[] { "commit", "--amend", "--only", "--file=-", "--cleanup=whitespace" },
                StandardInput = new UTF8Encoding(false).GetBytes(message),
                Label = "Amend commit message"
            },
            cancellationToken);
    }

    public Task<GitCommandResult> CommitAllowEmptyReuseMessageAsync(
        string repositoryPath,
        CancellationToken cancellationToken,
        string? messageFile = null)
    {
        // '--allow-empty' keeps a commit the rewrite emptied out, instead of the rebase stopping on "you
        // asked me to keep an empty commit". The message is taken from '-F' when one was saved for the
        // paused commit; otherwise '--no-edit' reuses the existing message.
        var arguments = new List<string> { "commit", "--allow-empty" };

        // A null or blank messageFile selects --no-edit; otherwise the file path is passed to -F
        // as its own argument, without further checks here.
        if (!string.IsNullOrWhiteSpace(messageFile))
        {
            arguments.Add("-F");
            arguments.Add(messageFile);
        }
        else
        {
            arguments.Add("--no-edit");
        }

        // The commit.cleanup=whitespace override keeps lines starting with '#' in the reused or
        // file-supplied message, matching the cleanup mode of AmendMessageOnlyAsync.
        return Run(
            repositoryPath,
            arguments,
            network: false,
            label: "Keep empty rebase commit",
            cancellationToken,
            configOverrides: new[] { "commit.cleanup=whitespace" });
    }

    /// <summary>
    /// Chooses one of three shapes in order: with TrackRemote, a new branch tracking the same-named
    /// branch on that remote; with CreateIfMissing, a new branch from an optional start revision;
    /// otherwise a plain switch. For example Branch feature with TrackRemote origin gives checkout
    /// -b feature --track origin/feature, and CreateIfMissing and CreateFrom are then ignored.
    /// </summary>
    public Task<GitCommandResult> CheckoutAsync(string repositoryPath, CheckoutRequest request, CancellationToken cancellationToken)
    {
        // The branch is validated once up front and used in every shape, including the
        // remote-tracking name built below.
        GitValidation.ValidateBranchName(request.Branch).ThrowIfInvalid(nameof(request.Branch));

        var arguments = new List<string> { "checkout" };

        if (request.Force)
        {
            arguments.Add("--force");
        }

        if (request.TrackRemote is { Length: > 0 } remote)
        {
            GitValidation.ValidateRemoteName(remote).ThrowIfInvalid(nameof(request.TrackRemote));
            arguments.Add("-b");
            arguments.Add(request.Branch);
            arguments.Add("--track");
            arguments.Add($"{remote}/{request.Branch}");
        }
        else if (request.CreateIfMissing)
        {
            arguments.Add("-b");
            arguments.Add(request.Branch);
            // The start revision is read only when creating; on a plain switch CreateFrom is not
            // used.
            if (request.CreateFrom is { Length: > 0 } start)
            {
                GitValidation.ValidateRevision(start).ThrowIfInvalid(nameof(request.CreateFrom));
                arguments.Add(start);
            }
        }
        else
        {
            arguments.Add(request.Branch);
        }

        return Run(repositoryPath, arguments, network: false, label: $"Checkout {request.Branch}", cancellationToken);
    }

    public Task<GitCommandResult> CheckoutRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        // '--detach' without a branch name detaches HEAD at the revision; this is how a tag or a
        // remote-tracking branch is checked out, and it cannot be confused with switching to a
        // local branch of the same name because of the explicit '--detach'.
        return Run(
            repositoryPath,
            new[] { "checkout", "--detach", revision },
            network: false,
            label: $"Checkout {revision}",
            cancellationToken,
            configOverrides: new[] { "advice.detachedHead=false" });
    }

    public Task<GitCommandResult> ForceCheckoutRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        // --force ignores modifications, staged changes, and overwriting untracked files
        // --detach detaches HEAD at the revision
        // trailing '--' separates revision from pathspec (nothing after, so whole-tree checkout)
        return Run(
            repositoryPath,
            new[] { "checkout", "--force", "--detach", revision, "--" },
            network: false,
            label: $"Force checkout {revision}",
            cancellationToken,
            configOverrides: new[] { "advice.detachedHead=false" });
    }

    public Task<GitCommandResult> ForceMoveBranchAsync(string repositoryPath, string branch, string revision, CancellationToken cancellationToken)
    {
        GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(branch));
        // Both names are validated before anything runs, so nothing reaches git when either is
        // invalid.
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        // --force ignores modifications and untracked overwrites
        // -B switches to (and if needed resets) the named branch at <revision>
        // trailing '--' separates revision from pathspec
        return Run(
            repositoryPath,
            new[] { "checkout", "--force", "-B", branch, revision, "--" },
            network: false,
            label: $"Move branch {branch}",
            cancellationToken);
    }

    /// <summary>
    /// Points a ref at a revision. The ref name is only checked for being blank and is passed
    /// trimmed, while the value goes through revision validation; the label shows the name
    /// untrimmed.
    /// </summary>
    public Task<GitCommandResult> UpdateRefAsync(string repositoryPath, string name, string value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A ref name is required.", nameof(name));
        }

        GitValidation.ValidateRevision(value).ThrowIfInvalid(nameof(value));

        return Run(
            repositoryPath,
            new[] { "update-ref", name.Trim(), value },
            network: false,
            label: $"Update {name}",
            cancellationToken);
    }

    /// <summary>
    /// With checkout the command is checkout -b name, otherwise branch name; an optional start
    /// point is validated and appended last in both forms. For example name topic, start main and
    /// checkout false give branch topic main.
    /// </summary>
    public Task<GitCommandResult> CreateBranchAsync(string repositoryPath, string name, string? startPoint, bool checkout, CancellationToken cancellationToken)
    {
        GitValidation.ValidateBranchName(name).ThrowIfInvalid(nameof(name));

        var arguments = new List<string>();

        if (checkout)
        {
            arguments.Add("checkout");
            arguments.Add("-b");
        }
        else
        {
            arguments.Add("branch");
        }

        arguments.Add(name);

        if (startPoint is { Length: > 0 } point)
        {
            GitValidation.ValidateRevision(point).ThrowIfInvalid(nameof(startPoint));
            arguments.Add(point);
        }

        return Run(repositoryPath, arguments, network: false, label: $"Create branch {name}", cancellationToken);
    }

    /// <summary>
    /// -d lets git refuse to delete a branch that is not merged, -D deletes it regardless; the
    /// separator keeps the name from being read as an option.
    /// </summary>
    public Task<GitCommandResult> DeleteBranchAsync(string repositoryPath, string name, bool force, CancellationToken cancellationToken)
    {
        GitValidation.ValidateBranchName(name).ThrowIfInvalid(nameof(name));

        return Run(
            repositoryPath,
            new[] { "branch", force ? "-D" : "-d", "--", name },
            network: false,
            label: $"Delete branch {name}",
            cancellationToken);
    }

    /// <summary>
    /// Deletes a branch on a remote by pushing an empty source to its full ref. For example remote
    /// origin and branch topic give push origin :refs/heads/topic, where nothing before the colon
    /// means delete.
    /// </summary>
    public Task<GitCommandResult> DeleteRemoteBranchAsync(string repositoryPath, string remote, string branch, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(remote).ThrowIfInvalid(nameof(remote));
        GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(branch));

        return Run(
            repositoryPath,
            new[] { "push", remote, $":refs/heads/{branch}" },
            network: true,
            label: $"Delete {remote}/{branch}",
            cancellationToken);
    }

    /// <summary>
    /// -m renames oldName to newName; both names are validated before the process starts.
    /// </summary>
    public Task<GitCommandResult> RenameBranchAsync(string repositoryPath, string oldName, string newName, CancellationToken cancellationToken)
    {
        GitValidation.ValidateBranchName(oldName).ThrowIfInvalid(nameof(oldName));
        GitValidation.ValidateBranchName(newName).ThrowIfInvalid(nameof(newName));

        return Run(
            repositoryPath,
            new[] { "branch", "-m", oldName, newName },
            network: false,
            label: $"Rename branch {oldName} to {newName}",
            cancellationToken);
    }

    /// <summary>
    /// A null or blank upstream clears the setting with --unset-upstream; anything else is
    /// validated as a revision and set. For example branch topic and upstream origin/topic give
    /// branch --set-upstream-to=origin/topic topic.
    /// </summary>
    public Task<GitCommandResult> SetUpstreamAsync(string repositoryPath, string branch, string? upstream, CancellationToken cancellationToken)
    {
        GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(branch));

        // '--set-upstream-to=<ref>' configures branch.<name>.remote/merge without needing the
        // branch to be checked out, which is the whole point of doing this from a right-click
        // menu on an arbitrary local branch.
        if (string.IsNullOrWhiteSpace(upstream))
        {
            return Run(
                repositoryPath,
                new[] { "branch", "--unset-upstream", branch },
                network: false,
                label: $"Clear upstream of {branch}",
                cancellationToken);
        }

        // The value is validated as given and then trimmed inside the option argument.
        GitValidation.ValidateRevision(upstream!).ThrowIfInvalid(nameof(upstream));
        return Run(
            repositoryPath,
            new[] { "branch", $"--set-upstream-to={upstream.Trim()}", branch },
            network: false,
            label: $"Set upstream of {branch}",
            cancellationToken);
    }

    /// <summary>
    /// Always passes --no-edit so no editor opens for the merge message. --ff-only takes precedence
    /// over --no-ff when both are requested, squash and message are independent, and the revision
    /// comes last. For example NoFastForward and Message m give merge --no-edit --no-ff -m m
    /// followed by the revision.
    /// </summary>
    public Task<GitCommandResult> MergeAsync(string repositoryPath, MergeRequest request, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(request.Revision).ThrowIfInvalid(nameof(request.Revision));

        var arguments = new List<string> { "merge", "--no-edit" };

        if (request.FastForwardOnly)
        {
            arguments.Add("--ff-only");
        }
        else if (request.NoFastForward)
        {
            arguments.Add("--no-ff");
        }

        if (request.Squash)
        {
            arguments.Add("--squash");
        }

        if (request.Message is { Length: > 0 } message)
        {
            arguments.Add("-m");
            arguments.Add(message);
        }

        arguments.Add(request.Revision);

        return Run(repositoryPath, arguments, network: false, label: $"Merge {request.Revision}", cancellationToken);
    }

    /// <summary>
    /// Maps the mode to its flag and throws ArgumentOutOfRangeException for any other enum value
    /// before git runs. For example Hard with revision R gives reset --hard R and the label Reset
    /// --hard to R.
    /// </summary>
    public Task<GitCommandResult> ResetAsync(string repositoryPath, ResetMode mode, string revision, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        var flag = mode switch
        {
            ResetMode.Soft => "--soft",
            ResetMode.Mixed => "--mixed",
            ResetMode.Hard => "--hard",
            ResetMode.Keep => "--keep",
            ResetMode.Merge => "--merge",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

        return Run(
            repositoryPath,
            new[] { "reset", flag, revision },
            network: false,
            label: $"Reset {flag} to {revision}",
            cancellationToken);
    }

    /// <summary>
    /// Wraps the two parameters into a CherryPickRequest; FastForward, AllowEmpty and GpgSign keep
    /// their default values.
    /// </summary>
    public Task<GitCommandResult> CherryPickAsync(
        string repositoryPath,
        IReadOnlyList<string> revisions,
        bool noCommit,
        CancellationToken cancellationToken)
    {
        return CherryPickAsync(
            repositoryPath,
            new CherryPickRequest { Revisions = revisions, NoCommit = noCommit },
            cancellationToken);
    }

    /// <summary>
    /// Builds cherry-pick with the fast-forward, commit, empty and signing choices before the
    /// revisions. For example FastForward on, NoCommit off, GpgSign Disable and revisions a and b
    /// give cherry-pick --ff --no-edit --no-gpg-sign a b; with NoCommit on, --ff is dropped and
    /// --no-commit replaces --no-edit.
    /// </summary>
    public Task<GitCommandResult> CherryPickAsync(
        string repositoryPath,
        CherryPickRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var arguments = new List<string> { "cherry-pick" };

        // '--ff' allows fast-forwarding when the cherry-picked commit is a descendant of HEAD. Only
        // honoured for an actual commit: a no-commit pick has no commit to fast-forward to.
        if (request.FastForward && !request.NoCommit)
        {
            arguments.Add("--ff");
        }

        // Exactly one of --no-commit and --no-edit is added; --no-edit keeps the picked commit's
        // message without an editor.
        if (request.NoCommit)
        {
            arguments.Add("--no-commit");
        }
        else
        {
            arguments.Add("--no-edit");
        }

        if (request.AllowEmpty)
        {
            arguments.Add("--allow-empty");
        }

        // Other GitSwitch values add neither flag, leaving signing to git's configuration.
        switch (request.GpgSign)
        {
            case GitSwitch.Enable:
                arguments.Add("--gpg-sign");
                break;
            case GitSwitch.Disable:
                arguments.Add("--no-gpg-sign");
                break;
        }

        AppendRevisions(arguments, request.Revisions);
        return Run(repositoryPath, arguments, network: false, label: "Cherry-pick", cancellationToken);
    }

    /// <summary>
    /// Same commit-or-stage choice as cherry-pick, followed by the revisions in the caller's order.
    /// </summary>
    public Task<GitCommandResult> RevertAsync(
        string repositoryPath,
        IReadOnlyList<string> revisions,
        bool noCommit,
        CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "revert" };

        if (noCommit)
        {
            arguments.Add("--no-commit");
        }
        else
        {
            arguments.Add("--no-edit");
        }

        AppendRevisions(arguments, revisions);
        return Run(repositoryPath, arguments, network: false, label: "Revert", cancellationToken);
    }

    /// <summary>
    /// Shared by cherry-pick and revert: an empty list throws, and revisions are validated one by
    /// one and added in order, so the first invalid one throws before the process starts.
    /// </summary>
    private static void AppendRevisions(List<string> arguments, IReadOnlyList<string> revisions)
    {
        if (revisions.Count == 0)
        {
            throw new ArgumentException("At least one revision is required.", nameof(revisions));
        }

        foreach (var revision in revisions)
        {
            GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revisions));
            arguments.Add(revision);
        }
    }

    /// <summary>
    /// Signing wins over annotating, and annotation is chosen when Annotated is set or a message is
    /// present. A message argument is added for any signed or annotated tag, falling back to the
    /// tag name when Message is null. For example Annotated on, Message null and Name v1 give tag
    /// --annotate --message v1 v1.
    /// </summary>
    public Task<GitCommandResult> CreateTagAsync(string repositoryPath, TagRequest request, CancellationToken cancellationToken)
    {
        GitValidation.ValidateTagName(request.Name).ThrowIfInvalid(nameof(request.Name));

        var arguments = new List<string> { "tag" };

        if (request.Force)
        {
            arguments.Add("--force");
        }

        if (request.Sign)
        {
            arguments.Add("--sign");
        }
        else if (request.Annotated || !string.IsNullOrWhiteSpace(request.Message))
        {
            arguments.Add("--annotate");
        }

        if (request.Annotated || request.Sign || !string.IsNullOrWhiteSpace(request.Message))
        {
            arguments.Add("--message");
            arguments.Add(request.Message ?? request.Name);
        }

        arguments.Add(request.Name);

        // An optional revision is appended after the name; without one git tags the current HEAD.
        if (request.Revision is { Length: > 0 } revision)
        {
            GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(request.Revision));
            arguments.Add(revision);
        }

        return Run(repositoryPath, arguments, network: false, label: $"Create tag {request.Name}", cancellationToken);
    }

    /// <summary>
    /// Deletes the local tag only; PushTagAsync with delete set removes it on a remote.
    /// </summary>
    public Task<GitCommandResult> DeleteTagAsync(string repositoryPath, string name, CancellationToken cancellationToken)
    {
        GitValidation.ValidateTagName(name).ThrowIfInvalid(nameof(name));

        return Run(
            repositoryPath,
            new[] { "tag", "--delete", name },
            network: false,
            label: $"Delete tag {name}",
            cancellationToken);
    }

    /// <summary>
    /// Pushes or deletes one tag by its full ref. For example remote origin and name v1 give push
    /// origin refs/tags/v1, and with delete set push origin :refs/tags/v1.
    /// </summary>
    public Task<GitCommandResult> PushTagAsync(string repositoryPath, string remote, string name, bool delete, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(remote).ThrowIfInvalid(nameof(remote));
        GitValidation.ValidateTagName(name).ThrowIfInvalid(nameof(name));

        return Run(
            repositoryPath,
            new[] { "push", remote, delete ? $":refs/tags/{name}" : $"refs/tags/{name}" },
            network: true,
            label: delete ? $"Delete remote tag {name}" : $"Push tag {name}",
            cancellationToken);
    }

    /// <summary>
    /// The separator before name and URL keeps either from being read as an option.
    /// </summary>
    public Task<GitCommandResult> AddRemoteAsync(string repositoryPath, string name, string url, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(name).ThrowIfInvalid(nameof(name));
        ValidateUrl(url);

        return Run(
            repositoryPath,
            new[] { "remote", "add", "--", name, url },
            network: false,
            label: $"Add remote {name}",
            cancellationToken);
    }

    /// <summary>
    /// git removes the remote's configuration along with its remote-tracking branches.
    /// </summary>
    public Task<GitCommandResult> RemoveRemoteAsync(string repositoryPath, string name, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(name).ThrowIfInvalid(nameof(name));

        return Run(
            repositoryPath,
            new[] { "remote", "remove", name },
            network: false,
            label: $"Remove remote {name}",
            cancellationToken);
    }

    /// <summary>
    /// Only the new name goes through remote-name validation; the current name is passed as given.
    /// </summary>
    public Task<GitCommandResult> RenameRemoteAsync(string repositoryPath, string name, string newName, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(newName).ThrowIfInvalid(nameof(newName));

        return Run(
            repositoryPath,
            new[] { "remote", "rename", name, newName },
            network: false,
            label: $"Rename remote {name}",
            cancellationToken);
    }

    /// <summary>
    /// With pushUrl the --push option changes the push URL instead of the fetch URL. For example
    /// name origin and pushUrl true give remote set-url --push -- origin followed by the URL.
    /// </summary>
    public Task<GitCommandResult> SetRemoteUrlAsync(string repositoryPath, string name, string url, bool pushUrl, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRemoteName(name).ThrowIfInvalid(nameof(name));
        ValidateUrl(url);

        var arguments = new List<string> { "remote", "set-url" };

        if (pushUrl)
        {
            arguments.Add("--push");
        }

        arguments.Add("--");
        arguments.Add(name);
        arguments.Add(url);

        return Run(repositoryPath, arguments, network: false, label: $"Set URL of {name}", cancellationToken);
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only URLs and any URL containing a control character such
    /// as a newline or tab; scheme and shape are not checked.
    /// </summary>
    private static void ValidateUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("The remote URL is empty.", nameof(url));
        }

        if (url.Any(char.IsControl))
        {
            throw new ArgumentException("The remote URL contains control characters.", nameof(url));
        }
    }

    /// <summary>
    /// --cone selects cone mode, in which patterns name directories rather than arbitrary file
    /// patterns.
    /// </summary>
    public Task<GitCommandResult> SparseCheckoutInitAsync(string repositoryPath, bool cone, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "sparse-checkout", "init" };

        if (cone)
        {
            arguments.Add("--cone");
        }

        return Run(repositoryPath, arguments, network: false, label: "Sparse-checkout init", cancellationToken);
    }

    public Task<GitCommandResult> SparseCheckoutSetAsync(string repositoryPath, IReadOnlyList<string> patterns, bool cone, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "sparse-checkout", "set" };

        if (cone)
        {
            arguments.Add("--cone");
        }

        AppendSparsePatterns(arguments, patterns);
        return Run(repositoryPath, arguments, network: false, label: "Sparse-checkout set", cancellationToken);
    }

    /// <summary>
    /// No cone option is passed, so git keeps whichever mode an earlier init or set chose.
    /// </summary>
    public Task<GitCommandResult> SparseCheckoutAddAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "sparse-checkout", "add" };
        AppendSparsePatterns(arguments, patterns);
        return Run(repositoryPath, arguments, network: false, label: "Sparse-checkout add", cancellationToken);
    }

    /// <summary>
    /// Read-only: the current patterns come back in the runner's result and the repository is not
    /// changed.
    /// </summary>
    public Task<GitCommandResult> SparseCheckoutListAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        return Run(
            repositoryPath,
            new[] { "sparse-checkout", "list" },
            network: false,
            label: "Sparse-checkout list",
            cancellationToken);
    }

    public Task<GitCommandResult> SparseCheckoutDisableAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        return Run(
            repositoryPath,
            new[] { "sparse-checkout", "disable" },
            network: false,
            label: "Sparse-checkout disable",
            cancellationToken);
    }

    /// <summary>
    /// Requires at least one pattern; each is rejected if blank, then trimmed, rejected if it looks
    /// like an option, and converted to git path form. For example " docs " becomes "docs" before
    /// conversion, while "-x" throws.
    /// </summary>
    private static void AppendSparsePatterns(List<string> arguments, IReadOnlyList<string> patterns)
    {
        if (patterns.Count == 0)
        {
            throw new ArgumentException("At least one pattern is required.", nameof(patterns));
        }

        foreach (var pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                throw new ArgumentException("A sparse-checkout pattern is empty.", nameof(patterns));
            }

            var trimmed = pattern.Trim();

            // A pattern starting with '-' would be taken as an option.
            if (GitValidation.LooksLikeOption(trimmed))
            {
                throw new ArgumentException($"A sparse-checkout pattern cannot start with '-': '{trimmed}'.", nameof(patterns));
            }

            arguments.Add(PathUtilities.ToGitPath(trimmed));
        }
    }

    /// <summary>
    /// --all with a pathspec stages new, modified and deleted files under those paths; AppendPaths
    /// validates the paths before they follow the separator.
    /// </summary>
    public Task<GitCommandResult> StageAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "add", "--all", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Stage files", cancellationToken);
    }

    /// <summary>
    /// Stages everything under the working directory, which is the repository path handed to the
    /// runner.
    /// </summary>
    public Task<GitCommandResult> StageAllAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        return Run(
            repositoryPath,
            new[] { "add", "--all", "." },
            network: false,
            label: "Stage everything",
            cancellationToken);
    }

    /// <summary>
    /// restore --staged sets the index entries for these paths back to HEAD and leaves the
    /// working-tree files untouched.
    /// </summary>
    public Task<GitCommandResult> UnstageAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "restore", "--staged", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Unstage files", cancellationToken);
    }

    /// <summary>
    /// restore --worktree overwrites the listed working-tree files from the index, discarding
    /// unstaged edits.
    /// </summary>
    public Task<GitCommandResult> DiscardWorkingTreeAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "restore", "--worktree", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Discard working-tree changes", cancellationToken);
    }

    /// <summary>
    /// -f and -d remove untracked files and directories, limited to the given paths.
    /// </summary>
    public Task<GitCommandResult> RemoveUntrackedAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "clean", "-f", "-d", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Delete untracked files", cancellationToken);
    }

    /// <summary>
    /// Unstages everything under the working directory in one call.
    /// </summary>
    public Task<GitCommandResult> RestoreStagedAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "restore", "--staged", "." };

        return Run(repositoryPath, arguments, network: false, label: "Restore staged", cancellationToken);
    }

    /// <summary>
    /// Builds the same command and label as StageAsync.
    /// </summary>
    public Task<GitCommandResult> StagePathsAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "add", "--all", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Stage files", cancellationToken);
    }

    /// <summary>
    /// Delegates with the revision HEAD, which then goes through the same validation as a
    /// caller-supplied revision.
    /// </summary>
    public Task<GitCommandResult> RestoreFromHeadAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        return RestoreFromRevisionAsync(repositoryPath, "HEAD", paths, cancellationToken);
    }

    /// <summary>
    /// Sets only the index entries for the paths to their content at the revision; the working tree
    /// is not changed.
    /// </summary>
    public Task<GitCommandResult> RestoreStagedFromRevisionAsync(
        string repositoryPath, string revision, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        var arguments = new List<string> { "restore", $"--source={revision}", "--staged", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: $"Restore --staged from {revision}", cancellationToken);
    }

    /// <summary>
    /// Writes both the index and the working tree from the revision, so local edits to those paths
    /// are lost.
    /// </summary>
    public Task<GitCommandResult> RestoreFromRevisionAsync(
        string repositoryPath, string revision, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

        var arguments = new List<string> { "restore", $"--source={revision}", "--staged", "--worktree", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: $"Restore from {revision}", cancellationToken);
    }

    /// <summary>
    /// rm --cached removes the paths from the index and keeps the files on disk.
    /// </summary>
    public Task<GitCommandResult> RemoveCachedAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "rm", "--cached", "--" };
        AppendPaths(arguments, paths);

        return Run(repositoryPath, arguments, network: false, label: "Remove cached", cancellationToken);
    }

    /// <summary>
    /// Arguments come from PatchBuilder for the chosen target and direction, and the patch text
    /// goes to standard input as UTF-8, which is why the runner is called directly rather than
    /// through Run.
    /// </summary>
    public Task<GitCommandResult> ApplyPatchAsync(
        string repositoryPath,
        string patch,
        PatchBuilder.ApplyTarget target,
        PatchBuilder.ApplyDirection direction,
        CancellationToken cancellationToken)
    {
        var arguments = PatchBuilder.BuildApplyArguments(target, direction);

        return m_runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = arguments,
                // Keep Git's own parsing identical to the diff we generated (otherwise a
                // repository with core.quotePath on would disagree).
                ConfigOverrides = new[] { "core.quotepath=false" },
                StandardInput = new UTF8Encoding(false).GetBytes(patch),
                Label = direction == PatchBuilder.ApplyDirection.Forward ? "Apply patch" : "Reverse-apply patch"
            },
            cancellationToken);
    }

    /// <summary>
    /// Resolves one conflicted file in two runs: check out the chosen side, then stage it. The path
    /// is validated and converted once, and both commands use the converted form; for example Ours
    /// on path p runs checkout --ours -- p and then add -- p.
    /// </summary>
    public async Task<GitCommandResult> ResolveConflictAsync(string repositoryPath, string path, ConflictSide side, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));

        var gitPath = PathUtilities.ToGitPath(path);

        var checkout = await Run(
            repositoryPath,
            new[] { "checkout", side == ConflictSide.Ours ? "--ours" : "--theirs", "--", gitPath },
            network: false,
            label: side == ConflictSide.Ours ? $"Take ours for {path}" : $"Take theirs for {path}",
            cancellationToken).ConfigureAwait(false);

        // A failed checkout is returned as is and the add never runs, so the file stays unresolved
        // in the index.
        if (!checkout.Succeeded)
        {
            return checkout;
        }

        // Staging the resolved file is what actually clears the conflict state in the index.
        return await Run(
            repositoryPath,
            new[] { "add", "--", gitPath },
            network: false,
            label: $"Mark {path} resolved",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires at least one path; each is validated as a relative path and added in git form in
    /// the caller's order, so the first invalid path throws before the process starts.
    /// </summary>
    private static void AppendPaths(List<string> arguments, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            throw new ArgumentException("At least one path is required.", nameof(paths));
        }

        foreach (var path in paths)
        {
            GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(paths));
            arguments.Add(PathUtilities.ToGitPath(path));
        }
    }

    /// <summary>
    /// Marked as a network operation because updating can fetch submodule commits from their
    /// remotes.
    /// </summary>
    public Task<GitCommandResult> UpdateSubmodulesAsync(string repositoryPath, bool initialize, bool recursive, CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "submodule", "update", "--progress" };

        if (initialize)
        {
            arguments.Add("--init");
        }

        if (recursive)
        {
            arguments.Add("--recursive");
        }

        return Run(repositoryPath, arguments, network: true, label: "Update submodules", cancellationToken);
    }

    /// <summary>
    /// Validates URL, path and optional branch, builds submodule add with an optional -b branch
    /// followed by the separator, URL and path, and allows the file protocol when the source looks
    /// local.
    /// </summary>
    public Task<GitCommandResult> AddSubmoduleAsync(
        string repositoryPath,
        string url,
        string path,
        string? branch,
        CancellationToken cancellationToken)
    {
        ValidateUrl(url);
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));

        var arguments = new List<string> { "submodule", "add" };

        if (branch is { Length: > 0 } trackedBranch)
        {
            GitValidation.ValidateBranchName(trackedBranch).ThrowIfInvalid(nameof(branch));
            arguments.Add("-b");
            arguments.Add(trackedBranch.Trim());
        }

        arguments.Add("--");
        arguments.Add(url.Trim());
        arguments.Add(PathUtilities.ToGitPath(path));

        // Git blocks file:// submodule URLs by default on modern versions; the dialog allows
        // local paths, which are the point of the feature.
        IReadOnlyList<string>? configOverrides = null;
        var trimmed = url.Trim();
        // A URL counts as local when it names an existing directory, starts with file: in any
        // case, or is a rooted path; Directory.Exists resolves a relative string against the
        // process's current directory, not against repositoryPath.
        if (Directory.Exists(trimmed)
            || trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || Path.IsPathRooted(trimmed))
        {
            configOverrides = new[] { "protocol.file.allow=always" };
        }

        // For other URLs configOverrides stays null, which Run turns into an empty array.
        return Run(repositoryPath, arguments, network: true, label: "Add submodule", cancellationToken, configOverrides);
    }

    /// <summary>
    /// Paths are optional; with none, git syncs the remote URL of every submodule.
    /// </summary>
    public Task<GitCommandResult> SyncSubmodulesAsync(
        string repositoryPath,
        IReadOnlyList<string> paths,
        bool recursive,
        CancellationToken cancellationToken)
    {
        var arguments = new List<string> { "submodule", "sync" };

        if (recursive)
        {
            arguments.Add("--recursive");
        }

        if (paths.Count > 0)
        {
            arguments.Add("--");
            AppendPaths(arguments, paths);
        }

        return Run(repositoryPath, arguments, network: false, label: "Sync submodules", cancellationToken);
    }

    /// <summary>
    /// Deinitializes one submodule; --force lets git proceed even when the submodule's working tree
    /// has local changes.
    /// </summary>
    public Task<GitCommandResult> DeinitSubmoduleAsync(
        string repositoryPath,
        string path,
        bool force,
        CancellationToken cancellationToken)
    {
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));

        var arguments = new List<string> { "submodule", "deinit" };

        if (force)
        {
            arguments.Add("--force");
        }

        arguments.Add("--");
        arguments.Add(PathUtilities.ToGitPath(path));

        return Run(repositoryPath, arguments, network: false, label: "Deinit submodule", cancellationToken);
    }

    /// <summary>
    /// Like UpdateSubmodulesAsync but for one validated path; --remote updates to the tip of the
    /// remote-tracking branch instead of the recorded commit.
    /// </summary>
    public Task<GitCommandResult> UpdateSubmoduleAsync(
        string repositoryPath,
        string path,
        bool initialize,
        bool recursive,
        bool remote,
        CancellationToken cancellationToken)
    {
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));

        var arguments = new List<string> { "submodule", "update", "--progress" };

        if (initialize)
        {
            arguments.Add("--init");
        }

        if (recursive)
        {
            arguments.Add("--recursive");
        }

        if (remote)
        {
            arguments.Add("--remote");
        }

        arguments.Add("--");
        arguments.Add(PathUtilities.ToGitPath(path));

        return Run(repositoryPath, arguments, network: true, label: $"Update submodule {path}", cancellationToken);
    }

    /// <summary>
    /// Records the tracked branch for one submodule; the branch is validated untrimmed and passed
    /// trimmed.
    /// </summary>
    public Task<GitCommandResult> SetSubmoduleBranchAsync(
        string repositoryPath,
        string path,
        string branch,
        CancellationToken cancellationToken)
    {
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));
        GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(branch));

        return Run(
            repositoryPath,
            new[] { "submodule", "set-branch", "--branch", branch.Trim(), "--", PathUtilities.ToGitPath(path) },
            network: false,
            label: $"Set submodule branch {path}",
            cancellationToken);
    }

    /// <summary>
    /// Builds worktree add with a mode option, the normalized path and one optional positional
    /// after it; detach wins over createBranch, and createBranch needs a branch name. For example
    /// createBranch, branch fix and startPoint main give worktree add -b fix -- path main; with
    /// neither flag, branch dev gives worktree add -- path dev and startPoint is ignored.
    /// </summary>
    public Task<GitCommandResult> AddWorktreeAsync(
        string repositoryPath,
        string worktreePath,
        string? branch,
        string? startPoint,
        bool createBranch,
        bool detach,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            throw new ArgumentException("The worktree path is empty.", nameof(worktreePath));
        }

        var arguments = new List<string> { "worktree", "add" };

        if (detach)
        {
            arguments.Add("--detach");
        }
        else if (createBranch)
        {
            if (string.IsNullOrWhiteSpace(branch))
            {
                throw new ArgumentException("A branch name is required when creating a branch.", nameof(branch));
            }

            GitValidation.ValidateBranchName(branch!).ThrowIfInvalid(nameof(branch));
            arguments.Add("-b");
            arguments.Add(branch!.Trim());
        }

        arguments.Add("--");
        arguments.Add(PathUtilities.Normalize(worktreePath.Trim()));

        // Positional order after the path: an existing branch name, or a start point for a new
        // detached or -b worktree.
        if (!detach && !createBranch && branch is { Length: > 0 } existingBranch)
        {
            GitValidation.ValidateBranchName(existingBranch).ThrowIfInvalid(nameof(branch));
            arguments.Add(existingBranch.Trim());
        }
        else if (startPoint is { Length: > 0 } point)
        {
            GitValidation.ValidateRevision(point).ThrowIfInvalid(nameof(startPoint));
            arguments.Add(point.Trim());
        }

        return Run(repositoryPath, arguments, network: false, label: "Add worktree", cancellationToken);
    }

    /// <summary>
    /// --force lets git remove a worktree that has local changes; the path is trimmed and
    /// normalized first.
    /// </summary>
    public Task<GitCommandResult> RemoveWorktreeAsync(
        string repositoryPath,
        string worktreePath,
        bool force,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            throw new ArgumentException("The worktree path is empty.", nameof(worktreePath));
        }

        var arguments = new List<string> { "worktree", "remove" };

        if (force)
        {
            arguments.Add("--force");
        }

        arguments.Add("--");
        arguments.Add(PathUtilities.Normalize(worktreePath.Trim()));

        return Run(repositoryPath, arguments, network: false, label: "Remove worktree", cancellationToken);
    }

    /// <summary>
    /// git worktree prune skips a locked worktree; the path is trimmed and normalized as in the
    /// other worktree methods.
    /// </summary>
    public Task<GitCommandResult> LockWorktreeAsync(string repositoryPath, string worktreePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            throw new ArgumentException("The worktree path is empty.", nameof(worktreePath));
        }

        return Run(
            repositoryPath,
            new[] { "worktree", "lock", "--", PathUtilities.Normalize(worktreePath.Trim()) },
            network: false,
            label: "Lock worktree",
            cancellationToken);
    }

    /// <summary>
    /// Clears the lock for the same normalized path that LockWorktreeAsync would receive.
    /// </summary>
    public Task<GitCommandResult> UnlockWorktreeAsync(string repositoryPath, string worktreePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            throw new ArgumentException("The worktree path is empty.", nameof(worktreePath));
        }

        return Run(
            repositoryPath,
            new[] { "worktree", "unlock", "--", PathUtilities.Normalize(worktreePath.Trim()) },
            network: false,
            label: "Unlock worktree",
            cancellationToken);
    }

    /// <summary>
    /// Removes git's administrative data for worktrees whose directories no longer exist.
    /// </summary>
    public Task<GitCommandResult> PruneWorktreesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        return Run(
            repositoryPath,
            new[] { "worktree", "prune" },
            network: false,
            label: "Prune worktrees",
            cancellationToken);
    }

    /// <summary>
    /// Both paths must be non-blank; each is trimmed and normalized before being passed after the
    /// separator.
    /// </summary>
    public Task<GitCommandResult> MoveWorktreeAsync(
        string repositoryPath,
        string worktreePath,
        string newPath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            throw new ArgumentException("The worktree path is empty.", nameof(worktreePath));
        }

        if (string.IsNullOrWhiteSpace(newPath))
        {
            throw new ArgumentException("The new worktree path is empty.", nameof(newPath));
        }

        return Run(
            repositoryPath,
            new[]
            {
                "worktree",
                "move",
                "--",
                PathUtilities.Normalize(worktreePath.Trim()),
                PathUtilities.Normalize(newPath.Trim())
            },
            network: false,
            label: "Move worktree",
            cancellationToken);
    }
}
