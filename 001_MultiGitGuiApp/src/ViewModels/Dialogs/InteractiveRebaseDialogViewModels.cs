using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record RebaseActionChoice(RebaseTodoAction Action, string Label)
{
    /// <summary>
    /// Controls that render items through ToString show the label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class InteractiveRebaseTodoRowViewModel : ObservableObject
{
    private readonly Action _changed;

    public InteractiveRebaseTodoRowViewModel(
        string commitId,
        string summary,
        string? fullMessage,
        IReadOnlyList<RebaseActionChoice> actionChoices,
        Action changed)
    {
        CommitId = commitId;
        Summary = summary;
        FullMessage = fullMessage ?? summary;
        ActionChoices = actionChoices;
        _changed = changed;
        // The first choice becomes the initial action, so actionChoices must not be empty.
        _selectedAction = actionChoices[0];
        _newMessage = FullMessage;
    }

    public string CommitId { get; }
    /// <summary>
    /// Ids of eight or more characters are cut to their first eight; shorter ones are shown whole.
    /// </summary>
    public string ShortId => CommitId.Length < 8 ? CommitId : CommitId[..8];
    public string Summary { get; }
    public string FullMessage { get; }
    public IReadOnlyList<RebaseActionChoice> ActionChoices { get; }
    public RebaseTodoAction Action => SelectedAction.Action;
    public bool NeedsNewMessage => Action is RebaseTodoAction.Reword or RebaseTodoAction.Squash;

    [ObservableProperty]
    private RebaseActionChoice _selectedAction;

    [ObservableProperty]
    private string? _newMessage;

    partial void OnSelectedActionChanged(RebaseActionChoice value)
    {
        // Switching to Reword or Squash with a blank message refills it from the full message.
        if (NeedsNewMessage && string.IsNullOrWhiteSpace(NewMessage))
        {
            NewMessage = FullMessage;
        }

        // Action and NeedsNewMessage derive from SelectedAction, so their change is raised here.
        OnPropertyChanged(nameof(NeedsNewMessage));
        OnPropertyChanged(nameof(Action));
        _changed();
    }

    partial void OnNewMessageChanged(string? value)
    {
        _changed();
    }

    public RebaseTodoItem ToItem()
    {
        // The new message is sent only for Reword or Squash; other actions carry null.
        return new RebaseTodoItem(
            CommitId,
            Action,
            Summary,
            NeedsNewMessage ? NewMessage : null);
    }
}
