/*
 * Turns a PlanDiffResult into display rows for a confirmation dialog. Each material change becomes
 * one row, with a localized description carrying its old and new values, and all newly raised
 * blockers share a single trailing row. HasChanges is set when either list is non-empty. Accept
 * closes the dialog with true and Cancel closes it with false.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Shown when the confirmed operation no longer matches the preview:
/// material changes (or newly raised blockers) since it was
/// captured.
/// </summary>
public sealed partial class PlanDiffDialogViewModel : DialogViewModelBase<bool>
{
    public PlanDiffDialogViewModel(
        PlanDiffResult diff,
        ILocalizationService localization,
        string? staticWarning = null)
    {
        Localization = localization;
        Diff = diff;
        Title = localization.Get("PlanDiffTitle");
        StaticWarning = staticWarning;
        HasStaticWarning = !string.IsNullOrWhiteSpace(staticWarning);
        // When both lists are empty, HasChanges is false and Rows stays empty.
        HasChanges = diff.MaterialChanges.Count > 0 || diff.NewBlockingIssues.Count > 0;
        foreach (MaterialChange change in diff.MaterialChanges)
        {
            Rows.Add(new PlanDiffRowViewModel
            {
                RepositoryName = change.RepositoryName,
                Description = Describe(change, localization),
            });
        }

        // All new blockers collapse into one row: the localized "PlanDiffBlocking" label fills the
        // repository column and the issues are listed one per line.
        if (diff.NewBlockingIssues.Count > 0)
        {
            Rows.Add(new PlanDiffRowViewModel
            {
                RepositoryName = Localization.Get("PlanDiffBlocking"),
                Description = string.Join(Environment.NewLine, diff.NewBlockingIssues),
            });
        }
    }

    public ObservableCollection<PlanDiffRowViewModel> Rows { get; } = [];

    public ILocalizationService Localization { get; }

    public PlanDiffResult Diff { get; }

    public string Title { get; }

    public string? StaticWarning { get; }

    public bool HasStaticWarning { get; }

    public bool HasChanges { get; }

    public string Message => Localization.Get("PlanDiffMessage");

    public string ConfirmLabel => Localization.Get("PlanDiffConfirm");

    [RelayCommand]
    private void Accept()
        => Close(true);

    /// <summary>
    /// Cancel yields false while Accept yields true, so the caller can tell a declined confirmation
    /// apart from an accepted one.
    /// </summary>
    protected override void Cancel()
        => Close(false);

    private static string Describe(MaterialChange change, ILocalizationService localization)
    {
        // Any kind not listed here falls through to the "PlanDiffPublished" key.
        string key = change.Kind switch
        {
            MaterialFactKind.SourceCommit => "PlanDiffSourceCommit",
            MaterialFactKind.CurrentBranch => "PlanDiffCurrentBranch",
            MaterialFactKind.Remote => "PlanDiffRemote",
            MaterialFactKind.TargetRef => "PlanDiffTargetRef",
            MaterialFactKind.StashCommitId => "PlanDiffStash",
            MaterialFactKind.CleanSignature => "PlanDiffClean",
            MaterialFactKind.SparseBaseline => "PlanDiffSparse",
            _ => "PlanDiffPublished",
        };
        // A null value renders as "?". For example, a null OldValue with NewValue "main" passes
        // "?" and "main" to the format.
        return localization.Format(key, change.OldValue ?? "?", change.NewValue ?? "?");
    }
}
