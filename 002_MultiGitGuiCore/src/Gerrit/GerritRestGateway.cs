/*
 * Every public call builds its URI with GerritUriBuilder and runs through the string SendAsync,
 * which attaches the Accept header, adds Basic auth only for URIs under the authenticated base,
 * removes the JSON prefix and turns any HTTP, TLS, timeout or status failure into a
 * GerritException. The typed SendAsync then deserializes the body with a JsonTypeInfo from
 * GerritJsonContext and treats a null result as a failure. The username and token live in two
 * mutable fields. SetCredentials, ClearCredentials and Dispose change them, and each later request
 * reads them when it is built. Calls that return nothing use the string overload and discard the
 * body.
 */
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// <see cref="IGerritGateway"/> over Gerrit's REST API: JSON through <see cref="GerritJsonContext"/> with the
/// <c>)]}'</c> prefix stripped, HTTP Basic auth with the HTTP password on the <c>/a/</c> paths, and every failure
/// thrown as a <see cref="GerritException"/> classified by <see cref="GerritFailure"/>.
/// </summary>
public sealed class GerritRestGateway : IGerritGateway
{
    /// <summary>Shared by every gateway (the factory builds one per call), so connections are reused.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>List rows: owner names, votes with permitted labels and reviewers, and the current patch set.</summary>
    private static readonly string[] QueryOptions = ["DETAILED_LABELS", "DETAILED_ACCOUNTS", "CURRENT_REVISION"];

    /// <summary>The detail pane adds the commit message and the change messages.</summary>
    private static readonly string[] DetailOptions = [.. QueryOptions, "CURRENT_COMMIT", "MESSAGES"];

    /// <summary>
    /// The branch loop stops at the first page shorter than this. A project with exactly 500
    /// branches therefore costs a second request that returns an empty page.
    /// </summary>
    private const int BranchPageSize = 500;

    /// <summary>
    /// Used only to build the version URI, which is outside the authenticated prefix and so is sent
    /// without credentials.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Every other URI is built on this, and SendAsync uses its AbsoluteUri as the prefix test for
    /// attaching the Authorization header.
    /// </summary>
    private readonly Uri _authenticatedBase;
    private string? _username;
    private string? _token;

    /// <summary>
    /// BaseUrl keeps the trimmed text as given, while both URIs come from GerritUriBuilder.
    /// Whatever it does with bad input happens here, before any request.
    /// </summary>
    public GerritRestGateway(string baseUrl)
    {
        _baseUri = GerritUriBuilder.BuildBaseUri(baseUrl);
        _authenticatedBase = GerritUriBuilder.GetAuthenticatedBase(_baseUri);
        BaseUrl = baseUrl.Trim();
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Only the token is checked, so a token with a null username still sends a header, encoding
    /// the pair as ":token".
    /// </summary>
    public bool HasCredentials => !string.IsNullOrEmpty(_token);

    /// <summary>
    /// Neither value is checked. They replace any earlier pair and apply from the next request on.
    /// </summary>
    public void SetCredentials(string username, string token)
    {
        _username = username;
        _token = token;
    }

    public void ClearCredentials()
    {
        _username = null;
        _token = null;
    }

    /// <summary>Reads the server version; the attention set exists from Gerrit 3.3 on (an unreadable version counts as new).</summary>
    public async Task<GerritCapabilities> ProbeCapabilitiesAsync(CancellationToken cancellationToken)
    {
        var version = await GetVersionAsync(cancellationToken).ConfigureAwait(false);
        // Splitting on '.' and '-' handles suffixes. "3.2.5" gives major 3, minor 2, so it is old
        // and the attention set is off. "3.10.0-rc1" gives minor 10, which is new. "2.16" is old.
        // "3" or "master" has fewer than two numeric parts, so old stays false.
        var parts = version.Split('.', '-');
        var old = parts.Length >= 2 && int.TryParse(parts[0], out var major) && int.TryParse(parts[1], out var minor)
            && (major < 3 || (major == 3 && minor < 3));
        return new GerritCapabilities { Version = version, IsAttentionSupported = !old };
    }

    public async Task<(IReadOnlyList<GerritChangeInfo> Changes, bool HasMoreChanges)> QueryChangesAsync(string query, int start, CancellationToken cancellationToken)
    {
        var uri = GerritUriBuilder.BuildChangesQueryUri(_authenticatedBase, query, start, QueryOptions);
        // An empty list gives HasMoreChanges false, and a page of 25 whose last entry has
        // MoreChanges true gives true. The caller advances start itself.
        var changes = await SendAsync(HttpMethod.Get, uri, null, GerritJsonContext.Default.ListGerritChangeInfo, cancellationToken).ConfigureAwait(false);
        // Gerrit marks only the last change of a page when more follow.
        return (changes, changes.Count > 0 && changes[^1].MoreChanges == true);
    }

    /// <summary>
    /// Same options as the list query, so a refreshed row carries the same fields as one from
    /// QueryChangesAsync.
    /// </summary>
    public Task<GerritChangeInfo> GetChangeAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, GerritUriBuilder.BuildChangeDetailUri(_authenticatedBase, changeNumber, QueryOptions),
            null, GerritJsonContext.Default.GerritChangeInfo, cancellationToken);

    public Task<GerritChangeInfo> GetChangeWithDetailAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, GerritUriBuilder.BuildChangeDetailUri(_authenticatedBase, changeNumber, DetailOptions),
            null, GerritJsonContext.Default.GerritChangeInfo, cancellationToken);

    /// <summary>
    /// The await is needed because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<GerritAccountInfo>> SearchAccountsAsync(string query, CancellationToken cancellationToken) =>
        await SendAsync(HttpMethod.Get, GerritUriBuilder.BuildAccountsSearchUri(_authenticatedBase, query),
            null, GerritJsonContext.Default.ListGerritAccountInfo, cancellationToken).ConfigureAwait(false);

    public Task<GerritReviewResult> PostReviewAsync(int changeNumber, string revisionSha, GerritReviewInput input, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeRevisionReviewUri(_authenticatedBase, changeNumber, revisionSha),
            JsonSerializer.Serialize(input, GerritJsonContext.Default.GerritReviewInput), GerritJsonContext.Default.GerritReviewResult, cancellationToken);

    /// <summary>
    /// The JSON object is written by hand around the serialized topic string, so quotes and
    /// backslashes in the topic are escaped by the serializer. The response body is ignored.
    /// </summary>
    public Task PutTopicAsync(int changeNumber, string topic, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Put, GerritUriBuilder.BuildChangeTopicUri(_authenticatedBase, changeNumber),
            "{\"topic\":" + JsonSerializer.Serialize(topic, GerritJsonContext.Default.String) + "}", cancellationToken);

    public Task DeleteTopicAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, GerritUriBuilder.BuildChangeTopicUri(_authenticatedBase, changeNumber), null, cancellationToken);

    /// <summary>Gerrit answers 204 without a body when the change has no topic; that reads as an empty topic.</summary>
    public async Task<string> GetTopicAsync(int changeNumber, CancellationToken cancellationToken)
    {
        var text = await SendAsync(HttpMethod.Get, GerritUriBuilder.BuildChangeTopicUri(_authenticatedBase, changeNumber), null, cancellationToken).ConfigureAwait(false);
        // An empty 204 body skips deserialization, which would otherwise throw on empty input. A
        // JSON null also reads as an empty topic.
        return text.Length == 0 ? string.Empty : Deserialize(text, GerritJsonContext.Default.String) ?? string.Empty;
    }

    /// <summary>
    /// A reviewer the server refuses can come back as Error in the result rather than as an
    /// exception, so callers must check it. Only a failure status throws.
    /// </summary>
    public Task<GerritReviewerResult> AddReviewerAsync(int changeNumber, string reviewer, string state, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeReviewersUri(_authenticatedBase, changeNumber),
            JsonSerializer.Serialize(new GerritAddReviewerInput { Reviewer = reviewer, State = state }, GerritJsonContext.Default.GerritAddReviewerInput),
            GerritJsonContext.Default.GerritReviewerResult, cancellationToken);

    /// <summary>Read without credentials, so it also works before any are set.</summary>
    public Task<string> GetVersionAsync(CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, GerritUriBuilder.BuildVersionUri(_baseUri), null, GerritJsonContext.Default.String, cancellationToken);

    /// <summary>Reads every page of the project's branches.</summary>
    public async Task<IReadOnlyList<GerritBranchInfo>> ListProjectBranchesAsync(string project, CancellationToken cancellationToken)
    {
        // Each request asks for the page starting at the number of branches already collected. For
        // 1200 branches the pages hold 500, 500 and 200, and the third, being short, ends the loop
        // after three requests.
        var all = new List<GerritBranchInfo>();
        while (true)
        {
            var uri = GerritUriBuilder.BuildProjectBranchesUri(_authenticatedBase, project, all.Count, BranchPageSize);
            var page = await SendAsync(HttpMethod.Get, uri, null, GerritJsonContext.Default.ListGerritBranchInfo, cancellationToken).ConfigureAwait(false);
            all.AddRange(page);
            if (page.Count < BranchPageSize)
            {
                return all;
            }
        }
    }

    /// <summary>
    /// The returned change is the new one created on the destination branch, not the source change.
    /// </summary>
    public Task<GerritChangeInfo> CherryPickRevisionAsync(int changeNumber, string revisionSha, GerritCherryPickInput input, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeRevisionCherryPickUri(_authenticatedBase, changeNumber, revisionSha),
            JsonSerializer.Serialize(input, GerritJsonContext.Default.GerritCherryPickInput), GerritJsonContext.Default.GerritChangeInfo, cancellationToken);

    /// <summary>A change already on its branch tip is no failure: the batch rebases before every submit.</summary>
    public async Task RebaseRevisionAsync(int changeNumber, string revisionSha, CancellationToken cancellationToken)
    {
        try
        {
            // Only a Conflict whose failure message mentions "up to date" is swallowed. Any other
            // conflict, such as a real merge conflict, still propagates to the caller.
            await SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeRevisionRebaseUri(_authenticatedBase, changeNumber, revisionSha), "{}", cancellationToken).ConfigureAwait(false);
        }
        catch (GerritException ex) when (ex.Failure.Kind == GerritFailureKind.Conflict
            && ex.Failure.Message?.Contains("up to date", StringComparison.OrdinalIgnoreCase) == true)
        {
        }
    }

    /// <summary>
    /// The body is a default GerritSubmitInput serialized through the context, and any response
    /// body is discarded.
    /// </summary>
    public Task SubmitChangeAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeSubmitUri(_authenticatedBase, changeNumber),
            JsonSerializer.Serialize(new GerritSubmitInput(), GerritJsonContext.Default.GerritSubmitInput), cancellationToken);

    /// <summary>
    /// These state changes post an empty JSON object and use the untyped SendAsync, so only the
    /// status code decides success.
    /// </summary>
    public Task SetWorkInProgressAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeWipUri(_authenticatedBase, changeNumber), "{}", cancellationToken);

    public Task SetReadyForReviewAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeReadyUri(_authenticatedBase, changeNumber), "{}", cancellationToken);

    public Task SetPrivateAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangePrivateUri(_authenticatedBase, changeNumber), "{}", cancellationToken);

    /// <summary>DELETE on the private path, as Gerrit takes it.</summary>
    public Task UnsetPrivateAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, GerritUriBuilder.BuildChangePrivateUri(_authenticatedBase, changeNumber), null, cancellationToken);

    public Task AbandonChangeAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeAbandonUri(_authenticatedBase, changeNumber), "{}", cancellationToken);

    public Task RestoreChangeAsync(int changeNumber, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, GerritUriBuilder.BuildChangeRestoreUri(_authenticatedBase, changeNumber), "{}", cancellationToken);

    /// <summary>
    /// Only the credentials are dropped. The static HttpClient stays alive for every other gateway.
    /// </summary>
    public void Dispose() => ClearCredentials();

    private async Task<T> SendAsync<T>(HttpMethod method, Uri uri, string? json, JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        var text = await SendAsync(method, uri, json, cancellationToken).ConfigureAwait(false);
        // A literal "null" body deserializes to null and lands here. An empty body already fails
        // in Deserialize, because System.Text.Json throws on empty input.
        return Deserialize(text, type) ?? throw new GerritException(new GerritFailure { Kind = GerritFailureKind.Other, Message = "Gerrit sent an empty response." });
    }

    /// <summary>Sends one request and returns the body with the <c>)]}'</c> line removed; a failure status throws.</summary>
    private async Task<string> SendAsync(HttpMethod method, Uri uri, string? json, CancellationToken cancellationToken)
    {
        // Disposing the request also disposes the StringContent attached below.
        using var request = new HttpRequestMessage(method, uri);
        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Basic auth goes only to URIs under the authenticated base, so requests built on the
        // plain base never carry the token.
        if (HasCredentials && uri.AbsoluteUri.StartsWith(_authenticatedBase.AbsoluteUri, StringComparison.Ordinal))
        {
            // The header value is the Base64 of the UTF-8 bytes of "username:token".
            var pair = Encoding.UTF8.GetBytes($"{_username}:{_token}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(pair));
        }

        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so the error text can go into the
            // exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                var text = body.Trim();
                // The detail is dropped when the body is empty or merely repeats the reason
                // phrase. A 404 with body "Not Found" reads "Gerrit answered 404 Not Found", while
                // a 409 with body "change is closed" reads "Gerrit answered 409 Conflict: change
                // is closed".
                var detail = text.Length == 0 || text.Equals(response.ReasonPhrase, StringComparison.OrdinalIgnoreCase) ? string.Empty : ": " + text;
                throw new GerritException(GerritFailure.FromStatus(status, text), $"Gerrit answered {status} {response.ReasonPhrase}{detail}");
            }

            // For ")]}'\n[...]" the first four characters are cut and the line break trimmed,
            // leaving "[...]". A body without the prefix is returned unchanged.
            return body.StartsWith(")]}'", StringComparison.Ordinal) ? body[4..].TrimStart('\r', '\n') : body;
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            // This filter must come before the general HttpRequestException catch, or TLS errors
            // would be reported as unreachable.
            throw new GerritTlsException("TLS connection to Gerrit failed: " + ex.InnerException.Message, ex);
        }
        catch (HttpRequestException ex)
        {
            // Nothing reached the server when the connection could not be made; any later break leaves the outcome unknown.
            var kind = ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError
                ? GerritFailureKind.Other
                : GerritFailureKind.Uncertain;
            throw new GerritException(new GerritFailure { Kind = kind, Message = ex.Message }, "Gerrit unreachable: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the 60-second HttpClient timeout. The
            // request may have reached Gerrit, hence Uncertain. A caller's cancellation is
            // rethrown unchanged.
            throw new GerritException(new GerritFailure { Kind = GerritFailureKind.Uncertain, Message = "Timed out." },
                "Gerrit did not answer in time.", ex);
        }
    }

    private static T? Deserialize<T>(string text, JsonTypeInfo<T> type)
    {
        try
        {
            return JsonSerializer.Deserialize(text, type);
        }
        catch (JsonException ex)
        {
            // Every JSON parse error surfaces as a GerritException of kind Other, so callers
            // handle a single exception type.
            throw new GerritException(new GerritFailure { Kind = GerritFailureKind.Other, Message = ex.Message }, "Gerrit sent unreadable JSON: " + ex.Message, ex);
        }
    }
}
