namespace MultiGitGui.Core.Settings;

using MultiGitGui.Core.Models;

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
public sealed class DiffToolWindowPlacement {
  public double Width { get; set; }
  public double Height { get; set; }
  public int? X { get; set; }
  public int? Y { get; set; }
  public bool Maximized { get; set; }

  public DiffToolWindowPlacement Clone() => new() { Width = Width, Height = Height, X = X, Y = Y, Maximized = Maximized };
}

/// <summary>
/// A reviewer picked before, remembered per server; Nick is the short name shown on a chip.
/// </summary>
public sealed class GerritRecentReviewer {
  public int AccountId { get; init; }
  public string Nick { get; init; } = "";
  public string DisplayName { get; init; } = "";
}

/// <summary>
/// The recent reviewers of one server, newest first.
/// </summary>
public sealed class GerritRecentReviewerSet {
  public string? BaseUrl { get; init; }
  public List<GerritRecentReviewer> Accounts { get; init; } = [];
}
