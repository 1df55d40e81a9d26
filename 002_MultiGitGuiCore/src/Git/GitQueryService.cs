/*
 * Runs read-only git commands through the injected process runner and turns their output into
 * model objects for status, diffs, blame, commits, search, branches, remotes, tags, stashes,
 * sparse checkout, submodules and worktrees. Most public methods validate any caller-supplied
 * revision or path, build a GitCommandRequest, await the runner, and parse standard output with a
 * parser class or by splitting on NUL and the 0x1F unit separator. The runner is the only instance
 * state. GetStatusAsync reads the repository layout first to choose its bare or worktree path, and
 * InspectCheckoutAsync combines GetStatusAsync with GetBranchesAsync. Failures surface as
 * OperationCanceledException for canceled or timed-out reads, as GitCommandException in some
 * methods, or as null or empty results.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text;
using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Read-only inspection of a repository: status, diffs, blame, blobs, branches,
/// remotes, tags, stashes, and submodules. Nothing here modifies the repository.
/// </summary>
public sealed class GitQueryService : IGitQueryService
{
    /// <summary>
    /// The 0x1F character that the %x1f and %1f escapes in the format strings put between fields.
    /// HEAD-commit, branch, tag and stash records are split on it, so a format string and its
    /// parser must agree on the field order.
    /// </summary>
    private const char UnitSeparator = '\u001F';

    /// <summary>
    /// Executes every git command issued here. No other mutable state is kept, so concurrent calls
    /// on one instance share only this runner.
    /// </summary>
    private readonly IGitProcessRunner runner;

    public GitQueryService(IGitProcessRunner runner) => this.runner = runner;

    /// <summary>
    /// Turns a canceled or timed-out result, or a token that is already canceled, into
    /// OperationCanceledException, so that a timeout is never read as empty output or as an
    /// ordinary git failure. A normal non-zero exit passes through untouched and each caller
    /// decides what it means. Callers run this before they check Succeeded, which keeps a timeout
    /// from becoming a Faulted snapshot or an empty list.
    /// </summary>
    private static void ThrowIfTransientReadFailure(GitCommandResult result, CancellationToken cancellationToken)
    {
        if (result.Canceled || result.TimedOut || cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    public async Task<RepoStatusSnapshot> GetStatusAsync(string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken)
    {
        // A bare repository has no work tree, so the porcelain status call is meaningless ("status is not
        // implemented for bare repositories"). Determine the layout first and branch early; when it cannot be
        // established (directory gone, git missing), fall through to the worktree path, whose records carry
        // the real error.
        RepositoryLayout layout = await this.ReadLayoutAsync(repositoryPath, isBackgroundRefresh, cancellationToken);
        // IsBare is false when the layout could not be read, so that case takes the worktree path
        // below.
        if (layout.IsBare)
        {
            return await this.ReadBareStatusAsync(repositoryPath, layout, isBackgroundRefresh, cancellationToken);
        }

        // The status and HEAD-commit processes are both started before either is awaited, so the
        // two git invocations run concurrently.
        Task<GitCommandResult> statusTask = this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = PorcelainStatusParser.BuildArguments(false),
                ConfigOverrides = PorcelainStatusParser.ConfigOverrides,
                IsBackgroundRead = isBackgroundRefresh,
                Log = false,
                Label = "Read repository status",
            },
            cancellationToken);
        // Started even though its result is discarded for an unborn branch. Status has to be
        // parsed before that is known, and waiting for it would serialize the two processes.
        Task<GitCommandResult> logTask = this.RunHeadCommitAsync(repositoryPath, isBackgroundRefresh, cancellationToken);
        // Waiting for both tasks makes sure neither process is still running when this method
        // returns, even on the unborn path where the log result is never read. The awaits below
        // then only collect results that are already complete.
        await Task.WhenAll(statusTask, logTask);

        GitCommandResult statusResult = await statusTask;
        // Transient failures throw here, before Succeeded is examined, so a timed-out read never
        // becomes a Faulted snapshot.
        ThrowIfTransientReadFailure(statusResult, cancellationToken);
        if (!statusResult.Succeeded)
        {
            // Environmental failure reading status — not "repository is clean". GetStatusAsync returns a
            // snapshot (never throws), so carry the failure in the snapshot itself.
            return RepoStatusSnapshot.Faulted(repositoryPath, statusResult.FailureSummary);
        }

        PorcelainStatus status = PorcelainStatusParser.Parse(statusResult.StandardOutput);
        GitQueryService.HeadCommit? head;
        // An unborn branch has no commits, so the log result is ignored and the LastCommit fields
        // stay null.
        if (status.IsUnborn)
        {
            head = null;
        }
        else
        {
            GitCommandResult logResult = await logTask;
            ThrowIfTransientReadFailure(logResult, cancellationToken);
            // A failed log read gives a null head and a snapshot with no last-commit fields, not a
            // faulted snapshot.
            head = ParseHeadCommitResult(logResult);
        }

        // GitDir is empty when the layout read failed or returned too few lines. Probing marker
        // files is skipped in that case because Path.Combine with an empty directory yields a bare
        // file name, which File.Exists would resolve against the process's current directory.
        Models.RepositoryInterruptState interrupt = string.IsNullOrEmpty(layout.GitDir)
            ? Models.RepositoryInterruptState.None
            : DetectInterruptState(layout.GitDir);

        return new RepoStatusSnapshot
        {
            WorkTreePath = repositoryPath,
            GitDir = layout.GitDir,
            GitCommonDir = layout.CommonDir,
            IsBare = layout.IsBare,
            CurrentBranch = status.Branch,
            IsDetached = status.IsDetached,
            IsUnborn = status.IsUnborn,
            HeadCommitId = status.HeadCommitId,
            Upstream = status.Upstream,
            Ahead = status.Ahead,
            Behind = status.Behind,
            StagedCount = status.StagedCount,
            UnstagedCount = status.UnstagedCount,
            UntrackedCount = status.UntrackedCount,
            ConflictCount = status.ConflictCount,
            StashCount = status.StashCount ?? 0,
            Interrupt = interrupt,
            Changes = status.Changes,
            LastCommitSummary = head?.Summary,
            LastCommitAuthor = head?.Author,
            LastCommitTime = head?.When,
        };
    }

    /// <summary>
    /// A bare repository has no index or work tree, so the change counts, Changes and Interrupt
    /// keep their defaults. Three git commands run one after another: HEAD's symbolic ref, the HEAD
    /// commit, and HEAD resolved to a commit id.
    /// </summary>
    private async Task<RepoStatusSnapshot> ReadBareStatusAsync(
        string repositoryPath, RepositoryLayout layout, bool isBackgroundRefresh, CancellationToken cancellationToken)
    {
        // symbolic-ref --short prints the branch HEAD points at, such as "main", and with --quiet
        // exits non-zero without a message when HEAD holds a commit id directly.
        GitCommandResult headResult = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["symbolic-ref", "--quiet", "--short", "HEAD"],
                IsBackgroundRead = isBackgroundRefresh,
                Log = false,
                Label = "Read bare repository HEAD",
            },
            cancellationToken);
        // Only cancellation and timeout throw here. A plain non-zero exit is read below as a
        // detached HEAD.
        ThrowIfTransientReadFailure(headResult, cancellationToken);
        HeadCommit? head = await this.ReadHeadCommitAsync(repositoryPath, isBackgroundRefresh, cancellationToken);
        // Null when HEAD does not name a commit, which is how an unborn bare repository is
        // detected. In that case symbolic-ref still succeeds, so CurrentBranch is set and
        // IsDetached is false while IsUnborn is true.
        string? headId = await this.ResolveRevisionAsync(repositoryPath, "HEAD", cancellationToken);
        // ResolveRevisionAsync throws only when its own result is canceled or timed out, so the
        // token is checked once more before the snapshot is built.
        cancellationToken.ThrowIfCancellationRequested();

        return new RepoStatusSnapshot
        {
            WorkTreePath = repositoryPath,
            GitDir = layout.GitDir,
            GitCommonDir = layout.CommonDir,
            IsBare = true,
            CurrentBranch = headResult.Succeeded ? headResult.StandardOutput.Trim() : null,
            IsDetached = !headResult.Succeeded,
            IsUnborn = headId is null,
            HeadCommitId = headId,
            LastCommitSummary = head?.Summary,
            LastCommitAuthor = head?.Author,
            LastCommitTime = head?.When,
        };
    }

    /// <summary>
    /// Returns an empty layout (empty strings, not bare) instead of throwing when git fails.
    /// GetStatusAsync then continues to the porcelain status call, whose failure is carried in a
    /// Faulted snapshot.
    /// </summary>
    private async Task<RepositoryLayout> ReadLayoutAsync(
        string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken)
    {
        // One process for all three. Absolute paths so worktree checkouts resolve to the real common directory.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["rev-parse", "--path-format=absolute", "--git-dir", "--git-common-dir", "--is-bare-repository"],
                IsBackgroundRead = isBackgroundRefresh,
                Log = false,
                Label = "Read repository layout",
            },
            cancellationToken);
        // A timeout here throws rather than returning the empty layout, so GetStatusAsync does not
        // go on to a second slow process.
        ThrowIfTransientReadFailure(result, cancellationToken);

        if (!result.Succeeded)
        {
            return new RepositoryLayout(string.Empty, string.Empty, false);
        }

        // rev-parse prints one value per line in argument order: git directory, common directory,
        // then "true" or "false". In a linked worktree the first is a directory under the main
        // repository's .git/worktrees and the second is the main .git itself. Fewer than three
        // lines gives the empty layout.
        string[] lines = result.Lines();
        return lines.Length >= 3
            ? new RepositoryLayout(PathUtilities.Normalize(lines[0]), PathUtilities.Normalize(lines[1]), string.Equals(lines[2].Trim(), "true", StringComparison.OrdinalIgnoreCase))
            : new RepositoryLayout(string.Empty, string.Empty, false);
    }

    /// <summary>
    /// Prints subject, author name and strict ISO author date joined by 0x1F, and --no-patch
    /// suppresses the diff. The raw result is returned so that GetStatusAsync can start the process
    /// early and inspect it later.
    /// </summary>
    private async Task<GitCommandResult> RunHeadCommitAsync(
        string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken) =>
        await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["log", "-1", "--no-patch", "--format=%s%x1f%an%x1f%aI"],
                IsBackgroundRead = isBackgroundRefresh,
                Log = false,
                Label = "Read HEAD commit",
            },
            cancellationToken);

    /// <summary>
    /// A non-zero exit, or output that splits into fewer than three fields such as an empty log,
    /// gives null. A date that cannot be parsed becomes DateTimeOffset.MinValue, so the commit's
    /// subject and author are still shown.
    /// </summary>
    private static HeadCommit? ParseHeadCommitResult(GitCommandResult result)
    {
        if (!result.Succeeded)
        {
            return null;
        }

        string[] fields = result.Trimmed().Split(UnitSeparator);
        return fields.Length >= 3
            ? new HeadCommit(fields[0], fields[1], ParseIsoDate(fields[2]) ?? DateTimeOffset.MinValue)
            : null;
    }

    /// <summary>
    /// Sequential form of the HEAD-commit read, used by the bare path. The transient check comes
    /// first, so cancellation throws instead of yielding null.
    /// </summary>
    private async Task<HeadCommit?> ReadHeadCommitAsync(
        string repositoryPath,
        bool isBackgroundRefresh,
        CancellationToken cancellationToken)
    {
        GitCommandResult result = await this.RunHeadCommitAsync(repositoryPath, isBackgroundRefresh, cancellationToken);
        ThrowIfTransientReadFailure(result, cancellationToken);
        return ParseHeadCommitResult(result);
    }

    /// <summary>
    /// Merge/rebase/cherry-pick/revert/bisect/am detection straight from the git directory. Internal so tests can
    /// exercise it against a fixture directory.
    /// </summary>
    internal static Models.RepositoryInterruptState DetectInterruptState(string gitDir)
    {
        Models.RepositoryInterruptState state = Models.RepositoryInterruptState.None;

        if (File.Exists(Path.Combine(gitDir, "MERGE_HEAD")))
        {
            state |= Models.RepositoryInterruptState.Merge;
        }

        // rebase-merge holds the state of the merge backend, and rebase-apply that of the apply
        // backend and of git am; either directory means a sequence is in progress.
        if (Directory.Exists(Path.Combine(gitDir, "rebase-merge")) || Directory.Exists(Path.Combine(gitDir, "rebase-apply")))
        {
            state |= Models.RepositoryInterruptState.Rebase;
            // The "applying" marker inside rebase-apply distinguishes git am from an apply-backend
            // rebase. Rebase is swapped for ApplyMailbox so the two are not reported together.
            if (File.Exists(Path.Combine(gitDir, "rebase-apply", "applying")))
            {
                state |= Models.RepositoryInterruptState.ApplyMailbox; // More specific than the pass-through it would otherwise be
                state &= ~Models.RepositoryInterruptState.Rebase;
            }
        }

        if (File.Exists(Path.Combine(gitDir, "CHERRY_PICK_HEAD"))) { state |= Models.RepositoryInterruptState.CherryPick; }
        if (File.Exists(Path.Combine(gitDir, "REVERT_HEAD"))) { state |= Models.RepositoryInterruptState.Revert; }
        if (File.Exists(Path.Combine(gitDir, "BISECT_LOG"))) { state |= Models.RepositoryInterruptState.Bisect; }

        return state;
    }

    public async Task<DiffDocument> GetDiffAsync(string repositoryPath, DiffRequest request, CancellationToken cancellationToken)
    {
        // Both revisions are validated even when the chosen scope uses only one of them, and a
        // null or empty one is skipped. An invalid value throws before any process starts.
        foreach (string? revision in new[] { request.FromRevision, request.ToRevision })
        {
            if (!string.IsNullOrEmpty(revision))
            {
                GitValidation.ValidateRevision(revision).ThrowIfInvalid("request");
            }
        }

        List<string> args = ["diff"];
        // Maps each scope to revision arguments. WorkingTree has no case and stays a plain "git
        // diff", which compares the index with the work tree. Range with From "main" and To
        // "feature" adds "main..feature".
        switch (request.Scope)
        {
            // "show" diffs the commit against its parents, and a root commit against the empty tree
            // (a root's "<rev>^!" would compare it with the work tree). Commit scope without a
            // ToRevision matches no case and falls through to a plain working-tree diff.
            case DiffScope.Commit when !string.IsNullOrEmpty(request.ToRevision):
                // Replacing the verb keeps the rest of the argument list shared. The empty
                // --format= removes the commit header, so the output is only patch text that the
                // unified-diff parser can read.
                args[0] = "show";
                args.Add("--format=");
                args.Add(request.ToRevision);
                break;
            case DiffScope.Range:
                args.Add(request.FromRevision + ".." + request.ToRevision);
                break;
            case DiffScope.Staged:
                // --cached compares the index with HEAD, or with FromRevision when one is given.
                args.Add("--cached");
                if (!string.IsNullOrEmpty(request.FromRevision))
                {
                    args.Add(request.FromRevision);
                }

                break;
            case DiffScope.HeadToWorkingTree:
                // Diffs the work tree, staged and unstaged changes together, against HEAD or
                // against FromRevision.
                args.Add(string.IsNullOrEmpty(request.FromRevision) ? "HEAD" : request.FromRevision);
                break;
            case DiffScope.Conflict:
                // During a conflict, diffing against HEAD shows the work tree, conflict markers
                // included, relative to the last commit.
                args.Add("HEAD");
                break;
        }

        // The parser's required arguments come after the revision arguments and fix the output
        // shape it depends on.
        args.AddRange(UnifiedDiffParser.RequiredArguments);
        // Negative context is clamped, so ContextLines of -3 produces --unified=0.
        args.Add($"--unified={Math.Max(0, request.ContextLines)}");
        // When both whitespace options are set, IgnoreWhitespace wins because it is checked first.
        if (request.IgnoreWhitespace)
        {
            args.Add("--ignore-all-space");
        }
        else if (request.IgnoreWhitespaceChange)
        {
            args.Add("--ignore-space-change");
        }

        if (request.DisableRenameDetection)
        {
            args.Add("--no-renames");
        }
        else
        {
            // Rename detection is stated explicitly in both directions, so the result does not
            // depend on the user's diff.renames setting.
            args.Add("--find-renames");
        }

        // "--" ends the revision arguments so a path can never be read as a revision. Each path is
        // validated before it is added, so one invalid path throws before git runs.
        if (request.Paths.Count > 0)
        {
            args.Add("--");
            foreach (string path in request.Paths)
            {
                GitValidation.ValidateRelativePath(path).ThrowIfInvalid("Paths");
                args.Add(PathUtilities.ToGitPath(path));
            }
        }

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = args,
                ConfigOverrides = UnifiedDiffParser.RequiredConfigOverrides,
                IsBackgroundRead = true,
                Log = false,
                Label = "Read diff",
            },
            cancellationToken);

        // Unlike status, a diff failure throws GitCommandException carrying the whole result.
        if (!result.Succeeded)
        {
            throw new GitCommandException(result);
        }

        DiffDocument document = UnifiedDiffParser.Parse(result.StandardOutput);
        // Untracked files only make sense for scopes that compare against the work tree, so
        // staged, commit, range and conflict diffs never include them.
        if (request.IncludeUntracked && request.Scope is DiffScope.WorkingTree or DiffScope.HeadToWorkingTree)
        {
            document = await this.AppendUntrackedAsync(repositoryPath, request, document, cancellationToken);
        }

        return document;
    }

    /// <summary>
    /// Builds on the parsed tracked diff: untracked files are diffed against the null device and
    /// appended as additions, both to the file list and to the raw patch text. The input document
    /// is not modified; a new one is returned.
    /// </summary>
    private async Task<DiffDocument> AppendUntrackedAsync(
        string repositoryPath,
        DiffRequest request,
        DiffDocument document,
        CancellationToken cancellationToken)
    {
        // Caller-supplied paths are used as they are instead of listing untracked files. Any of
        // them already present in the tracked diff are filtered out below.
        IReadOnlyList<string> untracked = request.Paths.Count > 0 ? request.Paths : await this.ListUntrackedAsync(repositoryPath, cancellationToken);
        if (untracked.Count == 0)
        {
            return document;
        }

        // The builders start from the existing files and patch, so untracked entries always follow
        // the tracked ones.
        ImmutableArray<DiffFile>.Builder files = document.Files.ToBuilder();
        StringBuilder patch = new(document.RawPatch);

        // Bounded fan-out: each 'git diff --no-index' for an untracked file is a single
        // process with no cross-call locking, so several can run at once.
        HashSet<string> existingPaths = document.Files.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
        // Ordinal comparison of the paths. If the tracked diff already has "src/a.cs", that path
        // is not diffed again, while "Src/a.cs" still would be.
        string[] pendingPaths = untracked.Where(path => !existingPaths.Contains(path)).ToArray();
        // The loop below reads results[i] together with pendingPaths[i], so each result is paired
        // with the path at the same index.
        GitCommandResult[] results = await ParallelWork.MapAsync(
            pendingPaths,
            ConcurrencyDefaults.AutoLocal,
            async (path, token) =>
            {
                // --no-index compares two file-system paths directly, which is what lets git diff
                // a file it does not track.
                List<string> args = ["diff", "--no-index"];
                args.AddRange(UnifiedDiffParser.RequiredArguments);
                args.Add($"--unified={Math.Max(0, request.ContextLines)}");

                // The platform null device stands in for the missing old side
                // (spelled NUL on Windows, /dev/null elsewhere).
                args.Add(OperatingSystem.IsWindows() ? "NUL" : "/dev/null");
                args.Add(PathUtilities.ToGitPath(path));
                // Uses the token handed out by MapAsync, not the outer one.
                return await this.runner.RunAsync(
                    new GitCommandRequest
                    {
                        WorkingDirectory = repositoryPath,
                        Arguments = args,
                        ConfigOverrides = UnifiedDiffParser.RequiredConfigOverrides,
                        IsBackgroundRead = true,
                        Log = false,
                        Label = "Read untracked file diff",
                    },
                    token);
            },
            cancellationToken);

        for (int i = 0; i < pendingPaths.Length; i++)
        {
            string path = pendingPaths[i];
            GitCommandResult result = results[i];
            // The exit status is not checked, because diff --no-index exits 1 whenever the two
            // sides differ. Empty output, whether no difference or a failed run, is skipped and
            // contributes nothing.
            if (result.StandardOutputBytes.Length == 0)
            {
                continue;
            }

            // Each parsed file is recorded under the real path as an addition.
            foreach (DiffFile file in UnifiedDiffParser.Parse(result.StandardOutput).Files)
            {
                // The path that git reports is replaced by the requested one, the old side is
                // cleared, and the kind is forced to Added, since the old side was the null
                // device.
                files.Add(file with
                {
                    Path = path,
                    OldPath = null,
                    Kind = ChangeKind.Added,
                });
            }

            // The file's patch text is appended verbatim, so RawPatch keeps matching the combined
            // file list.
            patch.Append(result.StandardOutput);
        }

        return new DiffDocument { Files = files.ToImmutable(), RawPatch = patch.ToString() };
    }

    /// <summary>
    /// -z separates names with NUL, --others selects untracked files, and --exclude-standard drops
    /// those matched by the ignore files. core.quotepath=false keeps non-ASCII names unescaped. A
    /// failed run gives an empty list, so no untracked files are appended.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListUntrackedAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["ls-files", "-z", "--others", "--exclude-standard"],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List untracked files",
            },
            cancellationToken);

        return result.Succeeded ? result.NulSeparatedFields() : [];
    }

    public async Task<BlameResult> GetBlameAsync(
        string repositoryPath,
        string path,
        string? revision,
        CancellationToken cancellationToken,
        int? lineStart = null,
        int? lineEnd = null)
    {
        // The path is validated first, so an invalid path throws before any arguments are built.
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid("path");
        // --line-porcelain repeats the full commit header for every line, so each line's parsed
        // record stands alone. -M and -C follow lines moved within the file and copied from other
        // files.
        var args = new List<string> { "blame", "--line-porcelain", "-M", "-C" };

        // -L <start>,<end> blames only that span.
        if (lineStart is > 0)
        {
            // lineStart 10 with lineEnd 5 gives end max(10,5)=10, so "-L10,10". A null or
            // non-positive lineEnd also gives a single line. With no positive lineStart, the whole
            // file is blamed and lineEnd is ignored.
            int start = lineStart.Value;
            int end = lineEnd is > 0 ? Math.Max(start, lineEnd.Value) : start;
            args.Add($"-L{start},{end}");
        }

        if (!string.IsNullOrEmpty(revision))
        {
            GitValidation.ValidateRevision(revision).ThrowIfInvalid("revision");
            // The revision goes before "--", and the path goes after it.
            args.Add(revision);
        }

        args.Add("--");
        args.Add(PathUtilities.ToGitPath(path));

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = args,
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read blame",
            },
            cancellationToken);

        // A failure throws GitCommandException, for example when the path does not exist at that
        // revision.
        if (!result.Succeeded)
        {
            throw new GitCommandException(result);
        }

        return new BlameResult
        {
            Path = path,
            Revision = revision,
            Lines = BlamePorcelainParser.Parse(result.StandardOutput),
        };
    }

    /// <summary>
    /// Runs two git commands one after the other. If the metadata read fails or its output cannot
    /// be parsed, the result is null. If only the numstat read fails, the commit is still returned,
    /// with no files and zero totals.
    /// </summary>
    public async Task<CommitDetails?> GetCommitDetailsAsync(string repositoryPath, string commitId, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(commitId).ThrowIfInvalid("commitId");

        // The format prints hash, parents, author name, email and date, committer name, email and
        // date, decorations, subject and body, separated by 0x1F and ended by NUL. This is the
        // layout CommitFormatParser reads here and in the log queries below.
        GitCommandResult metadata = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["show", "--no-patch", "--format=%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%D%x1f%s%x1f%b%x00", commitId],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read commit",
            },
            cancellationToken);
        if (!metadata.Succeeded)
        {
            return null;
        }

        CommitInfo? commit = CommitFormatParser.ParseSingle(metadata.StandardOutput, repositoryPath);
        if (commit is null)
        {
            return null;
        }

        // -z gives NUL-separated records, so renamed files report old and new paths without
        // quoting, and the empty --format= drops the commit header.
        GitCommandResult numstat = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["show", "--numstat", "-z", "--find-renames", "--format=", commitId],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read commit file statistics",
            },
            cancellationToken);
        ImmutableArray<CommitFileChange> files = numstat.Succeeded ? NumstatParser.Parse(numstat.StandardOutput) : [];

        // The totals are the sums of the per-file counts exactly as NumstatParser reports them.
        return new CommitDetails
        {
            Commit = commit,
            Files = files,
            Additions = files.Sum(static f => f.Additions),
            Deletions = files.Sum(static f => f.Deletions),

            // A merge diff is only against the first parent; say so instead of silently showing
            // one side of the parallel streams.
            DiffNotice = commit.ParentIds.Length > 1
                ? "This is a merge commit; the listed changes are relative to its first parent."
                : null,
        };
    }

    /// <summary>
    /// "upstream..HEAD" selects commits reachable from HEAD but not from upstream, newest first and
    /// capped at 50. For "origin/main" that is "origin/main..HEAD". Only the upstream name is
    /// validated, and a failure gives an empty list instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<CommitInfo>> GetUnpushedCommitsAsync(string repositoryPath, string upstream, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(upstream).ThrowIfInvalid("upstream");
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["log", "--format=%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%D%x1f%s%x1f%b%x00", "--max-count=50", upstream + "..HEAD"],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List unpushed commits",
            },
            cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? CommitFormatParser.Parse(result.StandardOutput, repositoryPath) : [];
    }

    /// <summary>
    /// take is clamped to at least 1. git limits the commit count before --reverse reorders, so
    /// take 3 over ten commits returns the three newest, printed oldest first. Unlike the unpushed
    /// query, a failure throws.
    /// </summary>
    public async Task<IReadOnlyList<CommitInfo>> GetRangeCommitsAsync(
        string repositoryPath, string revisionRange, int take, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRevision(revisionRange).ThrowIfInvalid("revisionRange");
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["log", "--format=%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%D%x1f%s%x1f%b%x00", "--reverse", $"--max-count={Math.Max(1, take)}", revisionRange],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List rebase plan commits",
            },
            cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new GitCommandException(result);
        }

        return CommitFormatParser.Parse(result.StandardOutput, repositoryPath);
    }

    /// <summary>
    /// Lists what a clean would delete without deleting anything. OnlyIgnored adds --ignored with
    /// the standard excludes, so only ignored untracked files appear. IncludeIgnored alone drops
    /// the excludes, so ignored and unignored untracked files both appear. Otherwise only unignored
    /// untracked files appear. The request sets no Log value, unlike the other reads here.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCleanCandidatesAsync(
        string repositoryPath, CleanRequest request, CancellationToken cancellationToken)
    {
        var args = new List<string> { "ls-files", "-z", "--others" };
        if (request.OnlyIgnored)
        {
            args.Add("--ignored");
            args.Add("--exclude-standard");
        }
        else if (!request.IncludeIgnored)
        {
            args.Add("--exclude-standard");
        }

        if (request.IncludeDirectories)
        {
            // --directory reports a wholly untracked directory as one entry instead of every file
            // in it, and --no-empty-directory leaves out empty ones.
            args.Add("--directory");
            args.Add("--no-empty-directory");
        }

        if (request.Paths.Count > 0)
        {
            args.Add("--");
            foreach (string path in request.Paths)
            {
                GitValidation.ValidateRelativePath(path).ThrowIfInvalid("request");
                args.Add(PathUtilities.ToGitPath(path));
            }
        }

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = args,
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Label = "List files a clean would remove",
            },
            cancellationToken);
        return result.Succeeded ? result.NulSeparatedFields() : [];
    }

    public async Task<string?> GetConfigValueAsync(string repositoryPath, string key, CancellationToken cancellationToken)
    {
        // A blank key, or one that looks like an option, returns null without running git, so the
        // key can never be read as a flag.
        if (string.IsNullOrWhiteSpace(key) || GitValidation.LooksLikeOption(key))
        {
            return null;
        }

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["config", "--get", key],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read configuration " + key,
            },
            cancellationToken);

        // git config --get exits non-zero for a missing key, so a missing key and a failed run
        // both give null. Trimming removes the trailing newline.
        return result.Succeeded ? result.Trimmed() : null;
    }

    /// <summary>
    /// An invalid revision gives null instead of throwing. The ^{commit} suffix peels an annotated
    /// tag to its commit and fails for an object that is not a commit. With --verify and --quiet,
    /// an unknown name prints nothing and exits non-zero, which also gives null.
    /// </summary>
    public async Task<string?> ResolveRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        ValidationOutcome validation = GitValidation.ValidateRevision(revision);
        if (!validation.IsValid)
        {
            return null;
        }
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["rev-parse", "--verify", "--quiet", revision + "^{commit}"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Resolve revision",
            },
            cancellationToken);
        ThrowIfTransientReadFailure(result, cancellationToken);
        return result.Succeeded && result.Trimmed().Length > 0 ? result.Trimmed() : null;
    }

    public async Task<IReadOnlyList<GrepMatch>> GrepAsync(string repositoryPath, GrepQuery query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(query.Pattern))
        {
            return [];
        }

        // -n prints line numbers, --null puts NUL after the path and after the number, and -I
        // skips binary files. ParseGrepNullOutput depends on this record shape.
        List<string> args = ["grep", "-n", "--null", "-I"];
        if (query.IgnoreCase)
        {
            args.Add("-i");
        }

        if (query.WholeWord)
        {
            args.Add("-w");
        }

        if (query.Regex)
        {
            args.Add("-E");
        }
        else
        {
            // -F makes a plain search match regex metacharacters literally; -E turns on extended
            // regular expressions.
            args.Add("-F");
        }

        if (query.IncludeUntracked)
        {
            args.Add("--untracked");
        }

        if (!string.IsNullOrEmpty(query.Revision))
        {
            // The revision is validated before the pattern and revision are appended, so an
            // invalid one throws before git starts.
            GitValidation.ValidateRevision(query.Revision).ThrowIfInvalid("Revision");
        }

        // -e marks the pattern explicitly, so a pattern that starts with '-' is not parsed as an
        // option.
        args.Add("-e");
        args.Add(query.Pattern);

        // The revision to search follows the pattern.
        if (!string.IsNullOrEmpty(query.Revision))
        {
            args.Add(query.Revision);
        }

        if (query.PathSpecs.Count > 0)
        {
            args.Add("--");
            foreach (string spec in query.PathSpecs)
            {
                GitValidation.ValidateRelativePath(spec).ThrowIfInvalid("PathSpecs");
                args.Add(PathUtilities.ToGitPath(spec));
            }
        }

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = args,
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false, // The query itself is sensitive text; never let it reach the log.
                Label = "Search file contents",
            },
            cancellationToken);

        // Cancellation and timeout throw here, so only launch errors and exit codes remain to be
        // handled below.
        ThrowIfTransientReadFailure(result, cancellationToken);

        // grep exits 1 for "no matches" which is not a failure.
        if (result.Canceled || result.TimedOut || result.LaunchError is not null || result.ExitCode > 1)
        {
            // A launch error, or an exit code of 2 or more, throws. Exit codes 0 and 1 go on to
            // parsing, where the empty output of exit 1 yields an empty list.
            if (result.ExitCode > 1 || result.LaunchError is not null)
            {
                throw new GitCommandException(result);
            }

            return [];
        }

        // A non-positive limit is clamped to 1.
        int limit = Math.Max(1, query.MaxMatchesPerRepo);
        return ParseGrepNullOutput(result.StandardOutput, repositoryPath, limit);
    }

    /// <summary>
    /// Parser for `git grep -n --null` output: path, NUL, line number, NUL, then the line content up to the
    /// next newline. When a NUL comes before that newline, the content ends at the NUL instead. Internal for
    /// testing.
    /// </summary>
    internal static IReadOnlyList<GrepMatch> ParseGrepNullOutput(string output, string repositoryPath, int maxMatches)
    {
        if (string.IsNullOrEmpty(output) || maxMatches <= 0)
        {
            return [];
        }

        var matches = new List<GrepMatch>();
        int index = 0;
        while (index < output.Length && matches.Count < maxMatches)
        {
            int firstNul = output.IndexOf('\0', index);
            if (firstNul < 0)
            {
                // Leftover text without a NUL cannot be a record, so the loop ends here instead of
                // guessing.
                break;
            }

            string path = output[index..firstNul];
            index = firstNul + 1;

            int numberEnd = output.IndexOf('\0', index);
            if (numberEnd < 0)
            {
                break;
            }

            string numberText = output[index..numberEnd];
            index = numberEnd + 1;

            // If a NUL comes before the next newline, the content ends at that NUL.
            int lineEnd = output.IndexOf('\n', index);
            // A NUL before the newline, or a NUL when no newline follows, ends the content early;
            // otherwise the newline ends it.
            int contentNulFallback = output.IndexOf('\0', index);
            string line;
            if (contentNulFallback >= 0 && (lineEnd < 0 || contentNulFallback < lineEnd))
            {
                line = output[index..contentNulFallback];
                index = contentNulFallback + 1;
                // Swallow one trailing line break so the next record starts cleanly.
                if (index < output.Length && (output[index] == '\n' || output[index] == '\r'))
                {
                    if (output[index] == '\r')
                    {
                        // A CR LF pair or a lone LF is consumed, but never more than one line
                        // break.
                        index++;
                    }

                    if (index < output.Length && output[index] == '\n')
                    {
                        index++;
                    }
                }
            }
            else if (lineEnd >= 0)
            {
                // Trimming the CR handles output with CRLF line endings.
                line = output[index..lineEnd].TrimEnd('\r');
                index = lineEnd + 1;
            }
            else
            {
                // The final record may lack a trailing newline, so the rest of the output is taken
                // and any line-end characters are trimmed.
                line = output[index..].TrimEnd('\r', '\n');
                index = output.Length;
            }

            // A record with an empty path or a line number that is not numeric has already been
            // consumed, so skipping it moves on to the next record.
            if (path.Length == 0 || !int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                continue;
            }

            matches.Add(new GrepMatch
            {
                RepositoryPath = repositoryPath,
                Path = path.Replace('\\', '/'),
                LineNumber = number,
                Line = line,
            });
        }

        return matches;
    }

    /// <summary>
    /// Scores every tracked path before any truncation, then returns the best ones. The full path
    /// is tried first; only when it does not match is the file name tried. Because || stops early,
    /// a path matching both is scored by its full-path match.
    /// </summary>
    public async Task<IReadOnlyList<string>> FindFilesAsync(
        string repositoryPath, string pattern, int max, CancellationToken cancellationToken)
    {
        // A non-positive max is clamped to 1.
        int limit = Math.Max(1, max);

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["ls-files", "-z"],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List tracked files",
            },
            cancellationToken);

        if (!result.Succeeded)
        {
            // If git fails, for example outside a repository, the result is an empty list.
            return [];
        }

        string[] fields = result.NulSeparatedFields();
        string trimmed = pattern.Trim();
        var scored = new List<(string Path, int Score)>();
        foreach (string raw in fields)
        {
            // Checked for each entry, because a large repository can list a very large number of
            // paths.
            cancellationToken.ThrowIfCancellationRequested();
            if (raw.Length == 0)
            {
                continue;
            }
            string path = raw;

            if (FuzzyMatcher.TryMatch(path, trimmed, out int score)
                || FuzzyMatcher.TryMatch(Path.GetFileName(path), trimmed, out score))
            {
                scored.Add((path.Replace('\\', '/'), score));
            }
        }

        // Ordered by higher score first, then by path without regard to case, so ties come out in
        // a stable, readable order before the limit is applied.
        return scored
            .OrderByDescending(static result => result.Score)
            .ThenBy(static result => result.Path, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(static result => result.Path)
            .ToList();
    }

    /// <summary>
    /// Substring filename/path matcher over tracked and untracked (not ignored) files: a simple
    /// case-insensitive compare against the whole path or the file name.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListMatchingWorkingTreeFilesAsync(
        string repositoryPath, string needle, int max, CancellationToken cancellationToken)
    {
        // A blank needle returns an empty list without running git.
        if (string.IsNullOrWhiteSpace(needle))
        {
            return [];
        }
        string trimmed = needle.Trim();
        int limit = Math.Max(1, max);

        // --cached lists tracked files and --others with --exclude-standard adds untracked files
        // that are not ignored.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["ls-files", "-z", "--cached", "--others", "--exclude-standard"],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List working-tree files",
            },
            cancellationToken);

        if (!result.Succeeded)
        {
            return [];
        }

        // Results keep ls-files order and are not ranked. The starting capacity is capped at 256,
        // so a huge max does not preallocate a huge list.
        var matches = new List<string>(Math.Min(limit, 256));
        string[] paths = result.NulSeparatedFields();
        foreach (string raw in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (raw.Length == 0)
            {
                continue;
            }
            string normalized = raw.Replace('\\', '/');
            string fileName = Path.GetFileName(normalized);

            // Case-insensitive, so the needle "read" matches "docs/README.md" through both the
            // full path and the file name.
            if (normalized.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || fileName.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(normalized);
                // Stops at the limit instead of scanning the rest, unlike FindFilesAsync.
                if (matches.Count >= limit)
                {
                    break;
                }
            }
        }

        return matches;
    }

    public async Task<CheckoutCandidate> InspectCheckoutAsync(string repositoryPath, string branchName, CancellationToken cancellationToken)
    {
        // An invalid branch name returns a candidate carrying only the validation error, and every
        // flag keeps its default.
        ValidationOutcome branchValidation = GitValidation.ValidateBranchName(branchName);
        if (!branchValidation.IsValid)
        {
            return new CheckoutCandidate { RepositoryPath = repositoryPath, Error = branchValidation.Error };
        }

        // The status read can still throw on cancellation or timeout; any other failure arrives as
        // a faulted snapshot.
        RepoStatusSnapshot status = await this.GetStatusAsync(repositoryPath, isBackgroundRefresh: true, cancellationToken);
        if (status.IsFaulted)
        {
            // An unreadable repository must not present as clean and safe to mutate.
            return new CheckoutCandidate { RepositoryPath = repositoryPath, Error = status.Error };
        }

        // A failed branch listing gives an empty list, so the branch then shows as neither local
        // nor remote.
        IReadOnlyList<BranchInfo> branches = await this.GetBranchesAsync(repositoryPath, cancellationToken);
        bool hasLocal = branches.Any(b => !b.IsRemote && string.Equals(b.Name, branchName, StringComparison.Ordinal));
        // Collects every remote with a branch of that exact name. For "feature", the refs
        // "origin/feature" and "upstream/feature" yield ["origin", "upstream"], with duplicates
        // removed.
        List<string> remotes = branches
            .Where(b => b.IsRemote && string.Equals(b.NameWithoutRemote, branchName, StringComparison.Ordinal))
            .Select(static b => b.RemoteName)
            .Where(static name => !string.IsNullOrEmpty(name))
            .Select(static name => name!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return new CheckoutCandidate
        {
            RepositoryPath = repositoryPath,
            HasLocalBranch = hasLocal,
            RemotesWithBranch = remotes,
            IsCurrentBranch = string.Equals(status.CurrentBranch, branchName, StringComparison.Ordinal),
            IsDirty = status.StagedCount + status.UnstagedCount > 0,
            HasConflicts = status.HasConflicts,
            Interrupt = status.Interrupt,
        };
    }

    /// <summary>
    /// Null or whitespace, and any text that fails to parse with the invariant culture, give null.
    /// The offset in the strict ISO text is kept in the result.
    /// </summary>
    internal static DateTimeOffset? ParseIsoDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The ":&lt;n&gt;:&lt;path&gt;" syntax reads one index stage: 0 for a normal entry, and 1, 2
    /// and 3 for base, ours and theirs during a conflict. The enum is cast to its number, so stage
    /// 2 for "src/a.cs" becomes ":2:src/a.cs". A stage that is absent fails and gives null.
    /// </summary>
    public async Task<byte[]?> ReadIndexStageAsync(string repositoryPath, string path, IndexStage stage, CancellationToken cancellationToken)
    {
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid("path");
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["show", $":{(int)stage}:{PathUtilities.ToGitPath(path)}"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read index stage",
                ExpectsBinaryOutput = true,
            },
            cancellationToken);
        return result.Succeeded ? result.StandardOutputBytes : null;
    }

    public async Task<byte[]?> ReadBlobAsync(string repositoryPath, string revision, string path, CancellationToken cancellationToken)
    {
        // An invalid path throws, while an invalid revision below returns null instead.
        GitValidation.ValidateRelativePath(path).ThrowIfInvalid("path");
        if (!string.IsNullOrEmpty(revision) && !GitValidation.ValidateRevision(revision).IsValid)
        {
            return null;
        }

        // For revision "HEAD" and path "docs/a.md" this reads "HEAD:docs/a.md". With an empty
        // revision the argument is ":docs/a.md", which reads the index copy of the file.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["show", revision + ":" + PathUtilities.ToGitPath(path)],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read blob",
                ExpectsBinaryOutput = true,
            },
            cancellationToken);
        return result.Succeeded ? result.StandardOutputBytes : null;
    }

    /// <summary>
    /// Per-file added/deleted line counts of the working tree against HEAD, keyed by path.
    /// </summary>
    public Task<IReadOnlyDictionary<string, CommitFileChange>> GetHeadWorkTreeNumstatAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        return this.GetWorkTreeNumstatAsync(repositoryPath, "HEAD", cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, CommitFileChange>> GetWorkTreeNumstatAsync(
        string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        // A blank revision means HEAD, and others are trimmed. An invalid one gives an empty
        // dictionary here, while GetWorkTreeChangesAsync throws in the same case.
        string rev = string.IsNullOrWhiteSpace(revision) ? "HEAD" : revision.Trim();
        if (!GitValidation.ValidateRevision(rev).IsValid)
        {
            return new Dictionary<string, CommitFileChange>(StringComparer.Ordinal);
        }

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["diff", rev, "--numstat", "-z", "--find-renames"],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read " + rev + " worktree numstat",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return new Dictionary<string, CommitFileChange>(StringComparer.Ordinal);
        }

        ImmutableArray<CommitFileChange> parsed = NumstatParser.Parse(result.StandardOutput);
        Dictionary<string, CommitFileChange> byPath = new(StringComparer.Ordinal);
        foreach (CommitFileChange change in parsed)
        {
            // Each path key is assigned in turn, so a later record for the same path replaces an
            // earlier one.
            byPath[change.Path] = change;
        }

        return byPath;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FileChange>> GetWorkTreeChangesAsync(
        string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        // Same normalization as the numstat query, but here an invalid revision throws.
        string rev = string.IsNullOrWhiteSpace(revision) ? "HEAD" : revision.Trim();
        ValidationOutcome validation = GitValidation.ValidateRevision(rev);
        validation.ThrowIfInvalid("revision");

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["diff", "--name-status", "-z", "--find-renames", rev],
                ConfigOverrides = ["core.quotepath=false"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Read worktree changes vs " + rev,
            },
            cancellationToken);

        // The transient check runs only on failure: cancellation or timeout throws
        // OperationCanceledException, and any other failure throws GitCommandException.
        if (!result.Succeeded)
        {
            ThrowIfTransientReadFailure(result, cancellationToken);
            throw new GitCommandException(result);
        }

        return NameStatusParser.Parse(result.StandardOutput);
    }

    public async Task<IReadOnlyList<BranchInfo>> GetBranchesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // Fields by index: 0 full ref name, 1 object id, 2 short name, 3 upstream, 4 track text
        // such as "[ahead 2, behind 1]", 5 "*" for the checked-out branch, 6 tip subject, 7
        // committer date. Each record ends in NUL.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["for-each-ref", "--format=%(refname)%1f%(objectname)%1f%(refname:short)%1f%(upstream:short)%1f%(upstream:track)%1f%(HEAD)%1f%(contents:subject)%1f%(committerdate:iso-strict)%00", "refs/heads", "refs/remotes"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List branches",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        List<BranchInfo> branches = [];
        // for-each-ref prints a newline after each formatted record, so every record after the
        // first starts with it and the piece after the last NUL is only that newline. Trimming the
        // start removes it.
        foreach (string record in result.StandardOutput.Split('\0'))
        {
            string trimmed = record.TrimStart('\n', '\r');
            if (trimmed.Length == 0)
            {
                continue;
            }

            string[] fields = trimmed.Split(UnitSeparator);
            // A record with fewer than eight fields is skipped.
            if (fields.Length < 8)
            {
                continue;
            }

            string fullName = fields[0];
            bool isRemote = fullName.StartsWith("refs/remotes/", StringComparison.Ordinal);
            string shortName = fields[2];

            // The auto-generated 'origin/HEAD -> origin/main' pointer is noise in a branch list.
            if (isRemote && fullName.EndsWith("/HEAD", StringComparison.Ordinal))
            {
                continue;
            }

            // An upstream with an empty track field is in sync: 0/0, not null.
            (int? ahead, int? behind) = fields[3].Length > 0 && fields[4].Length == 0 ? (0, 0) : ParseTrackField(fields[4]);
            string? remoteName = null;
            string? nameWithoutRemote = null;
            if (isRemote)
            {
                // Split at the first slash, so "origin/feature/x" becomes remote "origin" and name
                // "feature/x". A short name without a slash past position 0 leaves both values
                // null.
                int slash = shortName.IndexOf('/', StringComparison.Ordinal);
                if (slash > 0)
                {
                    remoteName = shortName[..slash];
                    nameWithoutRemote = shortName[(slash + 1)..];
                }
            }

            branches.Add(new BranchInfo
            {
                Name = shortName,
                FullName = fullName,
                IsRemote = isRemote,
                IsCurrent = fields[5] == "*",
                TipCommitId = fields[1],
                Upstream = fields[3].Length == 0 ? null : fields[3],
                Ahead = ahead,
                Behind = behind,
                TipSummary = fields[6].Length == 0 ? null : fields[6],
                TipCommitTime = ParseIsoDate(fields[7]),
                RemoteName = remoteName,
                NameWithoutRemote = nameWithoutRemote,
            });
        }

        return branches;
    }

    /// <summary>
    /// "[ahead 3, behind 1]" loses its brackets, splits into "ahead 3" and "behind 1", and gives
    /// (3, 1). "[behind 4]" gives (0, 4). Empty text or text containing "gone" gives (null, null),
    /// and tokens that are not recognized leave their count at 0.
    /// </summary>
    internal static (int? Ahead, int? Behind) ParseTrackField(string value)
    {
        if (value.Length == 0 || value.Contains("gone", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        int? ahead = 0;
        int? behind = 0;
        foreach (string token in value.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[1], CultureInfo.InvariantCulture, out int count))
            {
                continue;
            }

            if (parts[0].Equals("ahead", StringComparison.OrdinalIgnoreCase))
            {
                ahead = count;
            }
            else if (parts[0].Equals("behind", StringComparison.OrdinalIgnoreCase))
            {
                behind = count;
            }
        }

        return (ahead, behind);
    }

    public async Task<IReadOnlyList<RemoteInfo>> GetRemotesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["remote", "--verbose"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List remotes",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        // Both dictionaries are keyed by remote name. A later line for the same name and kind
        // replaces the earlier URL.
        Dictionary<string, string> urls = new(StringComparer.Ordinal);
        Dictionary<string, string> pushUrls = new(StringComparer.Ordinal);
        foreach (string line in result.Lines())
        {
            // Format: "<name>\t<url> (fetch)" or "<name>\t<url> (push)".
            int tab = line.IndexOf('\t', StringComparison.Ordinal);
            // A tab at position 0, or no tab at all, means there is no remote name, so the line is
            // skipped.
            if (tab <= 0)
            {
                continue;
            }

            string name = line[..tab];
            string rest = line[(tab + 1)..];
            // The last space separates the URL from its "(fetch)" or "(push)" suffix, so spaces
            // inside the URL stay part of it.
            int paren = rest.LastIndexOf(' ');
            if (paren <= 0)
            {
                continue;
            }

            string url = rest[..paren];
            // Any suffix other than "push" is stored as the fetch URL.
            string kind = rest[(paren + 1)..].Trim('(', ')');
            if (kind.Equals("push", StringComparison.OrdinalIgnoreCase))
            {
                pushUrls[name] = url;
            }
            else
            {
                urls[name] = url;
            }
        }

        // Entries come only from names that had a fetch line. PushUrl is set only when it differs
        // from the fetch URL, and the list is sorted by name with ordinal order.
        return urls
            .Select(pair => new RemoteInfo
            {
                Name = pair.Key,
                FetchUrl = pair.Value,
                PushUrl = pushUrls.TryGetValue(pair.Key, out string? pushUrl) && pushUrl != pair.Value ? pushUrl : null,
            })
            .OrderBy(static remote => remote.Name, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<IReadOnlyList<TagInfo>> GetTagsAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // Newest creation date first. Fields: name, object id, object type, subject, creator date,
        // and the peeled object id, which is empty for a lightweight tag.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["for-each-ref", "--format=%(refname:short)%1f%(objectname)%1f%(objecttype)%1f%(contents:subject)%1f%(creatordate:iso-strict)%1f%(*objectname)%00", "--sort=-creatordate", "refs/tags"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List tags",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        List<TagInfo> tags = [];
        foreach (string record in result.StandardOutput.Split('\0'))
        {
            string trimmed = record.TrimStart('\n', '\r');
            if (trimmed.Length == 0)
            {
                continue;
            }

            string[] fields = trimmed.Split(UnitSeparator);
            if (fields.Length < 6)
            {
                continue;
            }

            // An annotated tag's own object has type "tag", so its commit comes from the peeled
            // id. A lightweight tag's object id already names the target.
            bool isAnnotated = fields[2] == "tag";
            tags.Add(new TagInfo
            {
                Name = fields[0],
                TargetCommitId = isAnnotated && fields[5].Length > 0 ? fields[5] : fields[1],
                IsAnnotated = isAnnotated,
                Message = fields[3].Length == 0 ? null : fields[3],
                Time = ParseIsoDate(fields[4]),
            });
        }

        return tags;
    }

    /// <summary>
    /// Without --path-format, rev-parse may print a relative path such as ".git", which is joined
    /// to the repository path; for "/src/app" that gives "/src/app/.git". A failure or empty output
    /// gives null.
    /// </summary>
    private async Task<string?> ResolveGitDirAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["rev-parse", "--git-dir"],
                IsBackgroundRead = true,
                Log = false,
                Label = "Resolve git-dir",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return null;
        }

        string value = result.Trimmed();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        return Path.IsPathRooted(value)
            ? PathUtilities.Normalize(value)
            : PathUtilities.Normalize(Path.Combine(repositoryPath, value));
    }

    /// <summary>
    /// "refs/heads/main" becomes "main". Any other ref is returned unchanged.
    /// </summary>
    private static string ShortenRef(string reference) =>
        reference.StartsWith("refs/heads/", StringComparison.Ordinal)
            ? reference["refs/heads/".Length..]
            : reference;

    /// <summary>
    /// Reads two settings, then the pattern list. When core.sparseCheckout is not a git-true value,
    /// the state is Disabled and nothing else runs.
    /// </summary>
    public async Task<SparseCheckoutState> GetSparseCheckoutStateAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        string? enabled = await this.GetConfigValueAsync(repositoryPath, "core.sparseCheckout", cancellationToken);
        if (!IsGitTrue(enabled))
        {
            return SparseCheckoutState.Disabled;
        }

        string? conePath = await this.GetConfigValueAsync(repositoryPath, "core.sparseCheckoutCone", cancellationToken);
        // An unset core.sparseCheckoutCone is treated as cone mode here; only a set value that is
        // not git-true turns it off.
        bool cone = conePath is null || IsGitTrue(conePath);

        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["sparse-checkout", "list"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List sparse-checkout patterns",
            },
            cancellationToken);

        IReadOnlyList<string> patterns = [];
        if (result.Succeeded)
        {
            // Splitting on both CR and LF with empty entries removed handles CRLF output without
            // blank patterns, and each remaining line is one pattern.
            patterns =
            [
                .. result.StandardOutput.Split(
                    ['\n', '\r'],
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            ];
        }
        else
        {
            // If the sparse-checkout command fails, the pattern file in the git directory is read
            // directly instead.
            patterns = await this.ReadSparseCheckoutFileAsync(repositoryPath, cancellationToken);
        }

        return new SparseCheckoutState
        {
            IsEnabled = true,
            IsConeMode = cone,
            Patterns = patterns,
        };
    }

    /// <summary>
    /// Accepts "true", "yes" and "on" in any case, and "1". Any other value, including null,
    /// "false" and "2", is false.
    /// </summary>
    private static bool IsGitTrue(string? value) =>
        value is not null && (value.Equals("true", StringComparison.OrdinalIgnoreCase)
                              || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                              || value.Equals("on", StringComparison.OrdinalIgnoreCase)
                              || value == "1");

    /// <summary>
    /// Reads info/sparse-checkout under the git directory, drops blank lines and lines starting
    /// with '#', and trims the rest. An unresolved git directory, a missing file, or an I/O or
    /// permission error all give an empty list.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadSparseCheckoutFileAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        string? gitDir = await this.ResolveGitDirAsync(repositoryPath, cancellationToken);

        if (gitDir is null)
        {
            return [];
        }

        string path = Path.Combine(gitDir, "info", "sparse-checkout");
        if (!File.Exists(path))
        {
            return [];
        }

        // The file can vanish or become unreadable between the existence check and the read, which
        // is why the errors are caught.
        try
        {
            string[] lines = await File.ReadAllLinesAsync(path, cancellationToken);
            List<string> list = [];
            list.AddRange(
                lines.Select(
                    static l => l.Trim()).Where(static l => l.Length > 0 && !l.StartsWith('#')));
            return list;
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    public async Task<IReadOnlyList<StashInfo>> GetStashesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // %gd is the reflog selector, %H the stash commit, %gs the stash message and %aI its
        // strict ISO date; each record ends in NUL.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["stash", "list", "--format=%gd%x1f%H%x1f%gs%x1f%aI%x00"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List stashes",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        List<StashInfo> stashes = [];
        int index = 0;
        foreach (string record in result.StandardOutput.Split('\0'))
        {
            // The same leading-newline trim as in the ref listings, so empty pieces between
            // records are skipped.
            string trimmed = record.TrimStart('\n', '\r');
            if (trimmed.Length == 0)
            {
                continue;
            }

            string[] fields = trimmed.Split(UnitSeparator);
            if (fields.Length < 4)
            {
                continue;
            }

            string message = fields[2];
            stashes.Add(new StashInfo
            {
                Index = index++,
                Message = message,
                CommitId = fields[1],
                Time = ParseIsoDate(fields[3]),
                BranchName = ExtractStashBranch(message),
            });
        }

        return stashes;
    }

    /// <summary>
    /// "WIP on main: abc1234 subject" gives "main", and "On feature/x: message" gives "feature/x".
    /// A message with neither prefix, or with nothing before the colon, gives null.
    /// </summary>
    private static string? ExtractStashBranch(string message)
    {
        // Messages look like "WIP on main: abc1234 subject" or "On main: message".
        foreach (string prefix in new[] { "WIP on ", "On " })
        {
            if (message.StartsWith(prefix, StringComparison.Ordinal))
            {
                string rest = message[prefix.Length..];
                int colon = rest.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0)
                {
                    return rest[..colon];
                }
            }
        }

        return null;
    }

    public async Task<IReadOnlyList<SubmoduleInfo>> GetSubmodulesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // --recursive also lists nested submodules, each with its path relative to this
        // repository.
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["submodule", "status", "--recursive"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List submodules",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        List<SubmoduleInfo> submodules = [];
        foreach (string line in result.Lines())
        {
            // Format: "<status><sha> <path> (<describe>)" where status is ' ', '-', '+' or 'U'.
            if (line.Length < 2)
            {
                continue;
            }

            // The first character is the status: ' ' up to date, '-' not initialized, '+' checked
            // out at a different commit than recorded, 'U' merge conflicts. A line shorter than
            // two characters is skipped.
            char status = line[0];
            string rest = line[1..];
            // The commit id runs up to the first space. A space at position 0 or no space at all
            // means the line does not fit the format, so it is skipped.
            int sha = rest.IndexOf(' ', StringComparison.Ordinal);
            if (sha <= 0)
            {
                continue;
            }

            string headId = rest[..sha];
            string pathAndDescribe = rest[(sha + 1)..];
            // The " (describe)" suffix is cut at its last occurrence. Without one, the whole
            // remainder is taken as the path.
            int paren = pathAndDescribe.LastIndexOf(" (", StringComparison.Ordinal);
            string path = paren > 0 ? pathAndDescribe[..paren] : pathAndDescribe;

            submodules.Add(new SubmoduleInfo
            {
                Path = path.Trim(),
                HeadCommitId = headId,
                IsUninitialized = status == '-',
                IsOutOfDate = status == '+',
                HasLocalModifications = status == 'U',
            });
        }

        return submodules;
    }

    public async Task<IReadOnlyList<WorktreeInfo>> GetWorktreesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitCommandResult result = await this.runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["worktree", "list", "--porcelain"],
                IsBackgroundRead = true,
                Log = false,
                Label = "List worktrees",
            },
            cancellationToken);
        if (!result.Succeeded)
        {
            return [];
        }

        // Porcelain output is a series of blocks separated by blank lines. Each block starts with
        // "worktree <path>" and is followed by attribute lines, which fill these variables until
        // Flush turns them into one entry.
        List<WorktreeInfo> worktrees = [];
        string? path = null;
        string? head = null;
        string? branch = null;
        bool bare = false;
        bool detached = false;
        bool locked = false;

        // Flush adds the pending entry and resets every field. It runs at a blank line, at a new
        // "worktree" line and at the end, so a block with no trailing blank line is still emitted,
        // and the null-path guard makes extra calls add nothing.
        void Flush()
        {
            if (path is null)
            {
                return;
            }

            worktrees.Add(new WorktreeInfo
            {
                Path = PathUtilities.Normalize(path),
                HeadCommitId = head,
                Branch = branch is null ? null : ShortenRef(branch),
                IsBare = bare,
                IsDetached = detached,
                IsLocked = locked,
                IsMain = worktrees.Count == 0,
            });
            path = null;
            head = null;
            branch = null;
            bare = false;
            detached = false;
            locked = false;
        }

        foreach (string rawLine in result.StandardOutput.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            if (line.Length == 0)
            {
                Flush();
                continue;
            }

            if (line.StartsWith("worktree ", StringComparison.Ordinal))
            {
                Flush();
                path = line["worktree ".Length..];
            }
            else if (line.StartsWith("HEAD ", StringComparison.Ordinal))
            {
                head = line["HEAD ".Length..];
            }
            else if (line.StartsWith("branch ", StringComparison.Ordinal))
            {
                // The full ref, such as "refs/heads/main", is kept here and shortened when the
                // entry is flushed.
                branch = line["branch ".Length..];
            }
            else if (line == "bare")
            {
                bare = true;
            }
            else if (line == "detached")
            {
                detached = true;
            }
            else if (line.StartsWith("locked", StringComparison.Ordinal))
            {
                locked = true;
            }
        }

        Flush();
        return worktrees;
    }

    /// <summary>
    /// Empty strings and false mean the layout could not be read.
    /// </summary>
    private sealed record RepositoryLayout(string GitDir, string CommonDir, bool IsBare);

    /// <summary>
    /// When is DateTimeOffset.MinValue when the commit date did not parse.
    /// </summary>
    private sealed record HeadCommit(string Summary, string Author, DateTimeOffset When);
}
