/*
 * Drops everything from the first dot of the trimmed timestamp text. Null becomes empty, blank
 * input comes back untouched, and text with no dot or a leading dot comes back trimmed.
 */
namespace MultiGitGui.Core.Gerrit;

public static class GerritTimestampFormatter
{
    public static string ToSeconds(string timestamp)
    {
        if (string.IsNullOrWhiteSpace(timestamp))
        {
            return timestamp ?? string.Empty;
        }

        var ts = timestamp.Trim();
        var dot = ts.IndexOf('.');
        if (dot <= 0)
        {
            return ts;
        }

        return ts[..dot];
    }
}
