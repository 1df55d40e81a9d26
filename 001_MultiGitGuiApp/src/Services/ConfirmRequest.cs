namespace MultiGitGui.App.Services;

/// <summary>
///   A confirmation request shown by <see cref="IDialogService.ConfirmAsync"/>.
/// </summary>
public sealed record ConfirmRequest
{
    /// <summary>Short window/dialog title, e.g. "Discard changes?".</summary>
    public required string Title { get; init; }

    /// <summary>
    ///   Full prose explanation of what will happen.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    ///   Optional warning. Leave <c>null</c> when there is nothing special to warn about.
    /// </summary>
    public string? Warning { get; init; }

    /// <summary>
    ///   Human-readable names of every repository this action touches. May be empty for
    ///   confirmations that are not repository-specific.
    /// </summary>
    public IReadOnlyList<string> AffectedRepositories { get; init; } = Array.Empty<string>();

    /// <summary>
    ///   Label for the affirmative button (e.g. "Discard").
    /// </summary>
    public string? ConfirmLabel { get; init; }

    /// <summary>
    ///   Marks the action as destructive.
    /// </summary>
    public bool IsDestructive { get; init; }
}
