/*
 * Wraps one Gerrit change as a list row whose fields are copied and formatted once, in the
 * constructor. Only the batch-selection flag can change and notify. The patch-set number and ref
 * are filled only when GerritPatchSetRef resolves them. Otherwise the patch-set text stays empty
 * and cherry-pick stays unavailable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed partial class GerritChangeRowViewModel : ObservableObject
{
	public GerritChangeRowViewModel(GerritChangeInfo info)
	{
		Number = info.Number;
		Subject = info.Subject;
		Project = info.Project;
		Branch = info.Branch;
		Topic = info.Topic;
		Status = info.Status;
		Updated = GerritTimestampFormatter.ToSeconds(info.Updated);
		// The owner shown is Name if present, then Username, then an empty string.
		Owner = info.Owner?.Name ?? info.Owner?.Username ?? string.Empty;
		IsWip = info.IsWip;
		IsPrivate = info.IsPrivate;
		CurrentRevision = info.CurrentRevision ?? string.Empty;
		PermittedLabels = info.PermittedLabels ?? new Dictionary<string, string[]>();
		LabelsSummary = GerritLabelSummarizer.FormatCompact(info.Labels);
		ReviewersText = FormatReviewerNicks(info.Reviewers);
		// If this fails, PatchSetNumber stays 0 and PatchSetRef keeps its empty initializer.
		if (GerritPatchSetRef.TryResolve(info, out int ps, out string? refName))
		{
			PatchSetNumber = ps;
			PatchSetRef = refName;
		}
	}

	public int Number { get; }
	public string Subject { get; }
	public string Project { get; }
	public string Branch { get; }
	public string Topic { get; }
	public string Status { get; }
	public string Updated { get; }
	public string Owner { get; }
	public bool IsWip { get; }
	public bool IsPrivate { get; }

	public string CurrentRevision { get; }

	public int PatchSetNumber { get; }

	public string PatchSetText
		=> PatchSetNumber > 0 ? PatchSetNumber.ToString() : string.Empty;

	public string PatchSetRef { get; } = string.Empty;

	/// <summary>
	/// Cherry-pick needs both a patch-set ref and a current revision.
	/// </summary>
	public bool CanCherryPick
		=> PatchSetRef.Length > 0 && CurrentRevision.Length > 0;

	public IReadOnlyDictionary<string, string[]> PermittedLabels { get; }

	public string LabelsSummary { get; }
	public string ReviewersText { get; }

	/// <summary>
	/// Only the "REVIEWER" entry is listed, and empty nicks are dropped. For example, reviewers
	/// with nicks "ann" and "" give "ann", with no stray comma.
	/// </summary>
	private static string FormatReviewerNicks(Dictionary<string, List<GerritAccountInfo>>? reviewers)
	{
		if (reviewers is null || !reviewers.TryGetValue("REVIEWER", out List<GerritAccountInfo>? list)
			|| list is null || list.Count == 0)
		{
			return string.Empty;
		}

		return string.Join(
			", ",
			list.Select(GerritAccountFormatter.Nick).Where(n => n.Length > 0));
	}

	[ObservableProperty]
	private bool _isSelectedForBatch;
}
