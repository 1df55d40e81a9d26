/*
 * Builds push plans and installs commit-msg hooks. Plan building reads status and remotes per
 * repository through the scheduler, hands them to PushSpecBuilder and, in review mode, attaches a
 * hook warning. The hook installer acts only on plan items whose warning mentions commit-msg.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    public async Task<ImmutableArray<PushPlanItem>> BuildPushPlanAsync(IReadOnlyList<BatchTarget> targets,
        PushRequest request, CancellationToken cancellationToken)
    {
        var items = await Task.WhenAll(targets.Select(async target =>
        {
            // Throws before scheduling if cancelled. Exceptions are not caught here, so one
            // failing repository fails the whole plan.
            cancellationToken.ThrowIfCancellationRequested();
            var status = await m_scheduler.RunAsync(
                target.RepositoryPath,
                GitWorkKind.LocalRead,
                token => m_queries.GetStatusAsync(target.RepositoryPath, true, token),
                cancellationToken);

            // A faulted status skips the remote read and passes an empty remote list to the
            // builder.
            var remotes = status.IsFaulted
                ? Array.Empty<RemoteInfo>()
                : await m_scheduler.RunAsync(
                    target.RepositoryPath,
                    GitWorkKind.LocalRead,
                    token => m_queries.GetRemotesAsync(target.RepositoryPath, token),
                    cancellationToken);

            var item = PushSpecBuilder.Build(
                target.RepositoryPath,
                target.RepositoryName,
                status,
                remotes,
                request,
                target.RemoteOverride,
                target.TemplateOverride);

            // The hook is inspected only in review mode and only for pushable items; the common
            // git dir is preferred over GitDir.
            if (request.Mode == PushMode.Review && item.CanPush)
            {
                var inspection = await m_scheduler.RunAsync(
                    target.RepositoryPath,
                    GitWorkKind.LocalRead,
                    token => m_hooks.InspectAsync(target.RepositoryPath, status.GitCommonDir ?? status.GitDir, token),
                    cancellationToken);
                if (inspection.Warning is not null)
                    item = item with { Warning = inspection.Warning };
            }

            return item;
        }));

        return items.ToArray().ToImmutableArray();
    }

    public async Task<IReadOnlyList<GerritHookInstallResult>> InstallCommitMsgHooksAsync(
        IReadOnlyList<PushPlanItem> plan,
        string remoteName,
        CancellationToken cancellationToken)
    {
        // Candidates are found by a case-insensitive search for "commit-msg" in the warning text.
        var candidates = plan.Where(item =>
            item.Warning is not null && item.Warning.Contains("commit-msg", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return await Task.WhenAll(candidates.Select(async item =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remotes = await m_scheduler.RunAsync(
                item.RepositoryPath,
                GitWorkKind.LocalRead,
                token => m_queries.GetRemotesAsync(item.RepositoryPath, token),
                cancellationToken);

            // Prefers the named remote, otherwise the first one configured. With no remotes, a
            // failure result is returned without any network call.
            var remote = remotes.FirstOrDefault(r =>
                             string.Equals(r.Name, remoteName, StringComparison.Ordinal)) ??
                         (remotes.Count > 0 ? remotes[0] : null);
            if (remote is null)
                return new GerritHookInstallResult
                {
                    Succeeded = false, Message = item.RepositoryName + ": no remote is configured to download the hook from."
                };

            var url = remote.FetchUrl;
            // Git directories come from cached state rather than a fresh status read; without a
            // cached snapshot, null is passed.
            var status = m_state.TryGet(item.RepositoryPath);
            var result = await m_scheduler.RunAsync(
                item.RepositoryPath,
                GitWorkKind.Network,
                token => m_hooks.InstallAsync(item.RepositoryPath, status?.GitCommonDir ?? status?.GitDir, url, token),
                cancellationToken);
            // Prefixes the repository name to the installer's message.
            return result with { Message = item.RepositoryName + ": " + result.Message };
        }));
    }
}
