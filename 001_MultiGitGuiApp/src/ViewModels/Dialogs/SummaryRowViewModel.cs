/*
 * Wraps one BatchItemUpdate, with an optional transcript, as a read-only summary row that forwards
 * the item's fields for display.
 */
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed class SummaryRowViewModel
{
    public required BatchItemUpdate Item { get; init; }

    public RepositoryTranscript? Transcript { get; init; }

    public string RepositoryName => Item.Target.RepositoryName;

    public RepositoryOperationState State => Item.State;

    public string Message => Item.Message;

    /// <summary>
    /// Uses the full message when there is one and otherwise repeats the short Message.
    /// </summary>
    public string MessageDetail => Item.FullMessage ?? Item.Message;

    public string? RecoveryHint => Item.RecoveryHint;

    public string? CommandLine => Item.CommandLine;

    public int? ExitCode => Item.ExitCode;

    public bool IsProblem => Item.State.IsProblem();
}
