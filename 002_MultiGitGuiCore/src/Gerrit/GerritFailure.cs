using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Gerrit;

/// <summary>A Gerrit / HTTP fault, classified by <see cref="GerritFailureKind"/>.</summary>
public sealed class GerritFailure
{
    /// <summary>
    /// Kind decides retries. Only RateLimited and Uncertain (408 and any 5xx) allow repeating a
    /// read, and any status not listed in FromStatus maps to Other.
    /// </summary>
    public required GerritFailureKind Kind { get; init; }

    /// <summary>The HTTP status, when one was seen; null for timeouts and transport deaths.</summary>
    public int? HttpStatusCode { get; init; }

    /// <summary>Gerrit's response body, with secrets redacted.</summary>
    public string? Message { get; init; }

    /// <summary>Whether a read may be repeated after this failure.</summary>
    public bool IsRetryableForGet => Kind is
        GerritFailureKind.RateLimited or
        GerritFailureKind.Uncertain;

    /// <summary>Whether the server's outcome of the request is unknown.</summary>
    public bool IsUncertain => Kind == GerritFailureKind.Uncertain;

    /// <param name="body">The raw response body, for diagnostics. Redacted on the way in because bodies
    /// can echo tokens or credentials.</param>
    public static GerritFailure FromStatus(int status, string? body) => new()
    {
        Kind = status switch
        {
            400 => GerritFailureKind.BadRequest,
            401 => GerritFailureKind.Authentication,
            403 => GerritFailureKind.Permission,
            404 => GerritFailureKind.NotFound,
            409 => GerritFailureKind.Conflict,
            429 => GerritFailureKind.RateLimited,
            >= 500 and <= 599 => GerritFailureKind.Uncertain,
            408 => GerritFailureKind.Uncertain,
            _ => GerritFailureKind.Other,
        },
        HttpStatusCode = status,
        Message = SecretRedactor.Redact(body),
    };
}

/// <summary>A failed Gerrit request, carrying its classified <see cref="Failure"/>.</summary>
public class GerritException : Exception
{
    public GerritFailure Failure { get; }

    /// <summary>
    /// The text falls back from the given message to the failure's message and then to the kind
    /// name. It is redacted here because the caller's message may not have been.
    /// </summary>
    public GerritException(GerritFailure failure, string? message = null, Exception? inner = null)
        : base(SecretRedactor.Redact(message ?? failure.Message ?? failure.Kind.ToString()), inner)
    {
        Failure = failure;
    }
}

/// <summary>The HTTP client could not establish or validate a TLS connection.</summary>
public sealed class GerritTlsException : GerritException
{
    /// <summary>
    /// The message is redacted for the Failure and again by the base constructor for the exception
    /// text.
    /// </summary>
    public GerritTlsException(string message, Exception inner)
        : base(new GerritFailure { Kind = GerritFailureKind.TlsTrust, Message = SecretRedactor.Redact(message) },
            message, inner)
    {
    }
}
