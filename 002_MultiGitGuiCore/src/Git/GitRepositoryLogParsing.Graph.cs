/*
 * Splits a log line's graph prefix into ordered fields, turning marked runs into highlighted
 * fields and gathering other characters into plain fields.
 */
namespace MultiGitGui.Core.Git;

internal static partial class GitRepositoryLogParsing {
  private static IReadOnlyList<RepositoryLogLinePrefix> ParseGraphPrefixFields(string prefix) {
    // An empty prefix still yields one empty plain field, so the result is not empty.
    if (prefix.Length == 0) {
      return [RepositoryLogLinePrefix.Plain(string.Empty)];
    }

    var parsed = new List<RepositoryLogLinePrefix>();
    var pendingPlain = new System.Text.StringBuilder();
    var index = 0;
    while (index < prefix.Length) {
      var field = RepositoryLogLinePrefix.FromMarkedText(prefix[index..], multiHighlightPalette: true);
      // Zero consumed length means no marked field starts at this index, so the character is
      // buffered as plain text.
      if (field.ConsumedLength == 0) {
        pendingPlain.Append(prefix[index]);
        index++;
        continue;
      }

      // Flushing buffered plain text before adding the field keeps fields in prefix order.
      if (pendingPlain.Length > 0) {
        parsed.Add(RepositoryLogLinePrefix.Plain(pendingPlain.ToString()));
        pendingPlain.Clear();
      }

      parsed.Add(field);
      index += field.ConsumedLength;
    }

    // Plain characters after the last marked field are flushed here.
    if (pendingPlain.Length > 0) {
      parsed.Add(RepositoryLogLinePrefix.Plain(pendingPlain.ToString()));
    }

    return parsed;
  }
}
