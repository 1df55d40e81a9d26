/*
 * Builds the Gerrit REST and web addresses the gateway uses. BuildBaseUri checks the configured
 * base URL and gives it a trailing slash, and GetAuthenticatedBase resolves "a/" under that base.
 * Most change and account builders then resolve a relative path such as "changes/42/submit"
 * against the authenticated base, while BuildVersionUri resolves against the plain base. Relative
 * resolution replaces the last base segment unless the base ends in a slash, so every such builder
 * depends on the slash BuildBaseUri adds. Strings placed in a path or query are escaped with
 * Uri.EscapeDataString, while change numbers and limits are written as plain integers.
 */
using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// 构造 Gerrit 请求 URL；查询参数按字面拼接以保持 Gerrit 的 query/option 语法可读性（仍做必要的 URL 编码）。
/// </summary>
public static class GerritUriBuilder
{
    /// <summary>
    /// Rejects blank text, non-absolute URLs, schemes other than http and https, and URLs carrying
    /// user info or a fragment, each with an ArgumentException. The text is trimmed before parsing.
    /// </summary>
    public static Uri BuildBaseUri(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));
        }

        var text = baseUrl.Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException($"Invalid URL: {text}", nameof(baseUrl));
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Only http/https are allowed.", nameof(baseUrl));
        }

        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException("URL must not contain userinfo or fragment.", nameof(baseUrl));
        }

        // 末尾补 / 以便 new Uri(base,"x/") 叠加路径
        var normalized = text;
        // Without the slash, resolving "a/" against base path "/gerrit" would replace the last
        // segment and give "/a/". With the slash the result is "/gerrit/a/". The check runs on the
        // trimmed text, so an existing slash is kept as is.
        if (!normalized.EndsWith('/'))
        {
            normalized += "/";
        }

        return new Uri(normalized, UriKind.Absolute);
    }

    /// <summary>返回带 /a/ 前缀的认证基址（用于 changes、accounts）。</summary>
    public static Uri GetAuthenticatedBase(Uri baseUri) => new(baseUri, "a/");

    /// <summary>
    /// Page size is fixed at 100 and start is the offset of the first result. For query
    /// "owner:self", start 200 and one option "LABELS", the relative part is
    /// "changes/?q=owner%3Aself&amp;n=100&amp;S=200&amp;o=LABELS". A start of zero or below leaves
    /// S out, and each option adds its own o parameter in list order.
    /// </summary>
    public static Uri BuildChangesQueryUri(Uri authenticatedBase, string query, int start, IReadOnlyList<string> options)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("changes/?q=");
        sb.Append(Uri.EscapeDataString(query));
        sb.Append("&n=100");
        if (start > 0)
        {
            sb.Append("&S=").Append(start);
        }

        foreach (var option in options)
        {
            sb.Append("&o=").Append(Uri.EscapeDataString(option));
        }

        return new Uri(authenticatedBase, sb.ToString());
    }

    /// <summary>
    /// With no options the path is just "changes/42" with no question mark. Otherwise options are
    /// joined as "o=A&amp;o=B", with the ampersand written only before the second and later
    /// entries.
    /// </summary>
    public static Uri BuildChangeDetailUri(Uri authenticatedBase, int changeNumber, IReadOnlyList<string> options)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("changes/").Append(changeNumber);
        if (options.Count > 0)
        {
            sb.Append("?");
            for (var i = 0; i < options.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('&');
                }

                sb.Append("o=").Append(Uri.EscapeDataString(options[i]));
            }
        }

        return new Uri(authenticatedBase, sb.ToString());
    }

    /// <summary>
    /// 构造 POST /changes/{id}/revisions/{sha}/review。
    /// 与只读端点一致，统一走 /a/ 认证路径；变异操作以凭据鉴权。
    /// </summary>
    public static Uri BuildChangeRevisionReviewUri(Uri authenticatedBase, int changeNumber, string revision)
    {
        // Escaping keeps a revision string that contains / or ? inside a single path segment,
        // instead of adding segments or starting a query.
        var sha = Uri.EscapeDataString(revision);
        return new Uri(authenticatedBase, $"changes/{changeNumber}/revisions/{sha}/review");
    }

    /// <summary>构造 POST /changes/{id}/revisions/{sha}/cherrypick；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeRevisionCherryPickUri(Uri authenticatedBase, int changeNumber, string revision)
    {
        var sha = Uri.EscapeDataString(revision);
        return new Uri(authenticatedBase, $"changes/{changeNumber}/revisions/{sha}/cherrypick");
    }

    /// <summary>构造 POST /changes/{id}/revisions/{sha}/rebase；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeRevisionRebaseUri(Uri authenticatedBase, int changeNumber, string revision)
    {
        var sha = Uri.EscapeDataString(revision);
        return new Uri(authenticatedBase, $"changes/{changeNumber}/revisions/{sha}/rebase");
    }

    /// <summary>构造 POST /changes/{id}/submit；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeSubmitUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/submit");
    }

    /// <summary>构造 POST /changes/{id}/wip；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeWipUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/wip");
    }

    /// <summary>构造 POST /changes/{id}/ready（取消 WIP）；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeReadyUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/ready");
    }

    /// <summary>构造 POST /changes/{id}/private；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangePrivateUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/private");
    }

    /// <summary>构造 POST /changes/{id}/abandon；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeAbandonUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/abandon");
    }

    /// <summary>构造 POST /changes/{id}/restore；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeRestoreUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/restore");
    }

    /// <summary>Web UI change 页 URL：{baseUrl}/c/{changeNumber}；baseUrl 末尾多余 / 被去掉。</summary>
    public static string BuildChangeWebUrl(string baseUrl, int changeNumber)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));
        }

        // Works on the raw string rather than a parsed Uri and strips every trailing slash, so
        // base text ending "gerrit//" with change 42 ends "gerrit/c/42". The blank check is the
        // only validation done.
        return $"{baseUrl.Trim().TrimEnd('/')}/c/{changeNumber}";
    }

    /// <summary>多个 change 的 Web UI URL，换行连接。</summary>
    public static string JoinChangeWebUrls(string baseUrl, IEnumerable<int> changeNumbers)
    {
        // An empty sequence returns an empty string without checking baseUrl. Otherwise a blank
        // baseUrl throws on the first number through BuildChangeWebUrl. The newline goes before
        // every URL except the first, so no trailing newline is added.
        var sb = new System.Text.StringBuilder();
        var first = true;
        foreach (var number in changeNumbers)
        {
            if (!first)
            {
                sb.Append(Environment.NewLine);
            }

            first = false;
            sb.Append(BuildChangeWebUrl(baseUrl, number));
        }

        return sb.ToString();
    }

    /// <summary>
    /// 构造 GET /projects/{project}/branches/ URI（按 limit 截断、按 start 分页）。
    /// </summary>
    public static Uri BuildProjectBranchesUri(Uri authenticatedBase, string project, int start, int limit)
    {
        // The name is trimmed and then escaped, so a project such as "team/app" becomes
        // "team%2Fapp" rather than two path segments.
        var encoded = Uri.EscapeDataString(project.Trim());
        // UriBuilder starts from the authenticated base, and assigning Query replaces any query
        // the base carried. The path is then joined explicitly rather than by relative resolution.
        var builder = new UriBuilder(authenticatedBase);
        builder.Query = start > 0 ? $"n={limit}&S={start}" : $"n={limit}";
        builder.Path = JoinPath(builder.Path, "projects/" + encoded + "/branches/");
        return builder.Uri;
    }

    /// <summary>
    /// Joins two path parts with exactly one slash between them. An empty or root left part yields
    /// "/projects/...", and "/gerrit/a/" with "projects/x/branches/" yields
    /// "/gerrit/a/projects/x/branches/". The trailing slash of the right part is kept.
    /// </summary>
    private static string JoinPath(string left, string right)
    {
        if (string.IsNullOrEmpty(left) || left == "/")
        {
            return "/" + right.TrimStart('/');
        }

        return left.TrimEnd('/') + "/" + right.TrimStart('/');
    }

    /// <summary>构造 POST /changes/{id}/reviewers；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeReviewersUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/reviewers");
    }

    /// <summary>构造 DELETE /changes/{id}/reviewers/{reviewer}；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeReviewerUri(Uri authenticatedBase, int changeNumber, string reviewer)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/reviewers/{Uri.EscapeDataString(reviewer)}");
    }

    /// <summary>构造 PUT/DELETE/GET /changes/{id}/topic；统一走 /a/ 认证路径。</summary>
    public static Uri BuildChangeTopicUri(Uri authenticatedBase, int changeNumber)
    {
        return new Uri(authenticatedBase, $"changes/{changeNumber}/topic");
    }

    /// <summary>构造 GET /accounts/self。</summary>
    public static Uri BuildAccountsSelfUri(Uri authenticatedBase)
    {
        return new Uri(authenticatedBase, "accounts/self");
    }

    /// <summary>
    /// 构造建议账号 URI（GET /accounts/?suggest&amp;q=...&amp;n=...）：reviewer 补全用。
    /// </summary>
    public static Uri BuildAccountsSearchUri(Uri authenticatedBase, string query, int limit = 10)
    {
        // The query text is escaped but limit is written as given. "suggest" is a bare flag with
        // no value, and DETAILS is always requested.
        return new Uri(authenticatedBase, $"accounts/?suggest&q={Uri.EscapeDataString(query)}&n={limit}&o=DETAILS");
    }

    /// <summary>探测探针：未经认证 GET {baseUri}/config/server/version。</summary>
    public static Uri BuildVersionUri(Uri baseUri)
    {
        // Resolves against the plain base rather than the "a/" base, so this path carries no
        // authentication prefix.
        return new Uri(baseUri, "config/server/version");
    }
}
