namespace MultiGitGui.Core.Settings;

using MultiGitGui.Core.Models;
using MultiGitGui.Core.Diagnostics;

/// <summary>
/// Controls when a column shows its progress bar; serialized by name because the JSON context uses
/// the string enum converter.
/// </summary>
public enum ColumnProgressBarDisplayMode {
  Always,
  WideColumnsOnly,
  Hidden
}

/// <summary>
/// Size and position for a diff window; X and Y stay null until a position is known, and null
/// values are left out of the JSON.
/// </summary>
public sealed record DiffToolWindowPlacement(
  double Width,
  double Height,
  int? X = null,
  int? Y = null,
  bool Maximized = false);

/// <summary>
/// Review-server options stored in the application settings; the list properties start empty so a
/// missing JSON array still yields a usable list.
/// </summary>
public sealed class GerritOptions {
  public string? BaseUrl { get; set; }
  public string? Username { get; set; }
  public bool AutoRefreshEnabled { get; set; }
  public int AutoRefreshIntervalSeconds { get; set; }
  public double DetailWidth { get; set; }
  public List<GerritSavedQuery> SavedQueries { get; set; } = [];
  public List<GerritRecentReviewerSet> RecentReviewers { get; set; } = [];
}

public sealed record GerritSavedQuery(string Name = "", string Query = "");

public sealed record GerritRecentReviewer(
  string AccountId = "",
  string DisplayName = "",
  string Username = "",
  string UsernameFallback = "",
  string Email = "",
  bool IsGroup = false);

public sealed record GerritRecentReviewerSet(
  GerritRecentReviewer[]? Reviewers = null,
  string Scope = "",
  string Description = "Reviewers");
