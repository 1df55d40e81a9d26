namespace MultiGitGui.Core.Gerrit;

/// <summary>How a Gerrit request failed; <see cref="GerritFailure.FromStatus"/> maps HTTP statuses onto it.</summary>
public enum GerritFailureKind
{
    Other,
    BadRequest,
    Authentication,
    Permission,
    NotFound,
    Conflict,
    RateLimited,
    /// <summary>The server's outcome is unknown (408, 5xx, timeouts, lost connections).</summary>
    Uncertain,
    /// <summary>The TLS connection could not be set up or its certificate was not trusted.</summary>
    TlsTrust
}
