/*
 * Sends a feedback request as JSON over the injected HttpClient, after checking its field lengths
 * locally. SubmitAsync validates first, then builds a token that cancels on the caller's token or
 * after a fixed timeout, and posts the serialized body to a relative endpoint. A success status
 * returns quietly. Any other status throws HttpRequestException carrying the status code, plus a
 * short response body when that body is text or JSON and small enough.
 */
using System.Net.Http.Json;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Feedback;

public sealed class FeedbackClient : IFeedbackClient
{
    /// <summary>
    /// Relative URI, resolved against the HttpClient's BaseAddress, so the client passed in needs
    /// one set.
    /// </summary>
    private const string Endpoint = "api/feedback";
    /// <summary>
    /// Byte cap on a response body quoted in the exception message; a longer body is dropped rather
    /// than cut.
    /// </summary>
    private const int MaxErrorDetailLength = 300;
    /// <summary>
    /// Applies per call on top of the caller's token and any HttpClient.Timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient http;

    public FeedbackClient(HttpClient httpClient)
    {
        // Stored, not owned: this class never disposes the client.
        http = httpClient;
    }

    public async Task SubmitAsync(FeedbackRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs before any network work, so bad input throws ArgumentException and nothing is sent.
        Validate(request);
        // The same token bounds both the POST and the read of the error body.
        using var timeout = CreateTimeout(cancellationToken);

        var json = System.Text.Json.JsonSerializer.Serialize(request, AppJsonContext.Default.FeedbackRequest);
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(Endpoint, content, timeout.Token);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Trim removes the trailing space when ReasonPhrase is null or empty, leaving e.g. "503".
        var status = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
        var detail = await ReadShortErrorDetailAsync(response, timeout.Token);
        throw new HttpRequestException(
            detail is null
                ? $"Feedback submission failed ({status})."
                : $"Feedback submission failed ({status}): {detail}",
            inner: null,
            statusCode: response.StatusCode);
    }

    private static void Validate(FeedbackRequest request)
    {
        ValidateOptional(request.Nickname, FeedbackRequest.NicknameMaxLength, nameof(request.Nickname));
        ValidateOptional(request.Contact, FeedbackRequest.ContactMaxLength, nameof(request.Contact));
        ValidateOptional(request.Os, FeedbackRequest.OsMaxLength, nameof(request.Os));
        // Content is the only required field; only the optional fields may be null.
        if (string.IsNullOrWhiteSpace(request.Content))
        {
            throw new ArgumentException("Feedback content is required.", nameof(request.Content));
        }

        if (request.Content.Length > FeedbackRequest.ContentMaxLength)
        {
            throw new ArgumentException($"Feedback content must be {FeedbackRequest.ContentMaxLength} characters or fewer.", nameof(request.Content));
        }
    }

    private static void ValidateOptional(string? value, int maxLength, string parameterName)
    {
        // Null passes, and so do empty and whitespace; only length is checked.
        if (value is not null && value.Length > maxLength)
        {
            throw new ArgumentException($"{parameterName} must be {maxLength} characters or fewer.", parameterName);
        }
    }

    private static async Task<string?> ReadShortErrorDetailAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap skips reading; with no header, the bounded read
        // below decides.
        if (!IsSupportedErrorMediaType(response.Content.Headers.ContentType?.MediaType) ||
            response.Content.Headers.ContentLength is > MaxErrorDetailLength)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // One spare byte detects overflow: reading 301 bytes means the body is too long, so it is
        // discarded whole.
        var buffer = new byte[MaxErrorDetailLength + 1];
        var count = 0;
        // Loops because a single ReadAsync may return fewer bytes than asked.
        while (count < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(count, buffer.Length - count), cancellationToken);
            if (read == 0)
            {
                break;
            }

            count += read;
        }

        if (count > MaxErrorDetailLength)
        {
            return null;
        }

        var detail = System.Text.Encoding.UTF8.GetString(buffer, 0, count).Trim();
        // A whitespace-only body yields null, so the message falls back to the status-only form.
        return detail.Length == 0 ? null : detail;
    }

    private static bool IsSupportedErrorMediaType(string? mediaType)
    {
        // The suffix test also admits structured types such as "application/problem+json".
        return !string.IsNullOrWhiteSpace(mediaType) &&
               (string.Equals(mediaType, "text/plain", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
    }

    private static CancellationTokenSource CreateTimeout(CancellationToken cancellationToken)
    {
        // Linked to the caller's token; the caller must dispose it, which SubmitAsync does with
        // using.
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(RequestTimeout);
        return timeout;
    }
}
