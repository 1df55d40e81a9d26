/*
 * Presents one push plan item as a preview row, passing display columns through to the item and
 * holding four editable push settings. The snapshot methods copy those settings aside and back, so
 * later edits can be reverted.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed class PushPreviewRowViewModel
{
    /// <summary>
    /// Holds the last snapshot of the editable values, which stays empty until the first snapshot.
    /// </summary>
    private string _committedTargetRef = string.Empty;
    private string _committedTopic = string.Empty;
    private string _committedComment = string.Empty;
    private string _committedExtraPushOptions = string.Empty;

    public required PushPlanItem Item { get; set; }

    public string RepositoryName => Item.RepositoryName;
    public string SourceBranch => Item.SourceBranch;
    public string Remote => Item.Remote;
    public string Divergence => $"↑{Item.Ahead} ↓{Item.Behind}";
    public string Problem => Item.Problem;
    public string Warning => Item.Warning;
    /// <summary>
    /// Only a null Problem falls back to Warning.
    /// </summary>
    public string Notes => Problem ?? Warning;
    public string TargetRef { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string ExtraPushOptions { get; set; } = string.Empty;
    /// <summary>
    /// An up-to-date item is not pushable even if the item allows pushing.
    /// </summary>
    public bool CanPush => Item.CanPush && !Item.IsUpToDate;
    /// <summary>
    /// For example, the arguments push origin main display as "git push origin main".
    /// </summary>
    public string Arguments => Item.Arguments.Count == 0
        ? string.Empty
        : "git " + string.Join(' ', Item.Arguments);

    internal void TakeCommittedSnapshot()
    {
        _committedTargetRef = TargetRef;
        _committedTopic = Topic;
        _committedComment = Comment;
        _committedExtraPushOptions = ExtraPushOptions;
    }

    internal void RestoreCommittedSnapshot()
    {
        TargetRef = _committedTargetRef;
        Topic = _committedTopic;
        Comment = _committedComment;
        ExtraPushOptions = _committedExtraPushOptions;
    }
}
