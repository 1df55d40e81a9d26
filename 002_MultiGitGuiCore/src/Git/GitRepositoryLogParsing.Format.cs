/*
 * Defines the raw record for one log entry, holding its commit fields as text.
 */
namespace MultiGitGui.Core.Git;


/// <summary>
/// Only Files is structured, as CommitFileChange items; hashes, dates, decorations and message
/// parts remain plain strings.
/// </summary>
internal sealed record RepositoryLogRawEntry(
  string Hash,
  string ShortHash,
  string ParentHashes,
  string AuthorName,
  string AuthorEmail,
  string AuthoredDate,
  string AuthoredRelativeDate,
  string CommitterName,
  string CommitterEmail,
  string CommittedDate,
  string CommittedRelativeDate,
  string Decorations,
  string Subject,
  string Body,
  CommitFileChange[] Files);
