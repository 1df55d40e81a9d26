/*
 * Declares the operations the app performs against a Gerrit server: credential setup, capability
 * and version probing, paged change queries, change detail, account suggestions, and write actions
 * on changes. The interface extends IDisposable, so whoever creates an implementation owns its
 * disposal. QueryChangesAsync takes a start offset and returns, with each page, a flag telling
 * whether more results follow. Members from ListProjectBranchesAsync down have default bodies that
 * throw NotSupportedException. An implementation therefore compiles without them and fails only
 * when one is called. Being default interface members, they are reached through an IGerritGateway
 * reference rather than through the implementing class type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// Gerrit 网关抽象：能力探测、change 查询与详情、账号搜索，以及 review 等写操作。
/// </summary>
public interface IGerritGateway : IDisposable
{
    /// <summary>配置的基址（用于拼装 web URL 等）。</summary>
    string BaseUrl { get; }

    /// <summary>是否已配置凭据。</summary>
    bool HasCredentials { get; }

    /// <summary>
    /// Receives the username and token in plain text. HasCredentials reports whether such a pair is
    /// configured.
    /// </summary>
    void SetCredentials(string username, string token);

    /// <summary>
    /// Reverses SetCredentials for this gateway instance.
    /// </summary>
    void ClearCredentials();

    /// <summary>探测 Gerrit 能力。</summary>
    Task<GerritCapabilities> ProbeCapabilitiesAsync(CancellationToken cancellationToken);

    /// <summary>查询 changes；返回结果与是否还有更多分页。</summary>
    Task<(IReadOnlyList<GerritChangeInfo> Changes, bool HasMoreChanges)> QueryChangesAsync(string query, int start, CancellationToken cancellationToken);

    /// <summary>获取单个 change 详情。</summary>
    Task<GerritChangeInfo> GetChangeAsync(int changeNumber, CancellationToken cancellationToken);

    /// <summary>
    /// Shares GetChangeAsync's parameters and return type, so which fields of GerritChangeInfo each
    /// one fills is left to the implementation.
    /// </summary>
    Task<GerritChangeInfo> GetChangeWithDetailAsync(int changeNumber, CancellationToken cancellationToken);

    /// <summary>搜索账号（reviewer 建议）。</summary>
    Task<IReadOnlyList<GerritAccountInfo>> SearchAccountsAsync(string query, CancellationToken cancellationToken);

    /// <summary>POST review。</summary>
    Task<GerritReviewResult> PostReviewAsync(int changeNumber, string revisionSha, GerritReviewInput input, CancellationToken cancellationToken);

    /// <summary>PUT topic（设置）。</summary>
    Task PutTopicAsync(int changeNumber, string topic, CancellationToken cancellationToken);

    /// <summary>DELETE topic。</summary>
    Task DeleteTopicAsync(int changeNumber, CancellationToken cancellationToken);

    /// <summary>GET topic。</summary>
    Task<string> GetTopicAsync(int changeNumber, CancellationToken cancellationToken);

    /// <summary>添加 reviewer（POST /reviewers）。</summary>
    Task<GerritReviewerResult> AddReviewerAsync(int changeNumber, string reviewer, string state, CancellationToken cancellationToken);

    /// <summary>探测 Gerrit Server 版本号（GET /config/server/version）。</summary>
    Task<string> GetVersionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// GET /projects/{project}/branches/；默认实现为未支持，实网实现覆盖。
    /// </summary>
    public Task<IReadOnlyList<GerritBranchInfo>> ListProjectBranchesAsync(string project, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/revisions/{sha}/cherrypick 的 typed 包装。</summary>
    public Task<GerritChangeInfo> CherryPickRevisionAsync(int changeNumber, string revisionSha, GerritCherryPickInput input, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/revisions/{sha}/rebase。</summary>
    public Task RebaseRevisionAsync(int changeNumber, string revisionSha, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/submit。</summary>
    public Task SubmitChangeAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/wip。</summary>
    public Task SetWorkInProgressAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/ready。</summary>
    public Task SetReadyForReviewAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/private。</summary>
    public Task SetPrivateAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>取消 private。</summary>
    public Task UnsetPrivateAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/abandon。</summary>
    public Task AbandonChangeAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>POST /changes/{id}/restore。</summary>
    public Task RestoreChangeAsync(int changeNumber, CancellationToken cancellationToken) => throw new NotSupportedException();
}
