/*
 * Turns the diff tool's command-line words into one immutable arguments record, or into a record
 * whose only set member is Error. Parse walks the list once. Switches set flags and move the mode
 * among Diff, Merge, Repo and ApplyPatch, and every other word is collected as a positional path.
 * After the walk, cross-option rules are checked and the mode plus positional count decide the
 * final shape: merge, apply-patch, repo, single-file view or two-file diff. The first rule broken
 * wins and parsing stops there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiGitGui.Core.DiffTool;

public sealed record DiffToolArguments
{
    public DiffToolMode Mode { get; init; }
    public string? LeftPath { get; init; }
    public string? RightPath { get; init; }
    public string? BasePath { get; init; }
    public string? OursPath { get; init; }
    public string? TheirsPath { get; init; }
    public string? ResultPath { get; init; }
    public string? LeftLabel { get; init; }
    public string? RightLabel { get; init; }
    public string? RepoPath { get; init; }
    public string? ApplyPatchPath { get; init; }
    public string? TitlePath { get; init; }
    public bool StageOnResolve { get; init; }
    public string? GitExecutablePath { get; init; }
    public bool ReadOnly { get; init; }
    public bool InstallShell { get; init; }
    public bool UninstallShell { get; init; }
    public bool ShowHelp { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// An error record leaves every other member at its default, so IsValid must be tested before
    /// reading paths or mode.
    /// </summary>
    public bool IsValid => Error is null;

    public static DiffToolArguments Parse(IReadOnlyList<string> args)
    {
        // No arguments at all means show help, not an error.
        if (args.Count == 0)
        {
            return new DiffToolArguments { ShowHelp = true };
        }

        // Help is found anywhere in the list, even where it would be another option's value, as in
        // --left-label -h. It overrides every other word, including ones that would be errors.
        if (args.Any(static a => a is "--help" or "-h"))
        {
            return new DiffToolArguments { ShowHelp = true };
        }

        // Mode starts as Diff and is moved only by --merge, --repo and --apply-patch; Diff later
        // splits into View or two-file diff by the positional count.
        DiffToolMode mode = DiffToolMode.Diff;
        var positional = new List<string>();
        string? leftLabel = null;
        string? rightLabel = null;
        string? repoPath = null;
        string? applyPatchPath = null;
        string? titlePath = null;
        bool stageOnResolve = false;
        string? gitExecutablePath = null;
        bool readOnly = false;
        bool installShell = false;
        bool uninstallShell = false;

        for (var i = 0; i < args.Count; i++)
        {
            string current = args[i];
            switch (current)
            {
                case "--merge":
                    // --merge after --repo or --apply-patch fails here, and the reverse order
                    // fails in those cases below, so the conflict is caught whichever comes first.
                    if (mode is DiffToolMode.Repo or DiffToolMode.ApplyPatch)
                    {
                        return ErrorResult("--merge cannot be combined with --repo or --apply-patch.");
                    }

                    mode = DiffToolMode.Merge;
                    break;
                case "--apply-patch":
                    if (mode == DiffToolMode.Merge)
                    {
                        return ErrorResult("--apply-patch and --merge are mutually exclusive.");
                    }

                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --apply-patch.");
                    }

                    // The value is taken verbatim even if it begins with --, and the pre-increment
                    // makes the loop skip it.
                    applyPatchPath = args[++i];
                    mode = DiffToolMode.ApplyPatch;
                    break;
                case "--repo":
                    if (mode == DiffToolMode.Merge)
                    {
                        return ErrorResult("--repo and --merge are mutually exclusive.");
                    }

                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --repo.");
                    }

                    repoPath = args[++i];
                    // --repo never replaces apply-patch: both --apply-patch p.diff --repo r and
                    // --repo r --apply-patch p.diff end in ApplyPatch with RepoPath r.
                    if (mode != DiffToolMode.ApplyPatch)
                    {
                        mode = DiffToolMode.Repo;
                    }
                    break;
                // These flags are accepted in any mode during the walk; their validity is checked
                // after the loop.
                case "--install-shell":
                    installShell = true;
                    break;
                case "--uninstall-shell":
                    uninstallShell = true;
                    break;
                case "--stage-on-resolve":
                    stageOnResolve = true;
                    break;
                case "--readonly":
                    readOnly = true;
                    break;
                case "--left-label":
                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --left-label.");
                    }

                    leftLabel = args[++i];
                    break;
                case "--right-label":
                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --right-label.");
                    }

                    rightLabel = args[++i];
                    break;
                case "--title-path":
                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --title-path.");
                    }

                    titlePath = args[++i];
                    break;
                case "--git":
                    if (i + 1 >= args.Count)
                    {
                        return ErrorResult("Missing value for --git.");
                    }

                    gitExecutablePath = args[++i];
                    break;
                default:
                    // Only double-dash words are options; a single-dash word such as -x becomes a
                    // positional path.
                    if (current.StartsWith("--", StringComparison.Ordinal))
                    {
                        return ErrorResult($"Unknown option '{current}'.");
                    }

                    positional.Add(current);
                    break;
            }
        }

        // The post-loop checks run in this order, so --stage-on-resolve --readonly reports the
        // stage-on-resolve error.
        if (stageOnResolve && mode != DiffToolMode.Merge)
        {
            return ErrorResult("--stage-on-resolve is only valid with --merge.");
        }

        // Both two-file diff and single-file view still have mode Diff here, so both pass; view is
        // rejected separately below.
        if (readOnly && mode != DiffToolMode.Diff)
        {
            return ErrorResult("--readonly is only valid in file diff mode.");
        }

        if (installShell && uninstallShell)
        {
            return ErrorResult("--install-shell and --uninstall-shell are mutually exclusive.");
        }

        if (installShell || uninstallShell)
        {
            // Labels and --git are not listed, so they are accepted and dropped.
            // --stage-on-resolve cannot reach this point because mode is Diff.
            if (positional.Count > 0 || mode != DiffToolMode.Diff || repoPath is not null || applyPatchPath is not null || titlePath is not null || readOnly)
            {
                return ErrorResult("Shell integration switches take no other arguments.");
            }

            return new DiffToolArguments
            {
                Mode = DiffToolMode.Diff,
                InstallShell = installShell,
                UninstallShell = uninstallShell
            };
        }

        if (mode == DiffToolMode.Merge)
        {
            // Example: --merge b o t r gives BasePath b, OursPath o, TheirsPath t and ResultPath
            // r; three or five paths fail.
            if (positional.Count != 4)
            {
                return ErrorResult("Merge mode needs exactly four paths: base ours theirs result.");
            }

            return new DiffToolArguments
            {
                Mode = DiffToolMode.Merge,
                BasePath = positional[0],
                OursPath = positional[1],
                TheirsPath = positional[2],
                ResultPath = positional[3],
                LeftLabel = leftLabel,
                RightLabel = rightLabel,
                TitlePath = titlePath,
                StageOnResolve = stageOnResolve,
                GitExecutablePath = gitExecutablePath
            };
        }

        if (mode == DiffToolMode.ApplyPatch)
        {
            if (positional.Count != 0)
            {
                return ErrorResult("Apply-patch mode takes no positional arguments.");
            }

            if (applyPatchPath is null)
            {
                return ErrorResult("Missing value for --apply-patch.");
            }

            // --repo may come before or after --apply-patch, but it must be present.
            if (repoPath is null)
            {
                return ErrorResult("Apply-patch mode requires --repo <path>.");
            }

            return new DiffToolArguments
            {
                Mode = DiffToolMode.ApplyPatch,
                RepoPath = repoPath,
                ApplyPatchPath = applyPatchPath,
                LeftLabel = leftLabel,
                RightLabel = rightLabel,
                TitlePath = titlePath,
                GitExecutablePath = gitExecutablePath
            };
        }

        if (mode == DiffToolMode.Repo)
        {
            // The repo path comes from the --repo value, so any extra word is rejected.
            if (positional.Count != 0)
            {
                return ErrorResult("Repo mode takes exactly one path after --repo.");
            }

            return new DiffToolArguments
            {
                Mode = DiffToolMode.Repo,
                RepoPath = repoPath,
                LeftLabel = leftLabel,
                RightLabel = rightLabel,
                TitlePath = titlePath,
                GitExecutablePath = gitExecutablePath
            };
        }

        // One path opens a single-file view with that path as RightPath and LeftPath null; the
        // left label is not carried over.
        if (positional.Count == 1)
        {
            // Readonly passed the earlier check because mode was still Diff, so view mode rejects
            // it here with the same message.
            if (readOnly)
            {
                return ErrorResult("--readonly is only valid in file diff mode.");
            }

            return new DiffToolArguments
            {
                Mode = DiffToolMode.View,
                RightPath = positional[0],
                RightLabel = rightLabel,
                TitlePath = titlePath,
                GitExecutablePath = gitExecutablePath
            };
        }

        // Zero paths, or three or more, end here.
        if (positional.Count != 2)
        {
            return ErrorResult("Diff mode needs exactly two paths: left right.");
        }

        return new DiffToolArguments
        {
            Mode = DiffToolMode.Diff,
            LeftPath = positional[0],
            RightPath = positional[1],
            LeftLabel = leftLabel,
            RightLabel = rightLabel,
            TitlePath = titlePath,
            GitExecutablePath = gitExecutablePath,
            ReadOnly = readOnly
        };
    }

    /// <summary>
    /// Builds the failure record, in which only Error is set.
    /// </summary>
    private static DiffToolArguments ErrorResult(string message)
    {
        return new DiffToolArguments { Error = message };
    }
}
