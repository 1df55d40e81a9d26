/*
 * Defines a readonly record struct pairing two update-check flags.
 */
namespace MultiGitGui.Core.Update;

using System.Collections.Concurrent;

public readonly record struct UpdateCheckResult(
  bool IsRegularUpdatePrompt,
  bool HighestAssetsNeedAdminInstall);
