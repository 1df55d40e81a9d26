namespace MultiGitGui.Core.Git;


/// <summary>
/// Static helpers for parsing stash data; the class currently has no members.
/// </summary>
internal static class GitStashParsing {
}
