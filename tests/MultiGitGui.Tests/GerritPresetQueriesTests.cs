/*
 * Checks GerritPresetQueries.Build for each preset, custom text, attention flag and open-only flag
 * against the exact query string.
 */
using MultiGitGui.Core.Gerrit.Query;

namespace MultiGitGui.Tests;

public class GerritPresetQueriesTests
{
    /// <summary>
    /// The cases show that attention adds "OR is:attention" to Default, that open-only puts
    /// "is:open" in front, and that custom text is trimmed and, with open-only, wrapped in
    /// parentheses; blank custom text and NeedsAttention with open-only both give "".
    /// </summary>
    [Theory]
    [InlineData(GerritPreset.Default, null, true, false, "(owner:self OR reviewer:self OR cc:self OR is:attention)")]
    [InlineData(GerritPreset.Default, null, false, false, "(owner:self OR reviewer:self OR cc:self)")]
    [InlineData(GerritPreset.NeedsAttention, null, false, true, "")]
    [InlineData(GerritPreset.CreatedByMe, null, true, true, "is:open owner:self")]
    [InlineData(GerritPreset.CcMe, null, true, false, "-is:ignored -is:wip cc:self")]
    [InlineData(GerritPreset.Custom, "  project:core  ", true, false, "project:core")]
    [InlineData(GerritPreset.Custom, "   ", true, true, "")]
    [InlineData(GerritPreset.Custom, "owner:self OR reviewer:self", true, true, "is:open (owner:self OR reviewer:self)")]
    public void Each_preset_gives_its_query(GerritPreset preset, string? custom, bool attention, bool onlyOpen, string expected)
    {
        Assert.Equal(expected, GerritPresetQueries.Build(preset, custom, attention, onlyOpen));
    }
}
