/*
 * Defines the path issue and length status enums, the check result record, and the validator's
 * length limits and separator set.
 */
namespace MultiGitGui.Core.Logic;

public enum WorkspaceAddPathIssue {
  None,
  Empty,
  TooLong,
  IllegalCharacters,
  WriteProbeFailed
}

public enum WorkspaceAddLengthStatus {
  Ok,
  RequiresLongPathSupport,
  TooLong
}

    /// <summary>
    /// PathIssue defaults to None, so results about length alone need not name an issue.
    /// </summary>
    public sealed record WorkspaceAddLengthCheck(
      WorkspaceAddLengthStatus Status,
      int MaximumPathLength,
      int RequiredPathLength,
      string RequiredPath,
      WorkspaceAddPathIssue PathIssue = WorkspaceAddPathIssue.None);

public static partial class WorkspaceAddLengthValidator {
  public const int DefaultMaximumPathLength = 200;
  public const int ExtendedPathLengthThreshold = 260;

  /// <summary>
  /// Both backslash and forward slash are treated as path separators.
  /// </summary>
  private static readonly char[] WindowsPathSeparators = ['\\', '/'];
}
