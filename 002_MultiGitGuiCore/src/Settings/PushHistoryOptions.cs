/*
 * Keeps lists of earlier push-dialog inputs, newest first. Clone copies every list, and Record
 * keeps one list deduplicated and bounded.
 */
namespace MultiGitGui.Core.Settings;

/// <summary>
/// Values typed in the push dialog before, newest first, offered again as suggestions.
/// </summary>
[DeepClone]
public sealed class PushHistoryOptions
{
    public List<string> Remotes { get; set; } = [];
    public List<string> TargetBranches { get; set; } = [];
    public List<string> CustomTemplates { get; set; } = [];
    public List<string> Topics { get; set; } = [];
    public List<string> Reviewers { get; set; } = [];
    public List<string> CarbonCopies { get; set; } = [];
    public List<string> Hashtags { get; set; } = [];
    public List<string> Labels { get; set; } = [];
    public List<string> Messages { get; set; } = [];
    public List<string> Bases { get; set; } = [];
    public List<string> NotifyTo { get; set; } = [];
    public List<string> NotifyCc { get; set; } = [];
    public List<string> NotifyBcc { get; set; } = [];
    public List<string> ExtraOptions { get; set; } = [];

    /// <summary>
    /// Each list is copied into a new one, so edits to the clone's lists never reach the original.
    /// </summary>
    public PushHistoryOptions Clone() => new()
    {
        Remotes = [.. Remotes],
        TargetBranches = [.. TargetBranches],
        CustomTemplates = [.. CustomTemplates],
        Topics = [.. Topics],
        Reviewers = [.. Reviewers],
        CarbonCopies = [.. CarbonCopies],
        Hashtags = [.. Hashtags],
        Labels = [.. Labels],
        Messages = [.. Messages],
        Bases = [.. Bases],
        NotifyTo = [.. NotifyTo],
        NotifyCc = [.. NotifyCc],
        NotifyBcc = [.. NotifyBcc],
        ExtraOptions = [.. ExtraOptions],
    };

    /// <summary>
    /// Moves a trimmed, non-empty value to the front, drops its older copy and keeps at most
    /// <paramref name="max"/> entries.
    /// </summary>
    public static void Record(List<string> list, string? value, int max)
    {
        // Null, empty and whitespace-only values leave the list unchanged.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return;
        }

        // Matching is ordinal and case-sensitive. Example: ["b","a","c"] with " a " and max 2
        // becomes ["a","b","c"] after the move, then ["a","b"] after trimming.
        list.RemoveAll(item => string.Equals(item, trimmed, StringComparison.Ordinal));
        list.Insert(0, trimmed);
        if (list.Count > max)
        {
            // A max of zero leaves the list empty; a negative max makes RemoveRange throw after
            // the value was already inserted.
            list.RemoveRange(max, list.Count - max);
        }
    }
}
