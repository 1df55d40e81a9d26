/*
 * Row view model for one repository in a revision preview. It turns a RevisionInspection into a
 * short id, a localized state text and a Skip flag the user can toggle. DefaultSkipForDirty sets
 * Skip from the same actionability checks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class RevisionPreviewRowViewModel : ObservableObject
{
    [ObservableProperty] private bool _skip;

    public required RevisionInspection Inspection { get; init; }
    public required ILocalizationService Localization { get; init; }

    public string RepositoryName => Inspection.RepositoryName;

    public string ShortId
    {
        get
        {
            var id = Inspection.ResolvedId;
            // Cuts the resolved id to its first eight characters, so a forty-character hash shows
            // as eight; a null or empty id yields an empty string.
            return string.IsNullOrEmpty(id) ? string.Empty : (id.Length > 8 ? id[..8] : id);
        }
    }

    /// <summary>
    /// An inspection is pending only when it is unresolved and has no recorded error; an unresolved
    /// inspection with an error is not pending.
    /// </summary>
    public bool IsPending => !Inspection.Resolved && Inspection.Error is null;

    /// <summary>
    /// The checks run in priority order: error, interrupted repository, conflicts, dirty tree,
    /// unresolved, and finally ready with the branch name, or HEAD when no branch is known.
    /// </summary>
    public string Plan
    {
        get
        {
            var error = Inspection.Error;
            if (!string.IsNullOrEmpty(error))
                return Localization.Format("RevisionStateBlocked", error);
            if (Inspection.Interrupt != RepositoryInterruptState.None)
                return Localization.Format("RevisionStateBlocked", Inspection.Interrupt.ToString());
            if (Inspection.HasConflicts)
                return Localization.Format("RevisionStateBlocked", Localization.Get("ChangesConflicts"));
            if (Inspection.IsDirty)
                return Localization.Get("RevisionStateDirty");
            if (!Inspection.Resolved)
                return Localization.Get(IsPending ? "RevisionStatePending" : "RevisionStateMissing");
            return Localization.Format("RevisionStateReady", Inspection.CurrentBranch ?? "HEAD");
        }
    }

    public bool IsActionable => Inspection.IsActionable || IsPending;

    /// <summary>
    /// Skips rows that are neither actionable nor pending, and also dirty rows when skipDirty is
    /// true.
    /// </summary>
    public void DefaultSkipForDirty(bool skipDirty)
        => Skip = !IsActionable || (skipDirty && Inspection.IsDirty);
}
