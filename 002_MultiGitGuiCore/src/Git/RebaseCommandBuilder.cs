/*
 * Translates a RebaseRequest into the argument list for one `git rebase` run, plus a config
 * override applied alongside it. Each tri-state GitSwitch option becomes an enable flag, a disable
 * flag, or nothing, so Git's own default applies when nothing is given. The order is positional:
 * options first, then `--onto`, then the upstream or `--root`, then an optional branch. Onto,
 * Upstream and Branch are validated just before they are appended, so an invalid value throws
 * instead of producing a command.
 */
using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

public static class RebaseCommandBuilder
{
    public const string CommitCleanupOverride = "commit.cleanup=whitespace";

    public static IReadOnlyList<string> BuildConfigOverrides(RebaseRequest request)
    {
        // Use whitespace cleanup for every workbench rebase so the result matches
        // normal rebase cleanup of commit messages.
        return [CommitCleanupOverride];
    }

    public static IReadOnlyList<string> BuildArguments(RebaseRequest request)
    {
        var arguments = new List<string> { "rebase" };

        AppendSwitch(arguments, request.Autostash, "--autostash", "--no-autostash");
        AppendSwitch(arguments, request.RebaseMerges, "--rebase-merges", "--no-rebase-merges");

        if (request.Interactive)
        {
            arguments.Add("-i");
        }

        AppendSwitch(arguments, request.Autosquash, "--autosquash", "--no-autosquash");
        if (request.KeepEmpty)
        {
            arguments.Add("--keep-empty");
        }

        if (request.ForceReplay)
        {
            arguments.Add("--force-rebase");
        }

        // Only Keep and Drop emit an `--empty=` flag. Any other policy value adds nothing, which
        // leaves the choice to Git.
        switch (request.EmptyPolicy)
        {
            case RebaseEmptyPolicy.Keep:
                arguments.Add("--empty=keep");
                break;
            case RebaseEmptyPolicy.Drop:
                arguments.Add("--empty=drop");
                break;
        }

        AppendSwitch(arguments, request.ReapplyCherryPicks, "--reapply-cherry-picks", "--no-reapply-cherry-picks");
        AppendSwitch(arguments, request.UpdateRefs, "--update-refs", "--no-update-refs");
        AppendSwitch(arguments, request.GpgSign, "--gpg-sign", "--no-gpg-sign");

        // Onto is emitted only when it is non-null and non-empty. It is validated before it is
        // added, so a rejected revision throws and no list is returned.
        if (request.Onto is { Length: > 0 } onto)
        {
            GitValidation.ValidateRevision(onto).ThrowIfInvalid(nameof(RebaseRequest.Onto));
            arguments.Add("--onto");
            arguments.Add(onto);
        }

        // `--root` takes the place of the upstream argument. When Root is false, Upstream is
        // always validated and appended, so an Upstream that ValidateRevision rejects throws here.
        if (request.Root)
        {
            arguments.Add("--root");
        }
        else
        {
            GitValidation.ValidateRevision(request.Upstream).ThrowIfInvalid(nameof(RebaseRequest.Upstream));
            arguments.Add(request.Upstream);
        }

        // Branch must come after the upstream, because Git reads this trailing position as the
        // branch to check out before rebasing.
        if (request.Branch is { Length: > 0 } branch)
        {
            GitValidation.ValidateBranchName(branch).ThrowIfInvalid(nameof(RebaseRequest.Branch));
            arguments.Add(branch);
        }

        return arguments;
    }

    /// <summary>
    /// Maps one tri-state option to zero or one flags. For example, Autostash = Disable appends
    /// `--no-autostash`, while Default or any unlisted value appends nothing.
    /// </summary>
    private static void AppendSwitch(List<string> arguments, GitSwitch value, string enable, string disable)
    {
        switch (value)
        {
            case GitSwitch.Enable:
                arguments.Add(enable);
                break;
            case GitSwitch.Disable:
                arguments.Add(disable);
                break;
            case GitSwitch.Default:
            default:
                break;
        }
    }
}
