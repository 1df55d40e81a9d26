/*
 * One entry in the Gerrit query list: a built-in preset or a saved query, made through the two
 * factory methods. Saved entries always use the Custom preset and show their query as a tooltip
 * and a delete button.
 */
using MultiGitGui.Core.Gerrit.Query;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed class GerritQueryListItem
{
	public string DisplayName { get; private init; } = "";

	public static GerritQueryListItem ForPreset(GerritPreset preset, string displayName)
		=> new() { Preset = preset, DisplayName = displayName, IsSaved = false };

	public static GerritQueryListItem ForSaved(string name, string query)
		=> new() { Preset = GerritPreset.Custom, DisplayName = name, SavedQuery = query, IsSaved = true };

	public GerritPreset Preset { get; private init; }

	public bool IsSaved { get; private init; }

	/// <summary>
	/// This is the unsaved Custom preset, not a saved query.
	/// </summary>
	public bool IsCustomQuery => !IsSaved && Preset == GerritPreset.Custom;

	public string? SavedQuery { get; private init; }

	public string? QueryTooltip => IsSaved ? SavedQuery : null;

	public bool ShowDelete => IsSaved;

	/// <summary>
	/// Presets match by preset value. Saved entries match by query text through
	/// GerritSavedQueryRules, so display names are ignored.
	/// </summary>
	public bool Matches(GerritQueryListItem other)
	{
		if (IsSaved != other.IsSaved)
		{
			return false;
		}

		if (!IsSaved)
		{
			return Preset == other.Preset;
		}

		return GerritSavedQueryRules.QueriesEqual(SavedQuery, other.SavedQuery);
	}
}
