/*
 * Reads commit history, single file contents and recursive tree listings for one repository, using
 * LibGit2Sharp where it can and the git command line otherwise. GetLogAsync picks the walk: any
 * path filter goes to WalkWithCommandLineAsync, and everything else goes to WalkWithLibGit2, which
 * falls back to the command line if libgit2 throws while the token is not cancelled. The libgit2
 * walk applies message, author and date filters in memory and then skip/take, while the command
 * line passes them as git options and parses the output with CommitFormatParser. ReadBlobAsync
 * follows the same libgit2-then-git pattern, and ListTreeAsync uses only git.
 */
using LibGit2Sharp;

using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Models;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MultiGitGui.Core.Git
{
    /// <summary>
    /// History reads: LibGit2Sharp for commit walks and content blobs; the command line for
    /// path-filtered logs and <c>--follow</c>, and as a fallback when libgit2 fails.
    /// </summary>
    public sealed class GitHistoryService : IGitHistoryService
    {
        /// <summary>
        /// Each method that opens a repository through this factory disposes it before returning.
        /// </summary>
        private ILibGitRepositoryFactory repositories;
        private IGitProcessRunner         runner;

        public GitHistoryService(ILibGitRepositoryFactory factory, IGitProcessRunner runner)
        {
            repositories  = factory;
            this.runner   = runner;
        }

        /// <summary>
        /// The work runs on the thread pool, and the token is also given to Task.Run, so a token
        /// cancelled before the work starts cancels the task without running it.
        /// </summary>
        public Task<ImmutableArray<CommitInfo>> GetLogAsync(string repositoryPath, string repositoryName, LogQuery query, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                // Path-filtered queries go through the command line: --follow is a simplification flag,
                // not an iterator filter.
                bool simple = query.Paths.Count == 1;

                // Both this branch and the next one reach the command line for any non-empty path
                // list; --follow itself is added inside WalkWithCommandLineAsync only when there
                // is exactly one path.
                if (simple && query.FollowRenames)
                    return await WalkWithCommandLineAsync(repositoryPath, repositoryName, query, cancellationToken);

                if (query.Paths.Count > 0)
                    return await WalkWithCommandLineAsync(repositoryPath, repositoryName, query, cancellationToken);

                try
                {
                    return WalkWithLibGit2(repositoryPath, repositoryName, query, cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // The exception filter lets cancellation exceptions propagate instead of
                    // triggering a second, command-line walk.
                    return await WalkWithCommandLineAsync(repositoryPath, repositoryName, query, cancellationToken);
                }
            }, cancellationToken);
        }

        private ImmutableArray<CommitInfo> WalkWithLibGit2(string repositoryPath, string repositoryName, LogQuery query, CancellationToken cancellationToken)
        {
            using Repository repository = repositories.Open(repositoryPath);

            // Topological | Time lists children before their parents and orders the rest by commit
            // time.
            CommitFilter filter = new CommitFilter
            {
                SortBy           = CommitSortStrategies.Topological | CommitSortStrategies.Time,
                FirstParentOnly  = query.FirstParentOnly
            };

            // Only direct references are passed as starting points; symbolic ones are dropped.
            // With neither AllRefs nor Revision set, libgit2's default starting point is used.
            if (query.AllRefs)
                filter.IncludeReachableFrom = repository.Refs.OfType<DirectReference>().Select(r => r.CanonicalName).ToList();
            else if (query.Revision is { Length: > 0 } revision)
                filter.IncludeReachableFrom = revision;

            Dictionary<string, List<string>> decorations = BuildDecorationMap(repository);

            // Capacity is capped, so Take 50 preallocates 50 and Take 5000 preallocates 1024 and
            // grows as needed. Take must not be negative, because it becomes the initial capacity.
            ImmutableArray<CommitInfo>.Builder builder = ImmutableArray.CreateBuilder<CommitInfo>(Math.Min(query.Take, 1024));
            int skipped = 0;

            foreach (Commit commit in repository.Commits.QueryBy(filter))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!MatchesFilters(commit, query))
                    continue;

                // Skip counts only commits that passed the filters. With Skip 10 and Take 20, the
                // first 10 matches are dropped and the next 20 are kept.
                if (skipped < query.Skip)
                {
                    skipped++;
                    continue;
                }

                builder.Add(Convert(commit, decorations, repositoryPath, repositoryName));

                // The check runs after adding, so Take 0 still returns one commit once a match
                // exists. This mirrors the command line's Math.Max(1, Take).
                if (builder.Count >= query.Take)
                    break;
            }

            return builder.ToImmutable();
        }

        /// <summary>Group decorations by the commit they point at, once, instead of querying per row.</summary>
        private static Dictionary<string, List<string>> BuildDecorationMap(IRepository repository)
        {
            // Keys are commit SHAs, so ordinal comparison is enough.
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            foreach (Reference reference in repository.Refs)
            {
                // Symbolic refs are resolved to the direct ref they point at. A dangling one
                // yields a null target and is skipped below.
                GitObject? target = reference.ResolveToDirectReference()?.Target;

                // annotated tags are peeled so they decorate the commit they point at
                while (target is TagAnnotation tag)
                    target = tag.Target;
                string? sha  = target?.Sha;
                if (sha is null)
                    continue;

                string name = reference.CanonicalName;
                // Known prefixes are stripped by their length: "refs/heads/main" (11) becomes
                // "main", "refs/remotes/origin/main" (13) becomes "origin/main", and
                // "refs/tags/v1" (10) becomes "v1". Any other ref keeps its full canonical name.
                string display = name.StartsWith("refs/heads/",   StringComparison.Ordinal) ? name[11..]
                               : name.StartsWith("refs/remotes/", StringComparison.Ordinal) ? name[13..]
                               : name.StartsWith("refs/tags/",    StringComparison.Ordinal) ? name[10..]
                               : name;

                if (!map.TryGetValue(sha, out List<string>? list))
                    map[sha] = list = new List<string>();

                // One commit can collect several names, in the order repository.Refs enumerates
                // them.
                list.Add(display);
            }

            return map;
        }

        private static bool MatchesFilters(Commit commit, LogQuery query)
        {
            // Null or empty filters are ignored, and matching is a case-insensitive substring
            // test.
            if (query.MessageFilter is { Length: > 0 } message && !commit.Message.Contains(message, StringComparison.OrdinalIgnoreCase))
                return false;

            // The author filter passes if it matches either the name or the email.
            if (query.AuthorFilter is { Length: > 0 } author &&
                !commit.Author.Name.Contains(author, StringComparison.OrdinalIgnoreCase) &&
                !commit.Author.Email.Contains(author, StringComparison.OrdinalIgnoreCase))
                return false;

            // Both bounds are inclusive and compare the author date, not the committer date.
            if (query.Since is { } since && commit.Author.When < since)
                return false;

            if (query.Until is { } until && commit.Author.When > until)
                return false;

            return true;
        }

        private static CommitInfo Convert(Commit commit, Dictionary<string, List<string>> decorations, string repositoryPath, string repositoryName)
        {
            string sha = commit.Sha;

            return new CommitInfo
            {
                Id              = sha,
                Summary         = commit.MessageShort,
                Body            = ExtractBody(commit.Message, commit.MessageShort),
                AuthorName      = commit.Author.Name,
                AuthorEmail     = commit.Author.Email,
                AuthorWhen      = commit.Author.When,
                CommitterName   = commit.Committer.Name,
                CommitterEmail  = commit.Committer.Email,
                CommitterWhen   = commit.Committer.When,
                ParentIds       = commit.Parents.Select(p => p.Sha).ToArray().ToImmutableArray(),
                Refs            = decorations.TryGetValue(sha, out List<string>? list) ? list.ToArray().ToImmutableArray() : ImmutableArray<string>.Empty,
                RepositoryPath  = repositoryPath,
                RepositoryName  = repositoryName
            };
        }

        /// <summary>Everything after the subject, dropping git's blank separator line.</summary>
        private static string? ExtractBody(string message, string summary)
        {
            // Assumes the message begins with the summary. For "Fix bug\n\nDetails\n" with summary
            // "Fix bug", the rest trims to "Details\n" and the result is "Details". A subject-only
            // message yields null.
            string rest = message.Length > summary.Length ? message[summary.Length..].TrimStart('\n', '\r') : string.Empty;
            return rest.TrimEnd('\n', '\r') is { Length: > 0 } body ? body : null;
        }

        private async Task<ImmutableArray<CommitInfo>> WalkWithCommandLineAsync(string repositoryPath, string repositoryName, LogQuery query, CancellationToken cancellationToken)
        {
            // Fields are separated by 0x1F and records end with NUL, so subjects and bodies
            // containing newlines parse unambiguously. Count and skip are clamped to at least 1
            // and at least 0.
            List<string> args = new List<string> { "log", "--format=%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%D%x1f%s%x1f%b%x00", $"--max-count={Math.Max(1, query.Take)}", $"--skip={Math.Max(0, query.Skip)}" };

            if (query.FirstParentOnly)
                args.Add("--first-parent");

            if (query.AllRefs)
                args.Add("--all");

            if (query.MessageFilter is { Length: > 0 } message)
            {
                // --fixed-strings makes the text a literal case-insensitive match, like the
                // in-memory Contains used by the libgit2 walk.
                args.Add("--regexp-ignore-case");
                args.Add("--fixed-strings");
                args.Add("--grep=" + message);
            }

            if (query.AuthorFilter is { Length: > 0 } author)
            {
                args.Add("--regexp-ignore-case");
                args.Add("--fixed-strings");
                args.Add("--author=" + author);
            }

            // Dates are passed in round-trip ISO 8601 form, so their offsets are preserved.
            if (query.Since is { } since)
                args.Add($"--since={since:O}");

            if (query.Until is { } until)
                args.Add($"--until={until:O}");

            // The revision is validated before it becomes an argument. It is ignored under
            // AllRefs, as in the libgit2 walk.
            if (query.Revision is { Length: > 0 } revision && !query.AllRefs)
            {
                GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(LogQuery.Revision));
                args.Add(revision);
            }

            // git accepts --follow only with a single pathspec, hence the count check.
            if (query.FollowRenames && query.Paths.Count == 1)
                args.Add("--follow");

            if (query.Paths.Count > 0)
            {
                // "--" makes git read every following argument as a path, never as a revision.
                args.Add("--");

                foreach (string path in query.Paths)
                {
                    GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(LogQuery.Paths));
                    args.Add(PathUtilities.ToGitPath(path));
                }
            }

            GitCommandResult result = await runner.RunAsync(new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments        = args,

                // keep UTF-8 path names raw, otherwise git C-escapes them and the follow-up
                // diff/show invocations can't find the path
                ConfigOverrides  = new[] { "core.quotepath=false" },
                IsBackgroundRead = true,
                Log              = false,
                Label            = "Read history"
            }, cancellationToken);

            // A failed git run yields an empty list rather than an exception.
            return result.Succeeded ? CommitFormatParser.Parse(result.StandardOutput, repositoryPath, repositoryName) : ImmutableArray<CommitInfo>.Empty;
        }

        public Task<byte[]?> ReadBlobAsync(string repositoryPath, string revision, string path, CancellationToken cancellationToken)
        {
            // Validation runs before Task.Run, so invalid input throws to the caller directly
            // instead of faulting the returned task.
            GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));
            GitValidation.ValidateRelativePath(path).ThrowIfInvalid(nameof(path));

            return Task.Run(async () =>
            {
                try
                {
                    using Repository repository = repositories.Open(repositoryPath);
                    // Lookup resolves revision expressions and returns null when the result is not
                    // a commit.
                    Commit? commit              = repository.Lookup<Commit>(revision);
                    // A missing path, a directory or a submodule entry gives a null blob. That
                    // returns null without trying git show.
                    Blob? blob                  = commit?[PathUtilities.ToGitPath(path)]?.Target as Blob;

                    if (blob is null)
                        return null;

                    using Stream stream = blob.GetContentStream();
                    using MemoryStream buffer = new MemoryStream();
                    // The whole blob is buffered in memory, so large files cost their full size.
                    await stream.CopyToAsync(buffer, cancellationToken);
                    return buffer.ToArray();
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // fall back to git show; still useful for paths that libgit2 rejects
                    GitCommandResult result = await runner.RunAsync(new GitCommandRequest
                    {
                        WorkingDirectory  = repositoryPath,
                        Arguments         = new[] { "show", revision + ":" + PathUtilities.ToGitPath(path) },
                        IsBackgroundRead  = true,
                        ExpectsBinaryOutput = true,
                        Log               = false,
                        Label             = "Read file content"
                    }, cancellationToken);

                    // ExpectsBinaryOutput requests the raw bytes, so binary content is returned
                    // unchanged. A failed show returns null.
                    return result.Succeeded ? result.StandardOutputBytes : null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// -r lists files in every subdirectory as repository-relative paths, and -z separates them
        /// with NUL so no name needs quoting.
        /// </summary>
        public async Task<ImmutableArray<string>> ListTreeAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
        {
            GitValidation.ValidateRevision(revision).ThrowIfInvalid(nameof(revision));

            GitCommandResult result = await runner.RunAsync(new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments        = new[] { "ls-tree", "-r", "--name-only", "-z", revision },

                // ensure UTF-8 names aren't C-escaped, which would break follow-up path arguments
                ConfigOverrides  = new[] { "core.quotepath=false" },
                IsBackgroundRead = true,
                Log              = false,
                Label            = "List tree"
            }, cancellationToken);

            // A failed ls-tree, for example an unknown revision, yields an empty list.
            return result.Succeeded ? result.NulSeparatedFields().ToArray().ToImmutableArray() : ImmutableArray<string>.Empty;
        }
    }
}
